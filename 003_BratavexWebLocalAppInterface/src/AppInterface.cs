/*
 * Gives app classes a typed lookup over an untyped resolver delegate, which is injected through an
 * internal interface. Init must run before TryGet, because calling the still-null delegate throws.
 * Two attributes mark interfaces, and one of them carries an event type.
 */
using System;

namespace Bratavex.WebLocal.App.Interface
{
    internal delegate object TryGetDelegate(Type type);

    public abstract class AppInterface : AppInterfaceInit
    {
        TryGetDelegate get;
        /// <summary>
        /// The explicit implementation keeps Init off the public surface, so only code that can see
        /// the internal interface can inject the resolver.
        /// </summary>
        void AppInterfaceInit.Init(TryGetDelegate get)
        {
            this.get = get;
        }

        public bool TryGet<T>(out T obj) where T : class
        {
            // The "as T" cast turns an object of the wrong type into null, so a mismatch returns
            // false with obj null.
            return (obj = get(typeof(T)) as T) != null;
        }
    }

    [AttributeUsage(AttributeTargets.Interface, AllowMultiple = false)]
    public class ServiceModeAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Interface, AllowMultiple = false)]
    public class EventAttribute : Attribute
    {
        public Type EventType { get; private set; }
        public EventAttribute(Type EventType)
        {
            this.EventType = EventType;
        }
    }

    internal interface AppInterfaceInit
    {
        void Init(TryGetDelegate get);
    }
}
