/*
 * Hosts a service object over WCF, with endpoints built from EndpointDefiner values, and gives
 * every endpoint a message inspector that, for HTTP POST requests, traces the calling process and
 * works out the Windows session of the browser side. InvokerProvider routes each operation call
 * through a caller-supplied delInvoke delegate and copies the request context into the logical
 * call context so it survives a change of thread; InvokerProviderEvent calls a fixed instance
 * directly. Open starts the main host before the optional EventHost, and Close stops them in
 * reverse. The static RequestContext looks in the current operation first, then in the logical
 * call context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Syndication;
using System.Collections.Specialized;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Remoting.Messaging;

namespace Bratavex.WebLocal.Tools.WCF
{
    public abstract class BaseServiceHost
    {
	/// <summary>
	/// Receives the work of one operation call as an Action. InvokerProvider reads the result right
	/// after the delegate returns, so the delegate must run the action to completion before
	/// returning, on whatever thread it chooses.
	/// </summary>
	public delegate void delInvoke(Action a);

	private readonly ServiceHost serviceHost;

	const string SetExecutionContextRequestContextName = "RequestContextHelper";

	/// <summary>
	/// Service is an existing instance hosted at the single base address uri, and each definer adds
	/// one endpoint. Hosting an instance requires InstanceContextMode.Single, set below. With
	/// ConcurrencyMode.Multiple, WCF can run calls on that one object concurrently, so any
	/// serialising of calls has to come from the Invoke delegates.
	/// </summary>
	protected BaseServiceHost(object Service, Uri uri, params EndpointDefiner[] lEndpointDefiner)
	{
	    serviceHost = new ServiceHost(Service, new Uri[] { uri });

	    serviceHost.Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
	    serviceHost.Description.Behaviors.Find<ServiceBehaviorAttribute>().InstanceContextMode = InstanceContextMode.Single;
	    serviceHost.Description.Behaviors.Find<ServiceBehaviorAttribute>().ConcurrencyMode = ConcurrencyMode.Multiple;

	    // Each endpoint gets its behaviors in a fixed order: the optional invoker loader, then the
	    // additional behaviors in list order, then the request-context inspector, which every
	    // endpoint gets.
	    lEndpointDefiner.ToList().ForEach(ed =>
	    {
		var endpoint = new ServiceEndpoint(ed.ContractDescription, ed.Binding, new EndpointAddress(ed.Uri));
		serviceHost.Description.Endpoints.Add(endpoint);
		if (ed.InvokerLoader != null)
		    endpoint.Behaviors.Add(ed.InvokerLoader);
		ed.ListAdditionalEndpointBehavior.ForEach(endpoint.Behaviors.Add);
		endpoint.Behaviors.Add(new RequestContextHelperEndpointBehavior());
	    });
	}

	/// <summary>
	/// The host of the event service, when there is one. It is a host of its own: Mono serves
	/// the endpoints of one host one request at a time, and a page's long poll would hold the
	/// service's calls.
	/// </summary>
	protected BaseServiceHost EventHost;

	/// <summary>
	/// The main host opens first; if it throws, EventHost is not opened.
	/// </summary>
	public void Open()
	{
	    serviceHost.Open();
	    if (EventHost != null)
		EventHost.Open();
	}

	/// <summary>
	/// Closes in the reverse order of Open.
	/// </summary>
	public void Close()
	{
	    if (EventHost != null)
		EventHost.Close();
	    serviceHost.Close();
	}

	/// <summary>
	/// Describes one endpoint for the constructor. ContractDescription, Binding and Uri feed the
	/// ServiceEndpoint, and InvokerLoader may be null. The list starts empty, so it is not null
	/// unless it is replaced.
	/// </summary>
	protected class EndpointDefiner
	{
	    public EndpointDefiner()
	    {
		ListAdditionalEndpointBehavior = new List<IEndpointBehavior>();
	    }

	    public Uri Uri { get; set; }
	    public ContractDescription ContractDescription { get; set; }
	    public IEndpointBehavior InvokerLoader { get; set; }
	    public List<IEndpointBehavior> ListAdditionalEndpointBehavior { get; set; }
	    public Binding Binding { get; set; }
	}

	/// <summary>
	/// Describes where a contract is served. All fields are set once in the constructor, and Invoke
	/// is left for the caller to assign.
	/// </summary>
	public abstract class ContextBase
	{
	    public ContextBase(Type ContractType, object Service, string Scheme, int Port, string Path)
	    {
		this.ContractType = ContractType;
		this.Service = Service;
		this.Scheme = Scheme;
		this.Port = Port;
		this.Path = Path;
	    }

	    public readonly Type ContractType;
	    public readonly object Service;
	    public readonly string Scheme;
	    readonly int Port;
	    readonly string Path;

	    public Uri Uri {
		get {
		    return new UriBuilder(Scheme, "localhost", Port, Path + "/").Uri;
		}
	    }

	    public delInvoke Invoke;
	}

	public class Context : ContextBase
	{
	    public Context(Type ContractType, object Service, string Scheme, int Port, string Path) : base(ContractType, Service, Scheme, Port, Path) { }
	    /// <summary>
	    /// The event service paired with this one, if any. It has its own ContextBase data and so
	    /// its own address.
	    /// </summary>
	    public ContextEvent EventContext;
	}

	public class ContextEvent : ContextBase
	{
	    public ContextEvent(Type ContractType, object Service, string Scheme, int Port, string Path) : base(ContractType, Service, Scheme, Port, Path) { }
	}

	/// <summary>
	/// Wraps any failure of an operation call. For a reflection call, the wrapped exception is the
	/// method's own, not the TargetInvocationException around it.
	/// </summary>
	protected class InvokeException : Exception
	{
	    public InvokeException(Exception inner) : base("invoke", inner) { }
	}


	/// <summary>
	/// Installs an Invoker on every operation of an endpoint, and all of them share the one
	/// delInvoke given to the constructor.
	/// </summary>
	protected class InvokerProvider : IEndpointBehavior, IOperationBehavior
	{
	    private class Invoker : IOperationInvoker
	    {
		OperationDescription operationDescription;
		readonly delInvoke Invoke;

		public Invoker(OperationDescription operationDescription, delInvoke Invoke)
		{
		    this.operationDescription = operationDescription;
		    this.Invoke = Invoke;
		}

		#region IOperationInvoker Members

		/// <summary>
		/// Sizes the input array from the body parts of the first input message: an operation with
		/// two parameters gets an array of length 2.
		/// </summary>
		public object[] AllocateInputs()
		{
		    var inCount =
			operationDescription.Messages
			.Where(x => x.Direction == MessageDirection.Input)
			.First().Body.Parts.Count;
		    return new object[inCount];
		}

		/// <summary>
		/// No out parameters are returned: outputs is always an empty array.
		/// </summary>
		object IOperationInvoker.Invoke(object instance, object[] inputs, out object[] outputs)
		{
		    outputs = new object[0];
		    try {
			if (Invoke != null) {
			    object res = null;
			    TargetInvocationException res_TargetInvocationException = null;

			    // Read here, on the dispatch thread, where OperationContext.Current is set; the
			    // action may run on another thread where it is not.
			    var rch = RequestContext;
			    Invoke(new Action(() => {
				// Runs the method in a copy of the current execution context. The value stored by
				// SetExecutionContextRequestContext stays within this call, and the static
				// RequestContext finds it there as a fallback.
				var ec = ExecutionContext.Capture();
				ExecutionContext.Run(ec.CreateCopy(), obj => {
				    SetExecutionContextRequestContext(rch);
				    try {
					res = operationDescription.SyncMethod.Invoke(instance, inputs);
				    } catch (TargetInvocationException tex) {
					// Stored rather than thrown, so the exception surfaces on the dispatch thread
					// after Invoke returns, where the outer catch unwraps it into an
					// InvokeException.
					res_TargetInvocationException = tex;
				    }
				}, null);
			    }));
			    if (res_TargetInvocationException != null) {
				throw res_TargetInvocationException;
			    }
			    return res;
			} else {
			    // Without a delegate, the method runs directly on the dispatch thread, where
			    // RequestContext is found through OperationContext.
			    return operationDescription.SyncMethod.Invoke(instance, inputs);
			}
		    } catch (TargetInvocationException exInvoke) {
			// A reflection failure is unwrapped so the InvokeException carries the method's own
			// exception; any other exception is wrapped as it is.
			throw new InvokeException(exInvoke.InnerException);
		    } catch (Exception ex) {
			throw new InvokeException(ex);
		    }
		}

		/// <summary>
		/// Only synchronous calls are supported; IsSynchronous returns true, so the dispatcher uses
		/// Invoke.
		/// </summary>
		public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
		{
		    throw new NotSupportedException();
		}

		public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
		{
		    throw new NotSupportedException();
		}

		public bool IsSynchronous
		{
		    get { return true; }
		}

		#endregion
	    }

	    private readonly delInvoke Invoke;
	    public InvokerProvider(delInvoke Invoke) { this.Invoke = Invoke; }

	    #region IEndpointBehavior Members

	    public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
	    public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
	    public void Validate(ServiceEndpoint endpoint) { }

	    /// <summary>
	    /// Adds this object as a behavior of each operation, which is how the operation-level
	    /// ApplyDispatchBehavior below gets to replace the dispatcher's invoker.
	    /// </summary>
	    public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
	    {
		foreach (OperationDescription operation in endpoint.Contract.Operations) {
		    operation.Behaviors.Add(this);
		}
	    }

	    #endregion

	    #region IOperationBehavior Members

	    /// <summary>
	    /// Keeps the standard request deserialisation and reply serialisation and replaces only the
	    /// step that calls the service method.
	    /// </summary>
	    void IOperationBehavior.ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
	    {
		dispatchOperation.DeserializeRequest = true;
		dispatchOperation.SerializeReply = true;
		dispatchOperation.Invoker = new Invoker(operationDescription, Invoke);
	    }

	    void IOperationBehavior.ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation) { }

	    void IOperationBehavior.AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters) { }

	    void IOperationBehavior.Validate(OperationDescription operationDescription) { }

	    #endregion

	}

	/// <summary>
	/// Unlike InvokerProvider, calls go straight to the instance given here, with no delegate, no
	/// exception wrapping and no request context in the logical call context. Each operation gets
	/// its own Invoker, which serves as both its behavior and its invoker.
	/// </summary>
	protected class InvokerProviderEvent : IEndpointBehavior
	{
	    private class Invoker : IOperationBehavior, IOperationInvoker
	    {
		readonly OperationDescription operation;
		readonly object instance;

		public Invoker(object instance, OperationDescription operation)
		{
		    this.instance = instance;
		    this.operation = operation;
		}

		#region IOperationInvoker Members

		public object[] AllocateInputs()
		{
		    var inCount =
			operation.Messages
			.Where(x => x.Direction == MessageDirection.Input)
			.First().Body.Parts.Count;
		    return new object[inCount];
		}

		/// <summary>
		/// The instance passed in by the dispatcher is ignored in favour of the one captured at
		/// construction.
		/// </summary>
		public object Invoke(object instance, object[] inputs, out object[] outputs)
		{
		    outputs = new object[0];
		    return operation.SyncMethod.Invoke(this.instance, inputs);
		}

		public bool IsSynchronous
		{
		    get { return true; }
		}

		public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
		{
		    throw new NotSupportedException();
		}

		public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
		{
		    throw new NotSupportedException();
		}

		#endregion

		#region IOperationBehavior Members

		void IOperationBehavior.ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
		{
		    dispatchOperation.DeserializeRequest = true;
		    dispatchOperation.SerializeReply = true;
		    dispatchOperation.Invoker = this;
		}

		void IOperationBehavior.ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation) { }

		void IOperationBehavior.AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters) { }

		void IOperationBehavior.Validate(OperationDescription operationDescription) { }

		#endregion

	    }

	    private readonly object instance;
	    public InvokerProviderEvent(object instance)
	    {
		this.instance = instance;
	    }

	    #region IEndpointBehavior Members

	    public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
	    public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
	    public void Validate(ServiceEndpoint endpoint) { }

	    public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
	    {
		foreach (OperationDescription operation in endpoint.Contract.Operations) {
		    operation.Behaviors.Add(new Invoker(instance, operation));
		}
	    }

	    #endregion
	}

	/// <summary>
	/// Holds per-request facts about the calling process. It is built by From and disposed after
	/// the reply, which releases the caller's Process handle.
	/// </summary>
	public class RequestContextHelper : IDisposable
	{
	    public const string Header_ClientInstanceKey = "X-ClientInstanceKey";
	    public string ClientInstanceKey { get; private set; }
	    public int ClientPort { get; private set; }
	    public int BrowserSessionId { get; private set; }
	    public Process BrowserProcess { get; private set; }
	    Process CallerProcess;

	    #region factory
	    private RequestContextHelper() { }

	    /// <summary>
	    /// Each lookup step throws on failure, so a request whose caller can't be traced fails
	    /// before the operation runs. The chain goes from the remote port to a PID, then to a
	    /// Process, then to the session comparison in CalcBrowser; a port or PID of 0 counts as
	    /// failure.
	    /// </summary>
	    internal static RequestContextHelper From(RemoteEndpointMessageProperty remoteEndpointMessageProperty, System.Collections.Specialized.NameValueCollection headers)
	    {
		if (remoteEndpointMessageProperty == null)
		    throw new Exception("Can't find RemoteEndpointMessageProperty");

		var res = new RequestContextHelper {
		    ClientInstanceKey = headers[Header_ClientInstanceKey],
		    ClientPort = remoteEndpointMessageProperty.Port
		};
		if (res.ClientPort == 0)
		    throw new Exception("Can't get client port");

		var PID = CallerContext.ClientPort2PID.Get(res.ClientPort);
		if (PID == 0)
		    throw new Exception("Can't convert client port to PID");

		res.CallerProcess = Process.GetProcessById(PID);
		if (res.CallerProcess == null)
		    throw new Exception("Can't find caller process");

		res.CalcBrowser();
		return res;
	    }

	    /// <summary>
	    /// Compares this process's session with the caller's, session 0 being the non-interactive
	    /// one. Own 2 and caller 0 give BrowserSessionId 2 and no BrowserProcess. Own 0 and caller
	    /// 3 give 3 and the caller as BrowserProcess, and both 3 give the same result. Both 0, or
	    /// two different non-zero sessions, throw.
	    /// </summary>
	    void CalcBrowser()
	    {
		var SessionId = CurrentProcess.Singleton.SessionId;
		var CallerSessionId = CurrentProcess.GetSessionId(CallerProcess.Id);
		if (CallerSessionId == 0 && SessionId > 0) { // Browser -- (Service invocation) --> Controller
		    this.BrowserSessionId = SessionId;
		    return;
		}
		if (CallerSessionId > 0 && SessionId == 0) { // Controller <-- (Callback) -- Browser
		    this.BrowserSessionId = CallerSessionId;
		    this.BrowserProcess = CallerProcess;
		    return;
		}
		if (CallerSessionId > 0 && SessionId > 0) { // Controller ---- Browser
		    if (CallerSessionId != SessionId)
			throw new Exception("Mismatch SessionId between Browser and Controller");
		    this.BrowserSessionId = CallerSessionId;
		    this.BrowserProcess = CallerProcess;
		    return;
		}

		throw new Exception("Unkown processes dialog configuration");
	    }
	    #endregion

	    #region IDisposable Members

	    void IDisposable.Dispose()
	    {
		if (CallerProcess != null)
		    CallerProcess.Dispose();
	    }

	    #endregion
	}

	/// <summary>
	/// Registered as a message inspector on every endpoint. The value returned by
	/// AfterReceiveRequest is the correlation state WCF hands to BeforeSendReply for the same
	/// request.
	/// </summary>
	private class RequestContextHelperEndpointBehavior : IEndpointBehavior, IDispatchMessageInspector
	{
	    static string RequestContextHelperKey {
		get { return typeof(RequestContextHelper).FullName; }
	    }

	    #region IEndpointBehavior Members

	    void IEndpointBehavior.ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
	    {
		endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
	    }

	    void IEndpointBehavior.AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
	    void IEndpointBehavior.ApplyClientBehavior(ServiceEndpoint endpoint, System.ServiceModel.Dispatcher.ClientRuntime clientRuntime) { }
	    void IEndpointBehavior.Validate(ServiceEndpoint endpoint) { }

	    #endregion

	    #region IDispatchMessageInspector Members

	    object IDispatchMessageInspector.AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
	    {
		// Only HTTP POST requests get a context. Anything else returns null, so BeforeSendReply
		// has nothing to dispose.
		if (!request.Properties.ContainsKey(HttpRequestMessageProperty.Name))
		    return null;
		var hp = request.Properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
		if (hp.Method != "POST")
		    return null;

		var e = request.Properties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;

		var context = RequestContextHelper.From(e, hp.Headers);
		// Stored on the request message under the type's full name, where the static
		// RequestContext looks it up while the operation runs.
		request.Properties.Add(RequestContextHelperKey, context);

		// The context comes back to BeforeSendReply, which disposes it.
		return context;
	    }

	    void IDispatchMessageInspector.BeforeSendReply(ref Message reply, object correlationState)
	    {
		IDisposable context = correlationState as RequestContextHelper;
		if (context != null) {
		    context.Dispose();
		}
	    }

	    #endregion

	    public static RequestContextHelper RequestContext {
		get {
		    if (OperationContext.Current == null)
			return null;
		    return OperationContext.Current.RequestContext.RequestMessage.Properties[RequestContextHelperKey] as RequestContextHelper;
		}
	    }
	}

	/// <summary>
	/// Stores the value in the logical call context, which flows to code run from this execution
	/// context.
	/// </summary>
	static void SetExecutionContextRequestContext(RequestContextHelper Value)
	{
	    System.Runtime.Remoting.Messaging.CallContext.LogicalSetData(SetExecutionContextRequestContextName, Value);
	}

	/// <summary>
	/// Looks in the current operation's message first and falls back to the value stored by an
	/// InvokerProvider call, so code that a delegate runs on another thread still sees the request.
	/// </summary>
	public static RequestContextHelper RequestContext {
	    get {
		var res = RequestContextHelperEndpointBehavior.RequestContext;
		if (res == null)
		    res = CallContext.LogicalGetData(SetExecutionContextRequestContextName) as RequestContextHelper;

		return res;
	    }
	}
    }
}
