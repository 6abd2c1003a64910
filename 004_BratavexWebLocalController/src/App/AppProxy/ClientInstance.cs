/*
 * Turns server-side calls on an app's event interface into messages for browser clients that
 * long-poll for them. Manager keeps one Client per client instance key, created on the first Peek
 * or PushFunctionResult from that key. Each Client is a RealProxy whose transparent proxy queues
 * method calls as CallObjects. Peek blocks for up to 30 seconds until calls are queued and then
 * hands them over. For a method with a return value, the caller blocks until the client pushes a
 * result with the matching UID or the method's timeout expires. IsClientInstanceAlive wakes a
 * pending Peek and waits for that client to poll again.
 */
using Bratavex.WebLocal.App.Interface;
using Bratavex.WebLocal.Tools.WCF;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Linq;
using System.Runtime.Remoting.Activation;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;

namespace Bratavex.WebLocal.Controller.App.AppProxy
{
    public static partial class ClientInstance
    {
        /// <summary>
        /// Added to the app's sub-URI to form the address of the event endpoint.
        /// </summary>
        public const string SubPath = "e-v-e-n-t";
        /// <summary>
        /// Milliseconds a Peek waits for a call before it returns an empty list: 30 * 1000 is
        /// 30000, which is 30 seconds.
        /// </summary>
        const int LongPoolingWaitTimeout = 30 * 1000;

        public partial class Manager : Contract.IContract, IDisposable
        {
            private readonly Dictionary<string, Client> dClient;
            private readonly Type type;
            private readonly Dictionary<string, FunctionInfos> dFuncInfos;

            public DateTime DatePing { get; private set; }

            public Manager(Type type)
            {
                // A null event contract falls back to EmptyInterface, and GetProxy then always
                // returns null, but clients are still created and can still poll.
                this.type = type ?? typeof(EmptyInterface);
                dFuncInfos = FunctionInfos.GetList(this.type);
                // Starts at construction time and is refreshed by every Peek.
                this.DatePing = DateTime.Now;
                dClient = new Dictionary<string,Client>();
            }

            /// <summary>
            /// May only run inside a request, because RequestContext is used without a check.
            /// Creating the client under the lock means that concurrent first requests for one key
            /// share a single Client.
            /// </summary>
            Client GetWCFContextClient()
            {
                string ClientInstanceKey = BaseServiceHost.RequestContext.ClientInstanceKey;
                // Create client object if not found
                Client c;
                lock (dClient)
                {
                    if (dClient.TryGetValue(ClientInstanceKey, out c) == false)
                    {
                        dClient.Add(ClientInstanceKey, c = new Client(this, ClientInstanceKey));
                    }
                }
                return c;
            }

            public object GetWCFContextProxy()
            {
                if (BaseServiceHost.RequestContext == null)
                {
                    return null;
                }
                return GetProxy(BaseServiceHost.RequestContext.ClientInstanceKey);
            }

            /// <summary>
            /// Returns null for EmptyInterface, or for a key that has not polled yet, since Clients
            /// are only created by Peek or PushFunctionResult.
            /// </summary>
            public object GetProxy(string ClientInstanceKey)
            {
                if(type == typeof(EmptyInterface))
                {
                    return null;
                }
                Client c;
                lock (dClient)
                {
                    if (dClient.TryGetValue(ClientInstanceKey, out c) == false)
                    {
                        return null;
                    }
                }
                return c.GetTransparentProxy();
            }

            public bool IsClientInstanceAlive(string ClientInstanceKey, int Timeout)
            {
                // Check if client object exists
                Client c;
                lock (dClient)
                {
                    if (dClient.TryGetValue(ClientInstanceKey, out c) == false)
                    {
                        return false;
                    }
                }
                // The wait runs outside the lock so that it does not hold up requests from other
                // clients.
                return c.IsAlive(Timeout);
            }

