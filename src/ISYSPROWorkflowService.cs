/*
 * Declares a WCF SOAP service contract for listing workflows and their operations, sending
 * messages to workflow instances, and reading instance state, variables and tracking data. Most
 * operations return a BELMEVELOutput, and those that return lists declare BELMEVELListOutput as a
 * known type so the derived type can be serialized. Five operations return a raw Stream. The
 * WorkflowSoapBinding enum names the four SOAP transport bindings.
 */
using System;
using System.ServiceModel;
using System.IO;
using GarviRio;

namespace GarviRio
{
    /// <summary>
    /// Each operation sets its Action to a bare name. The SOAP Action header a client sends must
    /// match that string exactly, instead of the default Action that WCF builds from this
    /// namespace, the contract name and the operation name.
    /// </summary>
    [ServiceContract(Namespace = "http://BELMEVELWorkflowServices")]  // Soap {Http, Tcp, Named Pipe}
    public interface ISYSPROWorkflowService
    {
        /// <summary>
        /// Lets the serializer send a BELMEVELListOutput where the declared return type is
        /// BELMEVELOutput. Without this known type, returning the derived type fails at
        /// serialization.
        /// </summary>
        [OperationContract(Action="GetAllWorkflows"), ServiceKnownType(typeof(BELMEVELListOutput))]
        BELMEVELOutput GetAllWorkflows(string Instance, string CompanyCode);

        [OperationContract(Action="GetWorkflowsOperations")]
        BELMEVELOutput GetWorkflowsOperations(string Instance, string CompanyCode);

        [OperationContract(Action="GetWorkflowOperations"), ServiceKnownType(typeof(BELMEVELListOutput))]
        BELMEVELOutput GetWorkflowOperations(string Instance, string WorkflowName, string CompanyCode);

        /// <summary>
        /// Every parameter is a string, including WaitReply. Flag-like values therefore travel as
        /// text and are interpreted by the implementing service.
        /// </summary>
        [OperationContract(Action="SendMessage")]
        BELMEVELOutput SendMessage(string Instance, string WorkflowName, string OperationName, string InputXml, string CompanyCode, string ContractName, string WaitReply);

        /// <summary>
        /// This operation takes no arguments, so the list comes back through the BELMEVELListOutput
        /// known type.
        /// </summary>
        [OperationContract(Action="GetAvailableInstances"), ServiceKnownType(typeof(BELMEVELListOutput))]
        BELMEVELOutput GetAvailableInstances();

        [OperationContract(Action="GetRestBaseAddress")]
        BELMEVELOutput GetRestBaseAddress();

        [OperationContract(Action="GetWorkflowOperationParameters"), ServiceKnownType(typeof(BELMEVELListOutput))]
        BELMEVELOutput GetWorkflowOperationParameters(string Instance, string WorkflowName, string OperationName, string CompanyCode);

        [OperationContract(Action="GetCurrentState")]
        BELMEVELOutput GetCurrentState(string Instance, string WorkflowName, string KeyId, string CompanyCode);

        /// <summary>
        /// Returns a raw Stream, so the reply body is streamed as-is rather than wrapped in
        /// BELMEVELOutput.
        /// </summary>
        [OperationContract(Action="CurrentActivity")]
        Stream CurrentActivity(string Instance, string WorkflowName, string KeyId, string CompanyCode);

        [OperationContract(Action="CurrentActivityStatus")]
        Stream CurrentActivityStatus(string Instance, string WorkflowName, string KeyId, string CompanyCode);

        [OperationContract(Action="GetVersion")]
        BELMEVELOutput GetVersion();

        [OperationContract(Action="GetWorkflowVariable")]
        Stream GetWorkflowVariable(string Instance, string WorkflowName, string KeyId, string VariableName, string CompanyCode);

        [OperationContract(Action="GetWorkflowTrackingXml")]
        Stream GetWorkflowTrackingXml(string Instance, string WorkflowName, string KeyId, string CompanyCode);

        /// <summary>
        /// Secured, RoleId and Operator arrive as plain strings. The result is a Stream rather than
        /// a BELMEVELOutput.
        /// </summary>
        [OperationContract(Action="CanCallOperation")]
        Stream CanCallOperation(string Instance, string WorkflowName, string OperationName, string CompanyCode, string ENetGuid, string Operator, string RoleId, string Secured);

        /// <summary>
        /// CompanyCode comes before WorkflowName here, unlike in GetWorkflowOperations, so callers
        /// that bind arguments by position must follow this order.
        /// </summary>
        [OperationContract(Action="GetWorkflowInstanceInCurrentActivity"), ServiceKnownType(typeof(BELMEVELListOutput))]
        BELMEVELOutput GetWorkflowInstanceInCurrentActivity(string Instance, string CompanyCode, string WorkflowName, string CurrentActivity, string Status);

        /// <summary>
        /// This uses the same CompanyCode-then-WorkflowName order as the operation above.
        /// </summary>
        [OperationContract(Action = "GetLatestTrackingDetailVariables")]
        BELMEVELOutput GetLatestTrackingDetailVariables(string Instance, string CompanyCode, string WorkflowName, string KeyId);

        /// <summary>
        /// Filter and VariablesIncluded are passed as text, and the reply body is streamed
        /// unwrapped.
        /// </summary>
        [OperationContract(Action = "GetWorkflowInstancesXml")]
        Stream GetWorkflowInstancesXml(string Instance, string WorkflowName, string CompanyCode, string Filter, string VariablesIncluded);
    }

    /// <summary>
    /// The members take the default values 0 to 3 in declaration order, so BasicHttp is 0 and
    /// NetNamedPipe is 3.
    /// </summary>
    public enum WorkflowSoapBinding
    {
        BasicHttp,
        WSHttp,
        NetTcp,
        NetNamedPipe,
    }
}
