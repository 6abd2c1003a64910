/*
 * Creates client proxies for a contract type that has no WCF attributes. The factory builds its
 * endpoint description from ContractDescriptionHelper and picks the operation for each proxy call
 * by the called method's name, which is also the operation's name in that description. The
 * non-generic CreateChannel reaches the same factory for a Type known only at run time.
 */
using System;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using Bratavex.WebLocal.Tools.WCF;
using System.Net.Security;

namespace Bratavex.WebLocal.Tools.WCF
{
    public static partial class SOAPChannelFactory
    {
        /// <summary>
        /// Lets the non-generic path call CreateChannel without naming T.
        /// </summary>
        interface IMyChannelFactory
        {
            object AnonymousCreateChannel();
        }

        partial class MyChannelFactory<T> : ChannelFactory<T>, IMyChannelFactory
        {
            /// <summary>
            /// Replaces the attribute-based description with the reflected one and adds the
            /// name-based operation selector.
            /// </summary>
            protected override ServiceEndpoint CreateDescription()
            {
                var res = new ServiceEndpoint(ContractDescriptionHelper.Create(typeof(T)));
                res.Behaviors.Add(new EndpointBehavior());
                return res;
            }

            class EndpointBehavior : IEndpointBehavior, IClientOperationSelector
            {
                #region IEndpointBehavior Members

                void IEndpointBehavior.ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
                {
                    clientRuntime.OperationSelector = new EndpointBehavior();
                }

                void IEndpointBehavior.AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) {}
                void IEndpointBehavior.ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) {}
                void IEndpointBehavior.Validate(ServiceEndpoint endpoint) {}

                #endregion

                #region IClientOperationSelector Members

                string IClientOperationSelector.SelectOperation(MethodBase method, object[] parameters)
                {
                    return method.Name;
                }

                /// <summary>
                /// The selector uses only the method, so the proxy need not pass parameter values
                /// to choose an operation.
                /// </summary>
                bool IClientOperationSelector.AreParametersRequiredForSelection
                {
                    get { return false; }
                }

                #endregion
            }

            public object AnonymousCreateChannel()
            {
                return CreateChannel();
            }
        }

        public static T CreateChannel<T>(Uri uri)
        {
            var channelFactory = new MyChannelFactory<T>(uri);
            return channelFactory.CreateChannel();
        }

        public static object CreateChannel(Type t, Uri uri)
        {
            // Closes MyChannelFactory over t, constructs it with uri and creates a channel through
            // the interface; the result is typed as object.
            return (Activator.CreateInstance(typeof(MyChannelFactory<>).MakeGenericType(t), uri) as IMyChannelFactory).AnonymousCreateChannel();
        }
    }
}