            Contract.PeekResult Contract.IContract.Peek()
            {
                // Set before the wait of up to 30 seconds, so it records when the poll began.
                DatePing = DateTime.Now;
                return GetWCFContextClient().Peek();
            }

            void Contract.IContract.PushFunctionResult(Contract.PushFunctionResultValue Value)
            {
                GetWCFContextClient().PushFunctionResult(Value);
            }

            /// <summary>
            /// The clients are disposed outside the lock. Each disposal releases its blocked
            /// callers and wakes a waiting Peek.
            /// </summary>
            public void Dispose()
            {
                List<Client> lClient;
                lock (dClient)
                {
                    lClient = dClient.Values.ToList();
                }
                lClient.ForEach(delegate(Client d) {
                    d.Dispose();
                });
            }

            /// <summary>
            /// Holds the timeout and result type of each non-void method of the event contract,
            /// keyed by method name.
            /// </summary>
            private class FunctionInfos
            {
                /// <summary>
                /// In seconds, used when a method has no EventResultTimeoutAttribute.
                /// </summary>
                private const int DefaultTimeout = 2;

                public readonly int Timeout;
                public readonly Type ResultType;

                public static Dictionary<string, FunctionInfos> GetList(Type type)
                {
                    Dictionary<string, FunctionInfos> d = new Dictionary<string, FunctionInfos>();
                    // Void methods are left out, so calls to them never wait for a result. If two
                    // methods share a name, Dictionary.Add throws.
                    type.GetMethods().ToList().FindAll(mi => mi.ReturnParameter.ParameterType != typeof(void)).ForEach(mi => {
                        int Timeout = DefaultTimeout;
                        object[] objs = mi.GetCustomAttributes(typeof(EventResultTimeoutAttribute), true);
                        if (objs.Length > 0)
                        {
                            // The attribute value is in seconds, and Wait multiplies it by 1000,
                            // so a value of 5 becomes 5000 ms.
                            Timeout = (objs[0] as EventResultTimeoutAttribute).Value;
                        }
                        d.Add(mi.Name, new FunctionInfos(Timeout, mi.ReturnParameter.ParameterType));
                    });
                    return d;
                }

                private FunctionInfos(int Timeout, Type ResultType)
                {
                    this.Timeout = Timeout;
                    this.ResultType = ResultType;
                }
            }

            /// <summary>
            /// Calls made on the transparent proxy arrive in Invoke and leave through Peek, and
            /// their results come back through PushFunctionResult.
            /// </summary>
            private class Client : RealProxy, IDisposable
            {
                private readonly Manager manager;
                private readonly string ClientInstanceKey;
                private readonly AutoResetEvent autoResetEvent;
                private readonly List<Contract.CallObject> listCallObject;
                private readonly FunctionResults functionResults;
                private bool disposed;
                private ManualResetEvent manualResetEventIsAlive;

                public Client(Manager manager, string ClientInstanceKey)
                    : base(manager.type)
                {
                    this.manager = manager;
                    this.ClientInstanceKey = ClientInstanceKey;
                    autoResetEvent = new AutoResetEvent(false);
                    listCallObject = new List<Contract.CallObject>();
                    functionResults = new FunctionResults(manager.dFuncInfos);
                    disposed = false;
                    manualResetEventIsAlive = null;
                }

                /// <summary>
                /// The UID is set on the call before it is queued, so the client can send the
                /// result back under it. Returns null at once for void methods and otherwise blocks
                /// in Wait.
                /// </summary>
                private object AddCall(Contract.CallObject co)
                {
                    FunctionResults.Item r = functionResults.Create(co.MethodName);
                    if (r != null)
                    {
                        co.FunctionResultUID = r.UID;
                        co.FunctionResultTypeId = r.TypeId;
                    }
                    lock (listCallObject)
                    {
                        listCallObject.Add(co);
                    }
                    autoResetEvent.Set();
                    if (r == null)
                    {
                        return null;
                    }
                    return r.Wait();
                }

