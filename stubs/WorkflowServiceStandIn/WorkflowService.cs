// Stand-in for the workflow service, which this project does not hold: it keeps in memory what it is sent
// and answers ISYSPROWorkflowService from that.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using GarviRio;

namespace WorkflowServiceStandIn
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class WorkflowService : ISYSPROWorkflowService
    {
        private static readonly string[] FixedVariables = { "KeyId", "BELMEVELOperator", "enetGuid" };

        private class WorkflowInstance
        {
            public Guid Id = Guid.NewGuid();
            public string Instance, CompanyCode, WorkflowName, KeyId, CurrentActivity, Status;
            public Dictionary<string, string> Variables = new Dictionary<string, string>();
            public List<XElement> Tracking = new List<XElement>();
        }

        private readonly List<WorkflowInstance> Instances = new List<WorkflowInstance>();

        public static ServiceHost Host(int HttpPort, int TcpPort)
        {
            // Every endpoint listens on localhost alone: Mono's WSHttpBinding does not hand its HostNameComparisonMode to its transport,
            // and its NetTcp listener binds every address unless the listen address is an IP address.
            CustomBinding wsHttp = new CustomBinding(new WSHttpBinding(SecurityMode.None));
            wsHttp.Elements.Find<HttpTransportBindingElement>().HostNameComparisonMode = HostNameComparisonMode.Exact;

            ServiceHost host = new ServiceHost(new WorkflowService());
            host.AddServiceEndpoint(typeof(ISYSPROWorkflowService), new BasicHttpBinding(BasicHttpSecurityMode.None) { HostNameComparisonMode = HostNameComparisonMode.Exact }, string.Format("http://localhost:{0}/Workflow/Soap", HttpPort));
            host.AddServiceEndpoint(typeof(ISYSPROWorkflowService), wsHttp, string.Format("http://localhost:{0}/Workflow/WS/Soap", HttpPort));
            host.AddServiceEndpoint(typeof(ISYSPROWorkflowService), new NetTcpBinding(SecurityMode.None), string.Format("net.tcp://localhost:{0}/Workflow/Soap", TcpPort),
                new Uri(string.Format("net.tcp://127.0.0.1:{0}/Workflow/Soap", TcpPort)));
            host.Open();
            return host;
        }

        private IEnumerable<WorkflowInstance> Select(string Instance, string CompanyCode, string WorkflowName)
        {
            return Instances.Where(i => i.Instance == Instance && i.CompanyCode == CompanyCode && (WorkflowName == null || i.WorkflowName == WorkflowName));
        }

        private WorkflowInstance Find(string Instance, string CompanyCode, string WorkflowName, string KeyId)
        {
            return Select(Instance, CompanyCode, WorkflowName).FirstOrDefault(i => i.KeyId == KeyId);
        }

        // What the workflows of an Instance and CompanyCode have been sent: every tracking record of theirs.
        private IEnumerable<XElement> Records(string Instance, string CompanyCode, string WorkflowName)
        {
            return Select(Instance, CompanyCode, WorkflowName).SelectMany(i => i.Tracking);
        }

        private static BELMEVELListOutput List(IEnumerable<string> Items)
        {
            BELMEVELListOutput output = new BELMEVELListOutput();
            output.ListOutput.AddRange(Items.Distinct());
            return output;
        }

        private static Stream Text(string Value)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(Value ?? string.Empty));
        }

        private static XElement ToXml(WorkflowInstance Entry, bool VariablesIncluded)
        {
            XElement element = new XElement("Instance", new XAttribute("Id", Entry.Id), new XAttribute("KeyId", Entry.KeyId),
                new XAttribute("WorkflowName", Entry.WorkflowName), new XAttribute("CurrentActivity", Entry.CurrentActivity), new XAttribute("Status", Entry.Status));
            if (VariablesIncluded)
                element.Add(new XElement("Variables", Entry.Variables.Select(v => new XElement("Variable", new XAttribute("Name", v.Key), v.Value))));

            return element;
        }

        public BELMEVELOutput SendMessage(string Instance, string WorkflowName, string OperationName, string InputXml, string CompanyCode, string ContractName, string WaitReply)
        {
            XElement variables;
            try
            {
                variables = XElement.Parse(InputXml);
            }
            catch (XmlException ex)
            {
                return new BELMEVELOutput { IsError = true, Message = ex.Message };
            }

            string keyId = (string)variables.Element("KeyId");
            if (string.IsNullOrEmpty(keyId))
                return new BELMEVELOutput { IsError = true, Message = "The message holds no KeyId." };

            WorkflowInstance instance = Find(Instance, CompanyCode, WorkflowName, keyId);
            if (instance == null)
            {
                instance = new WorkflowInstance { Instance = Instance, CompanyCode = CompanyCode, WorkflowName = WorkflowName, KeyId = keyId };
                Instances.Add(instance);
            }

            instance.CurrentActivity = OperationName;
            instance.Status = "Idle";
            foreach (XElement variable in variables.Elements())
                instance.Variables[XmlConvert.DecodeName(variable.Name.LocalName)] = variable.Value;

            instance.Tracking.Add(new XElement("Record", new XAttribute("Operation", OperationName), new XAttribute("ContractName", ContractName ?? string.Empty),
                new XAttribute("WaitReply", WaitReply ?? string.Empty), new XAttribute("Time", DateTime.Now), variables));

            return new BELMEVELOutput { Message = instance.Id.ToString() };
        }

        public BELMEVELOutput GetAllWorkflows(string Instance, string CompanyCode)
        {
            return List(Select(Instance, CompanyCode, null).Select(i => i.WorkflowName));
        }

        public BELMEVELOutput GetWorkflowOperations(string Instance, string WorkflowName, string CompanyCode)
        {
            return List(Records(Instance, CompanyCode, WorkflowName).Select(r => (string)r.Attribute("Operation")));
        }

        public BELMEVELOutput GetWorkflowOperationParameters(string Instance, string WorkflowName, string OperationName, string CompanyCode)
        {
            return List(Records(Instance, CompanyCode, WorkflowName).Where(r => (string)r.Attribute("Operation") == OperationName)
                .SelectMany(r => r.Element("Variables").Elements()).Select(v => XmlConvert.DecodeName(v.Name.LocalName)).Except(FixedVariables));
        }

        public BELMEVELOutput GetWorkflowsOperations(string Instance, string CompanyCode)
        {
            XElement workflows = new XElement("Workflows", Select(Instance, CompanyCode, null).Select(i => i.WorkflowName).Distinct().Select(w => new XElement("Workflow", new XAttribute("Name", w),
                Records(Instance, CompanyCode, w).Select(r => (string)r.Attribute("Operation")).Distinct().Select(o => new XElement("Operation", o)))));
            return new BELMEVELOutput { Message = workflows.ToString() };
        }

        public BELMEVELOutput GetAvailableInstances()
        {
            return List(ConfigurationManager.AppSettings["instances"].Split(','));
        }

        public BELMEVELOutput GetRestBaseAddress()
        {
            return new BELMEVELOutput { Message = "http://" + ConfigurationManager.AppSettings["servicebaseaddress"] };
        }

        public BELMEVELOutput GetVersion()
        {
            return new BELMEVELOutput { Message = typeof(WorkflowService).Assembly.GetName().Version.ToString() };
        }

        public BELMEVELOutput GetCurrentState(string Instance, string WorkflowName, string KeyId, string CompanyCode)
        {
            WorkflowInstance instance = Find(Instance, CompanyCode, WorkflowName, KeyId);
            if (instance == null)
                return new BELMEVELOutput { IsError = true, Message = "No instance has the KeyId " + KeyId + "." };

            return new BELMEVELOutput { Message = ToXml(instance, false).ToString() };
        }

        public Stream CurrentActivity(string Instance, string WorkflowName, string KeyId, string CompanyCode)
        {
            WorkflowInstance instance = Find(Instance, CompanyCode, WorkflowName, KeyId);
            return Text(instance == null ? null : instance.CurrentActivity);
        }

        public Stream CurrentActivityStatus(string Instance, string WorkflowName, string KeyId, string CompanyCode)
        {
            WorkflowInstance instance = Find(Instance, CompanyCode, WorkflowName, KeyId);
            return Text(instance == null ? null : instance.Status);
        }

        public Stream GetWorkflowVariable(string Instance, string WorkflowName, string KeyId, string VariableName, string CompanyCode)
        {
            WorkflowInstance instance = Find(Instance, CompanyCode, WorkflowName, KeyId);
            string value = null;
            if (instance != null)
                instance.Variables.TryGetValue(VariableName, out value);

            return Text(value);
        }

        public Stream GetWorkflowTrackingXml(string Instance, string WorkflowName, string KeyId, string CompanyCode)
        {
            WorkflowInstance instance = Find(Instance, CompanyCode, WorkflowName, KeyId);
            return Text(new XElement("Tracking", instance == null ? null : instance.Tracking).ToString());
        }

        public BELMEVELOutput GetLatestTrackingDetailVariables(string Instance, string CompanyCode, string WorkflowName, string KeyId)
        {
            WorkflowInstance instance = Find(Instance, CompanyCode, WorkflowName, KeyId);
            if (instance == null)
                return new BELMEVELOutput { IsError = true, Message = "No instance has the KeyId " + KeyId + "." };

            return new BELMEVELOutput { Message = instance.Tracking.Last().Element("Variables").ToString() };
        }

        public BELMEVELOutput GetWorkflowInstanceInCurrentActivity(string Instance, string CompanyCode, string WorkflowName, string CurrentActivity, string Status)
        {
            return List(Select(Instance, CompanyCode, WorkflowName).Where(i => i.CurrentActivity == CurrentActivity && i.Status == Status).Select(i => i.KeyId));
        }

        public Stream GetWorkflowInstancesXml(string Instance, string WorkflowName, string CompanyCode, string Filter, string VariablesIncluded)
        {
            return Text(new XElement("Instances", Select(Instance, CompanyCode, WorkflowName).Where(i => string.IsNullOrEmpty(Filter) || i.KeyId.Contains(Filter))
                .Select(i => ToXml(i, VariablesIncluded == "True"))).ToString());
        }

        public Stream CanCallOperation(string Instance, string WorkflowName, string OperationName, string CompanyCode, string ENetGuid, string Operator, string RoleId, string Secured)
        {
            bool allowed = Secured != "True" || (!string.IsNullOrEmpty(ENetGuid) && !string.IsNullOrEmpty(Operator));
            return Text(allowed.ToString());
        }
    }
}
