/*
 * Serves a context's service as JSON over HTTP on WCF's web binding, with a second host for the
 * event context when there is one. The constructors build an EndpointDefiner from the contract
 * minus its DataContract serializer behavior, and add JSONBehavior. That behavior makes bodies
 * wrapped JSON, reads requests by parameter name and wraps each operation's invoker so failures
 * reach its error handler. The handler turns every failure it gets into a 500 reply whose body is
 * a JSON string. App calls go through context.Invoke, while event calls go to the event context's
 * Service object.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Xml;

namespace Bratavex.WebLocal.Tools.WCF
{
    /// <summary>
    /// Serves the context's service, and its event service if any, as JSON over HTTP: each method
    /// is a POST to its name, with the request and the reply wrapped, e.g. {"Name":"x"} in and
    /// {"AppGetInfosResult":{...}} out. An exception gives a 500 reply whose body is its message.
    /// </summary>
    public class JSONServiceHost : BaseServiceHost
    {
        /// <summary>
        /// The app's contract is invoked through context.Invoke. The event host is built only when
        /// an event context exists, and its invoker provider is bound to that context's service.
        /// </summary>
        public JSONServiceHost(Context context)
            : this(context, new InvokerProvider(context.Invoke))
        {
            if (context.EventContext != null)
                EventHost = new JSONServiceHost(context.EventContext, new InvokerProviderEvent(context.EventContext.Service));
        }

        /// <summary>
        /// Shared by both hosts: the endpoint sits at the context's Uri with WebHttpBinding, the
        /// stripped contract and JSONBehavior.
        /// </summary>
        JSONServiceHost(ContextBase context, IEndpointBehavior InvokerLoader)
            : base(context.Service, context.Uri, new EndpointDefiner
            {
                Uri = context.Uri,
                ContractDescription = CreateContract(context.ContractType),
                Binding = new WebHttpBinding(),
                InvokerLoader = InvokerLoader,
                ListAdditionalEndpointBehavior = { new JSONBehavior() }
            })
        {
        }

        /// <summary>
        /// The web formatter serializes this endpoint; the DataContractSerializer formatter would
        /// replace it.
        /// </summary>
        static ContractDescription CreateContract(Type ContractType)
        {
            var contract = ContractDescriptionHelper.Create(ContractType);
            foreach (var operation in contract.Operations)
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
            return contract;
        }

        class JSONBehavior : WebHttpBehavior, IErrorHandler, IOperationBehavior
        {
            public JSONBehavior()
            {
                // Wrapped style: a request is one JSON object with a member per parameter, and a
                // reply is one object whose only member is the method name plus Result.
                DefaultBodyStyle = WebMessageBodyStyle.Wrapped;
                DefaultOutgoingRequestFormat = WebMessageFormat.Json;
                DefaultOutgoingResponseFormat = WebMessageFormat.Json;
            }

            /// <summary>
            /// Replaces the request formatter of every operation. Members are then read by name, in
            /// any order.
            /// </summary>
            protected override IDispatchMessageFormatter GetRequestDispatchFormatter(OperationDescription operationDescription, ServiceEndpoint endpoint)
            {
                return new WrappedRequestFormatter(operationDescription);
            }

            public override void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
            {
                // The base sets up the web dispatch first. Then this behavior adds itself to each
                // operation, so its IOperationBehavior part is among that operation's behaviors
                // and can wrap the invoker.
                base.ApplyDispatchBehavior(endpoint, endpointDispatcher);
                foreach (var operation in endpoint.Contract.Operations)
                    operation.Behaviors.Add(this);
            }

            /// <summary>
            /// Mono's dispatcher hands the error handlers only an exception that the invoker throws
            /// as a TargetInvocationException; any other one ends the request with an empty reply.
            /// </summary>
            void IOperationBehavior.ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
            {
                dispatchOperation.Invoker = new FaultInvoker(dispatchOperation.Invoker);
            }

            /// <summary>
            /// Nothing is needed on the client side, for binding parameters or for validation.
            /// </summary>
            void IOperationBehavior.ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation) { }
            void IOperationBehavior.AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters) { }
            void IOperationBehavior.Validate(OperationDescription operationDescription) { }

            protected override void AddServerErrorHandlers(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
            {
                // Registers this object on the channel dispatcher, so its HandleError and
                // ProvideFault receive this endpoint's failures.
                endpointDispatcher.ChannelDispatcher.ErrorHandlers.Add(this);
            }

            /// <summary>
            /// Left unhandled, so that every error gets the reply of ProvideFault.
            /// </summary>
            public bool HandleError(Exception error)
            {
                return false;
            }

            public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
            {
                // For an InvokeException the inner exception's message is sent, not the wrapper's.
                var exception = error is InvokeException ? error.InnerException : error;
                // The message is serialized as a single JSON string, so a message of boom gives
                // the body "boom", quotes included.
                fault = Message.CreateMessage(version, null, exception.Message, new DataContractJsonSerializer(typeof(string)));
                // The JSON body format property makes the web encoder write JSON rather than XML.
                // The HTTP property sets status 500 and the content type.
                fault.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Json));
                fault.Properties.Add(HttpResponseMessageProperty.Name, new HttpResponseMessageProperty { StatusCode = HttpStatusCode.InternalServerError, Headers = { { HttpResponseHeader.ContentType, "application/json" } } });
            }
        }

        /// <summary>
        /// Wraps an operation's invoker so that any exception from a synchronous call leaves as a
        /// TargetInvocationException.
        /// </summary>
        class FaultInvoker : IOperationInvoker
        {
            readonly IOperationInvoker invoker;

            public FaultInvoker(IOperationInvoker invoker)
            {
                this.invoker = invoker;
            }

            public object[] AllocateInputs()
            {
                return invoker.AllocateInputs();
            }

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                try
                {
                    // Only this path is wrapped. IsSynchronous returns true, which keeps the
                    // dispatcher off InvokeBegin and InvokeEnd; both throw.
                    return invoker.Invoke(instance, inputs, out outputs);
                }
                catch (Exception ex)
                {
                    throw new TargetInvocationException(ex);
                }
            }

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
        }

        /// <summary>
        /// Reads every parameter of a wrapped JSON request by its name.
        /// </summary>
        class WrappedRequestFormatter : IDispatchMessageFormatter
        {
            readonly OperationDescription operation;

            public WrappedRequestFormatter(OperationDescription operation)
            {
                this.operation = operation;
            }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                // The input message's body parts give each parameter's name, type and index in the
                // parameters array.
                var parts = operation.Messages.First(x => x.Direction == MessageDirection.Input).Body.Parts;
                // An empty body leaves the parameters array as it was passed in.
                if (message.IsEmpty)
                    return;
                using (var reader = message.GetReaderAtBodyContents())
                {
                    // WCF's JSON reader shows the body object as an element named root, with one
                    // child element per member.
                    reader.ReadStartElement("root");
                    while (reader.MoveToContent() == XmlNodeType.Element)
                    {
                        var part = parts.FirstOrDefault(x => x.Name == reader.LocalName);
                        // Names match exactly and case-sensitively. An unknown member is skipped,
                        // and a missing one leaves its slot untouched. For example, {"B":-3,"A":2}
                        // fills A at index 0 and B at index 1. Given the part name as its root,
                        // the serializer reads that member element and moves past it.
                        if (part == null)
                            reader.Skip();
                        else
                            parameters[part.Index] = new DataContractJsonSerializer(part.Type, part.Name).ReadObject(reader);
                    }
                }
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                // Only the request half is used. Replies are written by the reply formatter of the
                // base web behavior.
                throw new NotSupportedException();
            }
        }
    }
}