                public Contract.PeekResult Peek()
                {
                    // If the client dispose the proxy
                    if (disposed == true)
                    {
                        // Once disposed, Peek returns Recall false with no call list.
                        return new Contract.PeekResult() { Recall = false };
                    }
                    // A peek proves the client is alive : release a pending alive check
                    lock (this)
                    {
                        if (manualResetEventIsAlive != null)
                        {
                            manualResetEventIsAlive.Set();
                        }
                    }
                    // Waiting for some message
                    List<Contract.CallObject> lco = new List<Contract.CallObject>();
                    // The count check skips the wait when calls are already queued. A Set from
                    // IsAlive or Dispose also ends the wait, and the list is then empty unless
                    // calls have arrived in the meantime.
                    if (listCallObject.Count > 0 || autoResetEvent.WaitOne(LongPoolingWaitTimeout))
                    {
                        lock (listCallObject)
                        {
                            if (listCallObject.Count > 0)
                            {
                                // Copies and clears the queue under the lock, so each call goes to
                                // exactly one Peek.
                                lco = listCallObject.FindAll(x => true);
                                listCallObject.Clear();
                            }
                        }
                    }
                    return new Contract.PeekResult()
                    {
                        Recall = true,
                        ListCallObject = lco
                    };
                }

                public void PushFunctionResult(Contract.PushFunctionResultValue Value)
                {
                    functionResults.SetResult(Value);
                }

                /// <summary>
                /// Only one alive check may run per client at a time, and a second concurrent check
                /// throws. Returns true if a Peek arrives within Timeout milliseconds.
                /// </summary>
                public bool IsAlive(int Timeout)
                {
                    if (manualResetEventIsAlive != null)
                    {
                        throw new Exception("A previous call is pending");
                    }
                    manualResetEventIsAlive = new ManualResetEvent(false);
                    try
                    {
                        // Wakes a Peek that is blocked in its wait so that it returns, and the
                        // client's next Peek can then signal the event.
                        autoResetEvent.Set();
                        return manualResetEventIsAlive.WaitOne(Timeout);
                    }
                    finally
                    {
                        // Cleared under the same lock that Peek uses, so Peek never sets an event
                        // that has been disposed.
                        lock (this)
                        {
                            manualResetEventIsAlive.Dispose();
                            manualResetEventIsAlive = null;
                        }
                    }
                }

                /// <summary>
                /// Takes the method name and arguments from the remoting message and returns
                /// AddCall's result, with no out arguments.
                /// </summary>
                public override IMessage Invoke(IMessage msg)
                {
                    Contract.CallObject co = new Contract.CallObject()
                    {
                        MethodName = msg.Properties["__MethodName"] as string,
                        Args = msg.Properties["__Args"] as object[]
                    };
                    object o = AddCall(co);
                    return new ReturnMessage(o, new object[0], 0, null, null);
                }

                public void Dispose()
                {
                    // Releases every caller blocked in Wait, which then returns null, and wakes
                    // any waiting Peek. Any later Peek returns Recall false.
                    disposed = true;
                    functionResults.Dispose();
                    autoResetEvent.Set();
                    autoResetEvent.Close();
                }

                public class FunctionResults : IDisposable
                {
                    private readonly Dictionary<string, FunctionInfos> dFuncInfos;
                    private readonly List<Item> lItem;

                    /// <summary>
                    /// One pending call that expects a result. Wait blocks until Set or Dispose, or
                    /// throws TimeoutException once the method's timeout has passed.
                    /// </summary>
                    public class Item : IDisposable
                    {
                        private readonly FunctionInfos function;
                        private readonly ManualResetEvent manuelResetEvent;
                        private Contract.PushFunctionResultValue result;
                        private bool disposed;

                        public string UID { get; private set; }
                        public string TypeId { get; private set; }
                        /// <summary>
                        /// Set to false once Wait returns, so the next Create or SetResult removes
                        /// the item and a result pushed after that is ignored.
                        /// </summary>
                        public bool Alive { get; set; }

