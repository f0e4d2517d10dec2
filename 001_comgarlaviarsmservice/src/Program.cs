using System.ServiceProcess;

namespace com.garlavia.rsm.service
{
    internal static class Program
    {
        static void Main()
        {
            // ServiceBase.Run blocks until the service control manager stops the listed services.
            ServiceBase[] ServicesToRun = new ServiceBase[] { new Service1() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
