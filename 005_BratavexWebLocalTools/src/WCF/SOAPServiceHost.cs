/*
 * Serves a context's service, and its event service when there is one, as SOAP at the context's
 * Uri on BasicHttpBinding. It uses the contract description as created, with the same invoker
 * providers as the JSON host.
 */
using System.ServiceModel;
using System.ServiceModel.Description;

namespace Bratavex.WebLocal.Tools.WCF
{
    /// <summary>
    /// Serves the context's service, and its event service if any, as SOAP over HTTP.
    /// </summary>
    public class SOAPServiceHost : BaseServiceHost
    {
        /// <summary>
        /// App calls go through context.Invoke, while the event host calls the event context's
        /// service object directly.
        /// </summary>
        public SOAPServiceHost(Context context)
            : this(context, new InvokerProvider(context.Invoke))
        {
            if (context.EventContext != null)
                EventHost = new SOAPServiceHost(context.EventContext, new InvokerProviderEvent(context.EventContext.Service));
        }

        SOAPServiceHost(ContextBase context, IEndpointBehavior InvokerLoader)
            : base(context.Service, context.Uri, new EndpointDefiner
            {
                Uri = context.Uri,
                ContractDescription = ContractDescriptionHelper.Create(context.ContractType),
                Binding = new BasicHttpBinding(),
                InvokerLoader = InvokerLoader
            })
        {
        }
    }
}
