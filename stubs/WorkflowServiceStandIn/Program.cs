// Stand-in for the workflow service, which this project does not hold: hosts it on localhost until the process is stopped.
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;

namespace WorkflowServiceStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            ServiceHost host = WorkflowService.Host(8731, 8732);
            foreach (ServiceEndpoint endpoint in host.Description.Endpoints)
                Console.WriteLine("Listening at {0}", endpoint.Address);

            Thread.Sleep(Timeout.Infinite);
        }
    }
}
