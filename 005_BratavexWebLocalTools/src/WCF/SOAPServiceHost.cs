using System.ServiceModel;

namespace Bratavex.WebLocal.Tools.WCF
{
    /// <summary>
    /// Serves the context's service, and its event service if any, as SOAP over HTTP.
    /// </summary>
    public class SOAPServiceHost : BaseServiceHost
    {
        public SOAPServiceHost(Context context)
            : base(context.Service, context.Uri, DefineEndpoints(context, new BasicHttpBinding(), ContractDescriptionHelper.Create))
        {
        }
    }
}
