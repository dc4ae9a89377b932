using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;

namespace RouterServices.Host
{
    /// <summary>
    /// Does IIS's part: opens RouterService from App.config and keeps it open until the process is stopped.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            using (ServiceHost host = new ServiceHost(typeof(RouterService)))
            {
                // Mono keeps one service instance for a binding without sessions; WCF on .NET makes one for each call.
                host.Description.Behaviors.Find<ServiceBehaviorAttribute>().InstanceContextMode = InstanceContextMode.PerCall;
                host.Open();
                foreach (ServiceEndpoint endpoint in host.Description.Endpoints)
                {
                    Console.WriteLine("RouterService listening at {0}", endpoint.Address);
                }

                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
