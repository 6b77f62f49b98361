using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using GarviRio;
using WorkflowServiceStandIn;
using Xunit;

namespace GarviRio.Tests
{
    public sealed class StandInHost : IDisposable
    {
        public readonly ServiceHost Host = WorkflowService.Host(18731, 18732);

        public void Dispose()
        {
            Host.Close();
        }
    }

    public class ConnectionTests : IClassFixture<StandInHost>
    {
        private const string Address = "http://localhost:18731/Workflow";

        // Each test keeps to a company code of its own, as the stand-in is shared.
        private static BELMEVELWorkflowServiceConnection Connect()
        {
            return new BELMEVELWorkflowServiceConnection(Address, WorkflowSoapBinding.BasicHttp, "Default");
        }

        private static void Send(BELMEVELWorkflowServiceConnection Connection, string CompanyCode, string OperationName, string KeyId, Dictionary<string, string> Parameters)
        {
            BELMEVELOutput reply = Connection.SendMessage(CompanyCode, "Orders", OperationName, KeyId, "admin", "enet-1", Parameters, "OrdersContract", false);
            Assert.False(reply.IsError, reply.Message);
        }

        [Theory]
        [InlineData(WorkflowSoapBinding.BasicHttp, Address)]
        [InlineData(WorkflowSoapBinding.WSHttp, Address + "/WS/")]
        [InlineData(WorkflowSoapBinding.NetTcp, "net.tcp://localhost:18732/Workflow/Soap")]
        public void EachBindingReachesTheService(WorkflowSoapBinding Binding, string BaseAddress)
        {
            using (BELMEVELWorkflowServiceConnection connection = new BELMEVELWorkflowServiceConnection(BaseAddress, Binding, "Default"))
            {
                connection.TestConnection();
                Assert.Equal(typeof(WorkflowService).Assembly.GetName().Version.ToString(), connection.GetServiceVersion().Message);
                Assert.False(connection.SendMessage(Binding.ToString(), "Orders", "Create", "<Variables><KeyId>K1</KeyId></Variables>", "OrdersContract", "True").IsError);
                // Exactly one workflow is expected, because this company code is used by this case
                // alone.
                Assert.Equal(new[] { "Orders" }, ((BELMEVELListOutput)connection.GetAllWorkflows(Binding.ToString())).ListOutput);
            }
        }

        [Fact]
        public void ParametersComeBackUnchanged()
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>
            {
                { "Note", "ends ]]> here" },
                { "Order No", "a < b & c" },
            };

            using (BELMEVELWorkflowServiceConnection connection = Connect())
            {
                Send(connection, "P1", "Create", "K1", parameters);
                foreach (KeyValuePair<string, string> parameter in parameters)
                    Assert.Equal(parameter.Value, connection.GetWorkflowVariable("Orders", "K1", parameter.Key, "P1"));

                // The operator passed to SendMessage is expected back as the variable
                // BELMEVELOperator.
                Assert.Equal("admin", connection.GetWorkflowVariable("Orders", "K1", "BELMEVELOperator", "P1"));
                Assert.Equal("Create", connection.CurrentActivity("Orders", "K1", "P1"));
                Assert.Contains("WaitReply=\"False\"", connection.GetWorkflowTrackingXml("Orders", "K1", "P1"));
            }
        }

        [Fact]
        public void RawSendMessagePassesWaitReplyAsText()
        {
            using (BELMEVELWorkflowServiceConnection connection = Connect())
            {
                BELMEVELOutput reply = connection.SendMessage("R1", "Orders", "Create", "<Variables><KeyId>K1</KeyId></Variables>", "OrdersContract", "Later");
                Assert.Equal(reply.Message, (string)XElement.Parse(connection.GetCurrentState("Orders", "K1", "R1").Message).Attribute("Id"));
                // Unlike the bool overload, this one passes any text through unchanged.
                Assert.Contains("WaitReply=\"Later\"", connection.GetWorkflowTrackingXml("Orders", "K1", "R1"));
            }
        }

        [Fact]
        public void QueriesGiveWhatWasSent()
        {
            using (BELMEVELWorkflowServiceConnection connection = Connect())
            {
                Send(connection, "Q1", "Create", "K1", new Dictionary<string, string> { { "Amount", "10" } });
                Send(connection, "Q1", "Create", "K2", new Dictionary<string, string> { { "Amount", "20" } });
                Send(connection, "Q1", "Approve", "K2", new Dictionary<string, string> { { "Approver", "Ann" } });

                Assert.Equal(new[] { "Create", "Approve" }, ((BELMEVELListOutput)connection.GetWorkflowOperations("Orders", "Q1")).ListOutput);
                Assert.Equal(new[] { "Approver" }, ((BELMEVELListOutput)connection.GetWorkflowOperationParameters("Orders", "Approve", "Q1")).ListOutput);
                // Company code comes first in this call. K2 has moved on to Approve, so only K1 is
                // still in Create; every send sets the status to Idle.
                Assert.Equal(new[] { "K1" }, ((BELMEVELListOutput)connection.GetWorkflowInstanceInCurrentActivity("Q1", "Orders", "Create", "Idle")).ListOutput);
                Assert.Equal(new[] { "Default", "Training" }, ((BELMEVELListOutput)connection.GetAvailableInstances()).ListOutput);
                Assert.Equal("http://localhost:8731/Workflow", connection.GetRestBaseAddress().Message);
                Assert.Contains("<Operation>Approve</Operation>", connection.GetWorkflowsOperations("Q1").Message);

                Assert.Equal("Idle", connection.CurrentActivityStatus("Orders", "K2", "Q1"));
                Assert.Equal("Approve", (string)XElement.Parse(connection.GetCurrentState("Orders", "K2", "Q1").Message).Attribute("CurrentActivity"));
                Assert.True(connection.GetCurrentState("Orders", "K3", "Q1").IsError);
                Assert.Equal("Ann", (string)XElement.Parse(connection.GetLatestTrackingDetailVariables("Q1", "Orders", "K2").Message).Element("Approver"));
                // Both sends to K2, Create then Approve, stay in its tracking.
                Assert.Equal(2, XElement.Parse(connection.GetWorkflowTrackingXml("Orders", "K2", "Q1")).Elements("Record").Count());

                // The filter K2 matches by substring, so K1 drops out. True asks for the Variables
                // element.
                XElement instances = XElement.Load(connection.GetWorkflowInstancesXml("Orders", "Q1", "K2", "True"));
                Assert.Equal("K2", (string)instances.Element("Instance").Attribute("KeyId"));
                Assert.Single(instances.Elements("Instance"));
                Assert.Contains("Ann", instances.Element("Instance").Element("Variables").Value);
                // An empty filter matches every Q1 instance, and False leaves Variables out.
                Assert.Null(XElement.Load(connection.GetWorkflowInstancesXml("Orders", "Q1", "", "False")).Element("Instance").Element("Variables"));
            }
        }

        [Fact]
        public void CanCallOperationNeedsIdentityWhenSecured()
        {
            using (BELMEVELWorkflowServiceConnection connection = Connect())
            {
                Assert.True(connection.CanCallOperation("Orders", "Approve", "C1", "", "", "", false));
                // Secured with an empty enetGuid is refused even though the operator is set.
                // Unsecured, empty identity passes.
                Assert.False(connection.CanCallOperation("Orders", "Approve", "C1", "", "admin", "", true));
                Assert.True(connection.CanCallOperation("Orders", "Approve", "C1", "enet-1", "admin", "", true));
            }
        }
    }
}
