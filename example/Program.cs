// A caller of the workflow service: Example.exe [BaseAddress] [BasicHttp|WSHttp|NetTcp] [Instance] [CompanyCode]
using System;
using System.Collections.Generic;
using GarviRio;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string baseAddress = args.Length > 0 ? args[0] : "http://localhost:8731/Workflow";
            // Enum.Parse is case-sensitive here and throws ArgumentException for a name such as
            // nettcp.
            WorkflowSoapBinding binding = args.Length > 1 ? (WorkflowSoapBinding)Enum.Parse(typeof(WorkflowSoapBinding), args[1]) : WorkflowSoapBinding.BasicHttp;
            string instance = args.Length > 2 ? args[2] : "Default";
            string companyCode = args.Length > 3 ? args[3] : "C1";
            // One enetGuid serves every send and the final CanCallOperation check.
            string enetGuid = Guid.NewGuid().ToString();
            string[] keyIds = { "Order-1", "Order-2" };

            BELMEVELWorkflowServiceConnection connection = new BELMEVELWorkflowServiceConnection(baseAddress, binding, instance);
            connection.TestConnection();
            Console.WriteLine("Service version: {0}", connection.GetServiceVersion().Message);

            foreach (string keyId in keyIds)
            {
                Dictionary<string, string> parameters = new Dictionary<string, string> { { "Customer", "Customer of " + keyId } };
                BELMEVELOutput reply = connection.SendMessage(companyCode, "Orders", "Create", keyId, "admin", enetGuid, parameters, "OrdersContract", false);
                Console.WriteLine("Sent {0}: {1}", keyId, reply.Message);
            }

            // The list calls are declared to return BELMEVELOutput, so the cast is needed to reach
            // ListOutput.
            Console.WriteLine("Workflows: {0}", string.Join(", ", ((BELMEVELListOutput)connection.GetAllWorkflows(companyCode)).ListOutput));
            Console.WriteLine("Operations of Orders: {0}", string.Join(", ", ((BELMEVELListOutput)connection.GetWorkflowOperations("Orders", companyCode)).ListOutput));
            foreach (string keyId in keyIds)
            {
                Console.WriteLine("{0}: current activity {1}, Customer {2}", keyId, connection.CurrentActivity("Orders", keyId, companyCode),
                    connection.GetWorkflowVariable("Orders", keyId, "Customer", companyCode));
            }

            Console.WriteLine("Can call Approve: {0}", connection.CanCallOperation("Orders", "Approve", companyCode, enetGuid, "admin", string.Empty, true));
            connection.CloseConnection();
        }
    }
}