                        public Item(FunctionInfos function)
                        {
                            this.function = function;
                            manuelResetEvent = new ManualResetEvent(false);
                            result = null;
                            disposed = false;
                            UID = Guid.NewGuid().ToString();
                            TypeId = function.ResultType.AssemblyQualifiedName;
                            Alive = true;
                        }

                        public object Wait()
                        {
                            bool t = manuelResetEvent.WaitOne(function.Timeout * 1000);
                            Alive = false;
                            if (t == false)
                            {
                                throw new TimeoutException();
                            }
                            if (disposed)
                            {
                                return null;
                            }
                            // An exception pushed by the client is thrown again to the caller as a
                            // JavascriptException that carries its URL, line and stack trace.
                            if (result.Exception != null)
                            {
                                throw new JavascriptException(result.Exception.Message)
                                {
                                    Url = result.Exception.Url,
                                    Line = result.Exception.Line,
                                    JSStackTrace = result.Exception.StackTrace
                                };
                            }
                            return result.Value;
                        }

                        public void Set(Contract.PushFunctionResultValue value)
                        {
                            this.result = value;
                            manuelResetEvent.Set();
                        }

                        public void Dispose()
                        {
                            disposed = true;
                            manuelResetEvent.Set();
                        }
                    }

                    public FunctionResults(Dictionary<string, FunctionInfos> dFuncInfos)
                    {
                        this.dFuncInfos = dFuncInfos;
                        this.lItem = new List<Item>();
                    }

                    /// <summary>
                    /// Returns null for a name that is not in the table, such as a void method, and
                    /// the caller then waits for no result.
                    /// </summary>
                    public Item Create(string MemberName)
                    {
                        FunctionInfos f;
                        if(dFuncInfos.TryGetValue(MemberName, out f) == false)
                        {
                            return null;
                        }
                        Item i = new Item(f);
                        lock (lItem)
                        {
                            // Cleanning
                            lItem.RemoveAll(x => x.Alive == false);
                            // Add function
                            lItem.Add(i);
                        }
                        return i;
                    }

                    /// <summary>
                    /// A result whose UID is unknown or already finished is dropped.
                    /// </summary>
                    public void SetResult(Contract.PushFunctionResultValue Value)
                    {
                        Item i = null;
                        lock (lItem)
                        {
                            // Cleanning
                            lItem.RemoveAll(x => x.Alive == false);
                            // Find function by UID
                            i = lItem.Find(x => x.UID == Value.UID);
                        }
                        if (i != null)
                        {
                            i.Set(Value);
                        }
                    }

                    public void Dispose()
                    {
                        lock (lItem)
                        {
                            // Disposes each item as it is removed, which releases all waiters.
                            lItem.RemoveAll(x => { x.Dispose(); return true; });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Holds the data exchanged with a polling client: calls go out in a PeekResult and results
        /// come back in a PushFunctionResultValue.
        /// </summary>
        public static class Contract
        {
            public class PeekResult
            {
                public bool Recall { get; set; }
                public List<CallObject> ListCallObject { get; set; }
            }

            public class PushFunctionResultValue
            {
                public string UID { get; set; }
                public object Value { get; set; }
                public JavascriptException Exception { get; set; }

                public class JavascriptException
                {
                    public string Message { get; set; }
                    public string Url { get; set; }
                    public int Line { get; set; }
                    public string StackTrace { get; set; }
                }
            }

            public class CallObject
            {
                public string MethodName { get; set; }
                public object[] Args { get; set; }
                // FunctionResult
                public string FunctionResultUID { get; set; }
                /// <summary>
                /// The assembly-qualified name of the expected result type, set only for methods
                /// that return a value.
                /// </summary>
                public string FunctionResultTypeId { get; set; }
            }

            /// <summary>
            /// Contract definition
            /// </summary>
            public interface IContract
            {
                PeekResult Peek();
                void PushFunctionResult(PushFunctionResultValue Value);
            }
        }
    }
}
