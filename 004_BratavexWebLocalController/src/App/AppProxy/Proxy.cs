/*
 * Loads an app and serves it as a web service. Init scans the app folder for the single
 * AppInterface subclass and takes its one contract interface. It also checks the methods of that
 * contract and of any event contract. Start must follow Init, because it uses the types Init
 * found. Start creates the instance, gives it ContextGet for context requests, and opens a JSON
 * service host with a second endpoint for event polling. Stop disposes the event clients, the UI
 * thread and the host.
 */
using Bratavex.WebLocal.App.Interface;
using Bratavex.WebLocal.Tools;
using Bratavex.WebLocal.Tools.WCF;
using Net40Utils.ApplicationDomain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting.Lifetime;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace Bratavex.WebLocal.Controller.App.AppProxy
{
    public class Proxy : MarshalByRefObject
    {
        [Serializable]
        public class AppMethod
        {
            public string Name { get; set; }
            public string[] InputParameters { get; set; }
        }

        /// <summary>
        /// Returning null gives this remoting object a lease that never expires, so it is not
        /// disconnected while idle.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        string AppName;
        Type tInstance;
        Type tContract;
        Type tEventContract;

        /// <summary>
        /// Loads the copy from ControllerPath unless the app folder holds one with a strictly
        /// higher assembly version, so equal versions use the controller's copy. The controller's
        /// file must exist, because it is loaded or its version is read in either case.
        /// </summary>
        public void LoadInterfaceAssembly(string Filename, string ControllerPath, string AppPath)
        {
            string fn1 = System.IO.Path.Combine(ControllerPath, Filename);
            string fn2 = System.IO.Path.Combine(AppPath, Filename);
            if (
                    File.Exists(fn2) == false
                    || AssemblyName.GetAssemblyName(fn1).Version >= AssemblyName.GetAssemblyName(fn2).Version
                )
            {
                Assembly.LoadFrom(fn1);
            }
            else
            {
                Assembly.LoadFrom(fn2);
            }
        }

        public void Init(string AppName, string AppPath, out AppMethod[] ListMethod, out int AppLifetime)
        {
            this.AppName = AppName;

            // Log exceptions not handled by the app
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => {
                // An object that is not an exception is logged as a generic exception, so the log
                // call never gets null.
                Exception ex = e.ExceptionObject as Exception ?? new Exception("Not an exception");
                LogHelper.WriteError("Proxy, App", ex);
            };

            AssemblyResolver.GetAssemblyResolver(AppDomain.CurrentDomain, AppPath);
            // Every DLL in AppPath is loaded. Files that are not valid .NET assemblies become null
            // and are removed on the next line.
            List<Assembly> la = Directory.GetFiles(AppPath, "*.dll").ToList().ConvertAll(x => {
                try
                {
                    return Assembly.LoadFile(x);
                }
                catch (BadImageFormatException)
                {
                    return null;
                }
            });
            la.RemoveAll(x => x == null);
            // The assembly that defines AppInterface is skipped by its simple name, so a copy
            // shipped with the app is not scanned.
            la.RemoveAll(x => x.GetName().Name == typeof(AppInterface).Assembly.GetName().Name);
            la.ForEach(a => {
                a.GetTypes().ToList().ForEach(t => {
                    // Find the derived class of type AppInterface
                    if (t.IsSubclassOf(typeof(AppInterface)))
                    {
                        if (tInstance != null)
                        {
                            throw new Exception(string.Format("Several derived classes found for type {0}", typeof(AppInterface)));
                        }
                        tInstance = t;
                        List<Type> lt = tInstance.GetInterfaces().ToList();
                        // Interfaces from AppInterface's own assembly are ignored. Exactly one
                        // other interface must remain, and it becomes the contract.
                        lt.RemoveAll(x => x.Assembly == typeof(AppInterface).Assembly);
                        if (lt.Count == 0)
                        {
                            throw new Exception(string.Format("Interface required for type {0}", tInstance));
                        }
                        if (lt.Count > 1)
                        {
                            throw new Exception(string.Format("Several interfaces for type {0}", tInstance));
                        }
                        tContract = lt[0];
                    }
                });
            });
            //  Stop if there is no derived class of type AppInterface
            if (tInstance == null)
            {
                throw new Exception(string.Format("No derived class found for type {0}", typeof(AppInterface)));
            }
            //  Stop if there is no default constructor on the derived class of type AppInterface
            if (tInstance.GetConstructor(Type.EmptyTypes) == null)
            {
                throw new Exception(string.Format("Constructor without argument required for type {0}", typeof(AppInterface)));
            }
            // Get the list of all callable methods
            Converter<Type,List<AppMethod>> GetListAppMethod = delegate(Type t) {
                List<AppMethod> l = t.GetMethods().ToList().ConvertAll(mi => {
                    return new AppMethod() {
                        Name = mi.Name,
                        InputParameters = mi.GetParameters().ToList().ConvertAll<string>(delegate(ParameterInfo pi) {
                            // Parameters whose attributes are exactly Out are rejected, and only
                            // the names of the parameters are reported.
                            if (pi.Attributes == ParameterAttributes.Out)
                            {
                                throw new Exception(string.Format("Invalid parameter definition. Name : {0}. Method : {1}", pi.Name, mi.Name));
                            }
                            return pi.Name;
                        }).ToArray()
                    };
                });
                if (l.Count == 0)
                {
                    throw new Exception(string.Format("Method required in interface {0}", t));
                }
                // After sorting, the loop compares neighbours and rejects two names that are equal
                // ignoring case, such as Get and get.
                l.Sort(delegate(AppMethod x, AppMethod y) {
                    return x.Name.CompareTo(y.Name);
                });
                for (int i = 0; i < l.Count - 1; i++)
                {
                    if (l[i].Name.ToLower() == l[i + 1].Name.ToLower())
                    {
                        throw new Exception(string.Format("Two methods with same name found in interface {0} ({1})", t, l[i].Name));
                    }
                }
                return l;
            };
            ListMethod = GetListAppMethod(tContract).ToArray();
            // Look for the event contract
            object[] oatEv = tContract.GetCustomAttributes(typeof(EventAttribute), true);
            if (oatEv.Length != 0)
            {
                tEventContract = (oatEv[0] as EventAttribute).EventType;
                // The event contract's method list is thrown away: this call only checks it, and
                // it throws on the same errors as the main contract.
                GetListAppMethod(tEventContract).ToArray();
            }
            //  Interface launch definition, default = 0
            object[] at = tContract.GetCustomAttributes(typeof(AppLifetimeAttribute), true);
            AppLifetime = at.Length > 0 ? (at[0] as AppLifetimeAttribute).Value : 0;
        }

        BaseServiceHost serviceHost;

        FormApplicationContext formApplicationContext;

        ClientInstance.Manager clientInstanceManager;

        /// <summary>
        /// True only when this process runs in session 0 and the contract has no
        /// ServiceModeAttribute.
        /// </summary>
        public bool ForceUserMode
        {
            get
            {
                // User mode : force app into user mode to be able to use it in SYSTEM mode
                if (CurrentProcess.Singleton.SessionId > 0)
                {
                    return false;
                }
                // If app don't declare a ServiceModeAttribute, we suppose it's not a service
                if (tContract.GetCustomAttributes(typeof(ServiceModeAttribute), true).Length == 0)
                {
                    return true;
                }
                return false;
            }
        }

        public DateTime DatePing
        {
            get 
            {
                // Returns MinValue before Start, when no manager exists yet.
                return clientInstanceManager == null ? DateTime.MinValue : clientInstanceManager.DatePing;
            }
        }

        public void Start(string AppName, string Scheme, int Port, string SubUri)
        {
            // Start needs Init to have set tInstance, and Init has already checked for the
            // parameterless constructor.
            AppInterface instance = Activator.CreateInstance(tInstance) as AppInterface;

            clientInstanceManager = new ClientInstance.Manager(tEventContract);

            ((AppInterfaceInit)instance).Init(ContextGet);

            // The event endpoint is at SubUri followed by "/e-v-e-n-t", and the manager serves it
            // through IContract.
            BaseServiceHost.Context context = new BaseServiceHost.Context(tContract, instance, Scheme, Port, SubUri)
            {
                EventContext = new BaseServiceHost.ContextEvent(typeof(ClientInstance.Contract.IContract), clientInstanceManager, Scheme, Port, SubUri + "/" + ClientInstance.SubPath)
            };

            // Outside session 0, a Windows Forms UI thread is started and its Invoke is handed to
            // the host context.
            if (CurrentProcess.Singleton.SessionId > 0)
            {
                formApplicationContext = new FormApplicationContext();
                context.Invoke = formApplicationContext.Invoke;
            }

            serviceHost = new JSONServiceHost(context);
            serviceHost.Open();

            LogHelper.WriteActivity("Application started (SessionId : {0} ; AppName : {1})", CurrentProcess.Singleton.SessionId, AppName);
        }

        /// <summary>
        /// Returns an object for the requested interface, or null. The event contract maps to the
        /// current client's proxy. The other checks run in order, so an interface that Context
        /// implements gets a new Context, and both caller types need an active request.
        /// </summary>
        private object ContextGet(Type type)
        {
            // Check if it's an interface that we implement
            if (type.IsInterface == false)
            {
                return null;
            }
            if (type == tEventContract)
            {
                return clientInstanceManager.GetWCFContextProxy();
            }
            // One can ask for different type of contexts
            if (type.IsAssignableFrom(typeof(Context)))
            {
                return new Context();
            }
            // In any other session, a request that ContextCaller also satisfies falls through to
            // the plain ContextCaller below.
            if (type.IsAssignableFrom(typeof(ContextCallerService)) && CurrentProcess.Singleton.SessionId == 0)
            {
                ContextCallerService cc;
                if (ContextCaller.TryGet(clientInstanceManager, out cc) == false)
                {
                    return null;
                }
                return cc;
            }
            if (type.IsAssignableFrom(typeof(ContextCaller)))
            {
                ContextCaller cc;
                if (ContextCaller.TryGet(clientInstanceManager, out cc) == false)
                {
                    return null;
                }
                return cc;
            }
            return null;
        }

        /// <summary>
        /// Each disposal is skipped when Start never created that part, so Stop can be called after
        /// a failed Start or without any Start.
        /// </summary>
        public void Stop()
        {
            if (clientInstanceManager != null)
            {
                clientInstanceManager.Dispose();
            }
            if (formApplicationContext != null)
            {
                formApplicationContext.Dispose();
            }
            if (serviceHost != null)
            {
                serviceHost.Close();
            }
            LogHelper.WriteActivity("Application stopped (SessionId : {0} ; AppName : {1})", CurrentProcess.Singleton.SessionId, AppName);
        }
    }
}
