/*
 * Hooks a domain's AssemblyResolve event so that an assembly the domain cannot find is looked for
 * as a DLL in one folder.
 */
using System;
using System.IO;
using System.Reflection;

namespace Net40Utils.ApplicationDomain
{
    /// <summary>
    /// Resolves, for a domain, the assemblies that its own probing misses from one folder.
    /// </summary>
    public class AssemblyResolver
    {
        readonly string path;

        AssemblyResolver(string path)
        {
            this.path = path;
        }

        public static AssemblyResolver GetAssemblyResolver(AppDomain domain, string path)
        {
            var resolver = new AssemblyResolver(path);
            domain.AssemblyResolve += resolver.Resolve;
            return resolver;
        }

        Assembly Resolve(object sender, ResolveEventArgs args)
        {
            string file = Path.Combine(path, new AssemblyName(args.Name).Name + ".dll");
            return File.Exists(file) ? Assembly.LoadFrom(file) : null;
        }
    }
}
