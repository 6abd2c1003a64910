/*
 * Builds a WCF contract description for a type by reflection over its public methods, with no
 * service attributes needed. Each method becomes an operation named after it. Its wrapped input
 * and output messages take their names from the contract type name and the method name under one
 * namespace constant, and they serialise through the data contract serializer.
 */
using System;
using System.ServiceModel.Web;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Reflection;
using System.ServiceModel.Channels;

namespace Bratavex.WebLocal.Tools.WCF
{
    public class ContractDescriptionHelper
    {
        const string Namespace = "http://vendor.example/Bratavex.WebLocal/";

        /// <summary>
        /// Derives the names for one method. For contract IFoo and method Bar, the request action
        /// is the namespace plus IFoo/Bar with wrapper Bar; the response action is the namespace
        /// plus IFoo/BarResponse with wrapper BarResponse; and the return part is BarResult.
        /// </summary>
        class OperationHelper
        {
            readonly string ContractTypeName;
            readonly string MethodName;
            public OperationHelper(string ContractTypeName, string MethodName)
            {
                this.ContractTypeName = ContractTypeName;
                this.MethodName = MethodName;
            }

            public string MessagePath
            {
                get { return Namespace + ContractTypeName + "/"; }
            }

            public string RequestName
            {
                get { return MethodName; }
            }
            public string ResponseName
            {
                get { return MethodName + "Response"; }
            }

            public string RequestPath
            {
                get { return MessagePath + RequestName; }
            }

            public string ResponsePath
            {
                get { return MessagePath + ResponseName; }
            }

            public string ResultName
            {
                get { return RequestName + "Result"; }
            }

            /// <summary>
            /// Adds one body part per parameter, in declaration order, with indexes 0, 1, 2 and so
            /// on, matching the positions in the inputs array the invoker allocates.
            /// </summary>
            public MessageDescription CreateInputMessage(ParameterInfo[] parameters)
            {
                var messageDescription = new MessageDescription(RequestPath, MessageDirection.Input);
                messageDescription.Body.WrapperName = RequestName;
                messageDescription.Body.WrapperNamespace = Namespace;
                int Index = 0;
                foreach (var parameter in parameters)
                {
                    var partDescr = new MessagePartDescription(parameter.Name, Namespace);
                    partDescr.Type = parameter.ParameterType;
                    partDescr.Index = Index++;
                    messageDescription.Body.Parts.Add(partDescr);
                }
                return messageDescription;
            }

            /// <summary>
            /// Sets only a return value part, so out and ref parameters have no place in the reply.
            /// </summary>
            public MessageDescription CreateOutputMessage(Type ReturnType)
            {
                var messageDescription = new MessageDescription(ResponsePath, MessageDirection.Output);
                messageDescription.Body.ReturnValue = new MessagePartDescription(ResultName, Namespace);
                messageDescription.Body.ReturnValue.Type = ReturnType;
                messageDescription.Body.WrapperName = ResponseName;
                messageDescription.Body.WrapperNamespace = Namespace;
                return messageDescription;
            }
        }

        /// <summary>
        /// The contract is named after the type's short name, while ConfigurationName uses the full
        /// name. Message protection is off, and sessions are allowed but not required.
        /// </summary>
        public static ContractDescription Create(Type ContractType)
        {
            var contract = new ContractDescription(ContractType.Name);
            contract.ProtectionLevel = System.Net.Security.ProtectionLevel.None;

            contract.ContractType = ContractType;
            contract.ConfigurationName = ContractType.FullName;
            contract.SessionMode = SessionMode.Allowed;

            // Operations are named after their methods, which is also the name the client
            // operation selector returns for a call.
            foreach (var method in ContractType.GetMethods())
            {
                var operationHelper = new OperationHelper(ContractType.Name, method.Name);
                var operation = new OperationDescription(method.Name, contract);
                operation.SyncMethod = method;
                // The input message is added first, so it is Messages[0], the one flagged as the
                // request below.
                operation.Messages.Add(operationHelper.CreateInputMessage(method.GetParameters()));
                if (method.ReturnType != null)
                {
                    operation.Messages.Add(operationHelper.CreateOutputMessage(method.ReturnType));
                }
                operation.Behaviors.Add(new DataContractSerializerOperationBehavior(operation));
                // Mono's dispatcher takes a message as the request, and its client runtime takes an
                // operation, only when these internal flags are set, which only its attribute-based
                // generator does. .NET Framework has neither property.
                SetInternalFlag(operation, "InOrdinalContract");
                SetInternalFlag(operation.Messages[0], "IsRequest");
                contract.Operations.Add(operation);
            }
            return contract;
        }

        /// <summary>
        /// Sets a non-public bool instance property to true if the runtime's description type has
        /// one, and does nothing otherwise.
        /// </summary>
        static void SetInternalFlag(object description, string name)
        {
            var property = description.GetType().GetProperty(name, BindingFlags.NonPublic | BindingFlags.Instance);
            if (property != null)
                property.SetValue(description, true, null);
        }
    }
}
