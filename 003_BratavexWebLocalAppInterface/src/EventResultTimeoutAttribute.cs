/*
 * Attaches one integer, set by the constructor and read-only afterwards, to a method's return
 * value, at most once per target.
 */
using System;

namespace Bratavex.WebLocal.App.Interface
{
    [AttributeUsage(AttributeTargets.ReturnValue, AllowMultiple = false)]
    public class EventResultTimeoutAttribute : Attribute
    {
        public int Value { get; private set; }

        public EventResultTimeoutAttribute(int Value)
        {
            this.Value = Value;
        }
    }
}
