/*
 * Attaches one integer, set by the constructor and read-only afterwards, to an interface
 * declaration, at most once.
 */
using System;

namespace Bratavex.WebLocal.App.Interface
{
    [AttributeUsage(AttributeTargets.Interface, AllowMultiple = false)]
    public class AppLifetimeAttribute : Attribute
    {
        public int Value { get; private set; }

        public AppLifetimeAttribute(int Value)
        {
            this.Value = Value;
        }
    }
}
