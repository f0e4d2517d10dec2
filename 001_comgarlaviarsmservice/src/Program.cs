/*
 * Entry point of the service executable: given the password option it stores the password and
 * exits, and otherwise it hands Service1 to the service control manager.
 */
using System;
using System.ServiceProcess;

namespace com.garlavia.rsm.service
{
    internal static class Program
    {
        internal static void Main(string[] args)
        {
            // service.exe -password <password> stores the password and exits.
            if (args.Length == 2 && args[0] == "-password")
            {
                Console.WriteLine(Tools.SavePassword(args[1]) ? "Password saved." : "Password not saved.");
                return;
            }
            // ServiceBase.Run blocks until the service stops.
            ServiceBase[] ServicesToRun = new ServiceBase[] { new Service1() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
