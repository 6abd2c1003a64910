using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Net40Utils.ApplicationDomain
{
    /// <summary>
    /// Makes an AppDomain, loads the given DLLs there and creates there the one concrete class
    /// derived from T that they hold. Instance is the cross-domain reference to it; Dispose unloads
    /// the domain.
    /// </summary>
    public class DomainInitializer<T> : IDisposable where T : class
    {
        AppDomain domain;

        public T Instance { get; private set; }

        /// <summary>
        /// Without a setup, the domain's base is the folder of the first DLL, so their own
        /// references resolve there, and its configuration file stays the program's own.
        /// </summary>
        public DomainInitializer(string name, List<string> dlls, AppDomainSetup setup)
        {
            if (setup == null)
                setup = new AppDomainSetup
                {
                    ApplicationBase = Path.GetDirectoryName(dlls[0]),
                    ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile
                };
            domain = AppDomain.CreateDomain(name, null, setup);
            try
            {
                var loader = (DomainLoader)domain.CreateInstanceAndUnwrap(typeof(DomainLoader).Assembly.FullName, typeof(DomainLoader).FullName);
                Instance = (T)loader.Create(dlls, typeof(T).AssemblyQualifiedName);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            if (domain == null)
                return;
            AppDomain.Unload(domain);
            domain = null;
        }
    }

    /// <summary>
    /// Runs inside the new domain.
    /// </summary>
    class DomainLoader : MarshalByRefObject
    {
        public object Create(List<string> dlls, string baseTypeName)
        {
            Type baseType = Type.GetType(baseTypeName, true);
            List<Type> types = dlls.ConvertAll(Assembly.LoadFrom)
                .SelectMany(a => a.GetTypes())
                .Where(t => t.IsSubclassOf(baseType) && !t.IsAbstract)
                .ToList();
            if (types.Count != 1)
                throw new Exception(string.Format("One class derived from {0} expected, {1} found", baseType, types.Count));
            return Activator.CreateInstance(types[0]);
        }
    }
}
