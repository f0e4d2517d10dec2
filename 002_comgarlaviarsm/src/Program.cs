using System;
using System.IO.Pipes;
using System.Management;
using com.garlavia.rsm.sensor.hardware;
using com.garlavia.rsm.service;

namespace com.garlavia.rsm.sensor
{
    internal static class Program
    {
        /// <summary>
        /// sensor.exe &lt;pipe name&gt; &lt;pipe name&gt;: the pipe the service reads the frames from,
        /// then the one it writes the commands to.
        /// </summary>
        static void Main(string[] args)
        {
            using (NamedPipeClientStream output = new NamedPipeClientStream(".", args[0], PipeDirection.Out))
            using (NamedPipeClientStream input = new NamedPipeClientStream(".", args[1], PipeDirection.In))
            {
                output.Connect(10000);
                input.Connect(10000);
                CreateServer().Run(input, output);
            }
        }

        /// <summary>
        /// The hardware tree under the root node /computer.
        /// </summary>
        internal static SensorServer CreateServer()
        {
            HardwareComputer computer = new HardwareComputer();
            SensorServer server = new SensorServer(computer, new SensorOsVersion());
            Add(() => server.SensorAdded(new SensorBios()));
            // It announces itself while a battery is present, from its constructor or its Update.
            Add(() => server.AlwaysUpdate(new HardwareBattery(computer, server)));
            Add(() => server.HardwareAdded(new HardwareDrive(computer, server)));
            Add(() => server.HardwareAdded(new HardwareNetwork(computer, server)));
            Add(() => server.HardwareAdded(new HardwareProcess(computer, server)));
            for (int n = 0; n < Environment.ProcessorCount; n++)
            {
                int core = n;
                Add(() => server.SensorAdded(new SensorLogicalCpuLoad(HardwareComputer.IDENTIFIER + "/load/" + core, "CPU Core #" + (core + 1), core, HardwareComputer.IDENTIFIER)));
            }
            Add(() =>
            {
                foreach (ManagementObject disk in new ManagementObjectSearcher("root\\CIMV2", "SELECT Index FROM Win32_DiskDrive").Get())
                {
                    new HardwareHdd(Convert.ToInt32(disk.GetPropertyValue("Index")), computer, server);
                }
            });
            return server;
        }

        /// <summary>
        /// Where a part's Windows source throws here (WMI, PowerStatus), it is logged and the rest
        /// of the tree goes on.
        /// </summary>
        private static void Add(Action add)
        {
            try
            {
                add();
            }
            catch (Exception e)
            {
                Logger.Log(e.Message + "\n" + e.StackTrace);
            }
        }
    }
}
