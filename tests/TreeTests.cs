using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using com.garlavia.rsm.sensor;
using com.garlavia.rsm.sensor.hardware;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The tree the sensor program builds at start, read from its frames.
    /// </summary>
    public class TreeTests
    {
        private readonly FrameReader reader = new FrameReader();
        private readonly List<FrameReader.Item> events = new List<FrameReader.Item>();

        private FrameReader Update(SensorServer server, params int[] commands)
        {
            FrameReader frame = SensorServerTests.Run(server, reader, commands.Concat(new[] { 3 }).ToArray()).Last();
            events.AddRange(frame.Events);
            return frame;
        }

        private FrameReader.Item Added(string identifier)
        {
            return events.SingleOrDefault(e => (e.Header == 5 || e.Header == 7) && e.Identifier == identifier);
        }

        [Fact]
        public void DrivesReportTheRootDrive()
        {
            Update(Program.CreateServer());
            FrameReader.Item root = events.Single(e => e.Header == 5 && e.Parent == "/drive" && e.Name == "/");
            Assert.True((long)reader.Value(root.Identifier + "/total") > 0);
            Assert.Equal(new DriveInfo("/").DriveFormat, reader.Value(root.Identifier + "/format"));
        }

        [Fact]
        public void NetworkCardsReportTheirTraffic()
        {
            SensorServer server = Program.CreateServer();
            Update(server);
            FrameReader.Item card = events.Single(e => e.Header == 5 && e.Parent == "/network" && e.Name == "lo");
            Assert.NotNull(Added(card.Identifier + "/lo/Down"));
            Assert.NotNull(Added(card.Identifier + "/lo/Up"));

            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                udp.Send(new byte[20000], 20000, (IPEndPoint)udp.Client.LocalEndPoint);
            }
            Thread.Sleep(100);
            Update(server);
            Assert.True((int)reader.Value(card.Identifier + "/lo/Down") > 0);
        }

        [Fact]
        public void ProcessSlotsCarryNamesInTheAskedOrder()
        {
            try
            {
                Update(Program.CreateServer(), 13, 3, 14, 0);
                string[] names = Enumerable.Range(0, 3).Select(n => (string)reader.Value("/process/" + n + "/name")).ToArray();
                Assert.Equal(new[] { "/process/0", "/process/1", "/process/2" }, events.Where(e => e.Header == 5 && e.Parent == "/process").Select(e => e.Identifier));
                Assert.All(names, name => Assert.False(string.IsNullOrEmpty(name)));
                Assert.Equal(names.OrderBy(name => name), names);
            }
            finally
            {
                HardwareProcess.setProcessNumber(0);
            }
        }

        [Fact]
        public void NameOrderKeepsEachProcessItsOwnCpu()
        {
            try
            {
                SensorServer server = Program.CreateServer();
                Dictionary<string, object> values = new Dictionary<string, object>();
                foreach (int[] commands in new[] { new[] { 13, HardwareProcess.MAX_PROCESSES, 14, 1 }, new int[0] })
                {
                    // This process keeps one core busy for a second between the two updates.
                    for (DateTime end = DateTime.Now.AddSeconds(1); DateTime.Now < end;)
                    {
                    }
                    foreach (KeyValuePair<int, object> value in Update(server, commands).Values) values[reader.Sensors[value.Key].Identifier] = value.Value;
                }
                string slot = Enumerable.Range(0, HardwareProcess.MAX_PROCESSES).Select(n => "/process/" + n)
                    .First(s => (string)values[s + "/name"] == Process.GetCurrentProcess().ProcessName);
                Assert.True((float)values[slot + "/cpu"] > 25);
            }
            finally
            {
                HardwareProcess.setProcessNumber(0);
            }
        }

        [Fact]
        public void CpuLoadHasOneSensorPerLogicalProcessor()
        {
            Update(Program.CreateServer());
            for (int n = 0; n < Environment.ProcessorCount; n++)
            {
                FrameReader.Item load = Added("/computer/load/" + n);
                Assert.Equal("CPU Core #" + (n + 1), load.Name);
                Assert.Equal("/computer", load.Parent);
                Assert.IsType<float>(reader.Value(load.Identifier));
            }
            Assert.Null(Added("/computer/load/" + Environment.ProcessorCount));
        }

        [Fact]
        public void BiosAndSmartComeFromWmi()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi");
            Directory.CreateDirectory(folder);
            try
            {
                File.WriteAllText(Path.Combine(folder, "Win32_BIOS.txt"), "Manufacturer=Acme\nName=BIOS 1.0\n");
                File.WriteAllText(Path.Combine(folder, "Win32_DiskDrive.txt"), "Index=0\nPNPDeviceID=IDE\\DISK\\1&0\n");
                string instance = "InstanceName=IDE\\DISK\\1&0_0\n";
                File.WriteAllText(Path.Combine(folder, "MSStorageDriver_FailurePredictStatus.txt"), instance + "PredictFailure=True\n");
                File.WriteAllText(Path.Combine(folder, "MSStorageDriver_ATAPISmartData.txt"), instance + "TotalTime=123\nActive=True\n");
                // After the 2-byte header, 12-byte slots: [id][?][flags][value][worst][data, 4 bytes]...
                // and in the thresholds [id][threshold]...: a slot with id 0, attribute 5, then 9
                // failing; a threshold for 5 and for 194, which is no attribute.
                File.WriteAllText(Path.Combine(folder, "MSStorageDriver_FailurePredictData.txt"), instance + "VendorSpecific=16,0,"
                    + "0,0,0,100,90,1,0,0,0,0,0,0," + "5,0,0,100,90,7,0,0,0,0,0,0," + "9,0,1,80,70,1,1,0,0,0,0,0\n");
                File.WriteAllText(Path.Combine(folder, "MSStorageDriver_FailurePredictThresholds.txt"), instance + "VendorSpecific=1,0,"
                    + "0,50,0,0,0,0,0,0,0,0,0,0," + "5,36,0,0,0,0,0,0,0,0,0,0," + "194,10,0,0,0,0,0,0,0,0,0,0\n");

                SensorServer server = Program.CreateServer();
                Update(server);
                Assert.Equal(" Acme\nBIOS 1.0", reader.Value("/mainboard/bios"));
                Assert.Equal("Disk 0", Added("/hdd/0").Name);
                Assert.Equal("/hdd/0", Added("/hdd/0/smart").Parent);
                Dictionary<string, object> values = new Dictionary<string, object>();
                for (int i = 0; i < 50 && !values.ContainsKey("/hdd/0/smart/reallocatedsectorcount/threshold"); i++)
                {
                    Thread.Sleep(100);
                    FrameReader frame = Update(server);
                    foreach (KeyValuePair<int, object> value in frame.Values) values[reader.Sensors[value.Key].Identifier] = value.Value;
                }

                Assert.Equal("Bad", values["/hdd/0/smart/status"]);
                Assert.Equal(123, values["/hdd/0/smart/1007/value"]);
                Assert.Equal(new object[] { 100, 90, 7, "Ok", 36 }, new[] { "value", "worst", "data", "status", "threshold" }.Select(s => values["/hdd/0/smart/reallocatedsectorcount/" + s]));
                Assert.Equal(new object[] { 80, 70, 257, "Bad" }, new[] { "value", "worst", "data", "status" }.Select(s => values["/hdd/0/smart/poweronhourscount/" + s]));
                Assert.Null(Added("/hdd/0/smart/poweronhourscount/threshold"));
                Assert.Null(Added("/hdd/0/smart/invalid"));
                Assert.Null(Added("/hdd/0/smart/hddtemperature"));
                Assert.Equal(new[] { "1007", "reallocatedsectorcount", "poweronhourscount" }, events.Where(e => e.Header == 5 && e.Parent == "/hdd/0/smart").Select(e => e.Identifier.Split('/').Last()));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
