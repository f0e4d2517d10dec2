using System.IO.Pipes;
using com.garlavia.rsm.sensor.hardware;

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
            return new SensorServer(new HardwareComputer(), new SensorOsVersion());
        }
    }
}
