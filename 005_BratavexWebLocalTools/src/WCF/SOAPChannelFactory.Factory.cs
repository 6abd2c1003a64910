using System;
using System.ServiceModel;

namespace Bratavex.WebLocal.Tools.WCF
{
    public static partial class SOAPChannelFactory
    {
        partial class MyChannelFactory<T>
        {
            /// <summary>
            /// A SOAP client of the service at that address, as SOAPServiceHost serves it.
            /// </summary>
            public MyChannelFactory(Uri uri)
                : base(new BasicHttpBinding(), new EndpointAddress(uri))
            {
            }
        }
    }
}
