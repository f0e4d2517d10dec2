using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Threading.Tasks;

namespace com.garlavia.rsm.service
{
    /// <summary>
    /// Starts a client's own sensor process and connects the two pipes it is relayed over.
    /// </summary>
    internal static class ApplicationLoader
    {
        private const int CONNECT_TIMEOUT = 10000;

        internal static uint GetActiveSessionId()
        {
            return (uint)Process.GetCurrentProcess().SessionId;
        }

        /// <summary>
        /// The service reads the sensor's frames from sensorInput and writes its commands to
        /// sensorOutput; path is started with the two pipe names, in that order. On failure
        /// everything opened is closed, the outs are null and processId is uint.MaxValue.
        /// </summary>
        internal static bool StartProcessAndBypassUAC(string path, out uint processId, out NamedPipeServerStream sensorInput, out NamedPipeServerStream sensorOutput, Client.ExecState state)
        {
            processId = uint.MaxValue;
            sensorInput = null;
            sensorOutput = null;
            NamedPipeServerStream input = null;
            NamedPipeServerStream output = null;
            Process process = null;
            try
            {
                string inputName = "rsm_" + Guid.NewGuid().ToString("N");
                string outputName = "rsm_" + Guid.NewGuid().ToString("N");
                input = new NamedPipeServerStream(inputName, PipeDirection.In);
                output = new NamedPipeServerStream(outputName, PipeDirection.Out);

                process = Process.Start(new ProcessStartInfo(path, inputName + " " + outputName) { UseShellExecute = false });
                if (!Task.WaitAll(new Task[] { Task.Run(() => input.WaitForConnection()), Task.Run(() => output.WaitForConnection()) }, CONNECT_TIMEOUT))
                {
                    throw new TimeoutException("The sensor process did not connect its pipes.");
                }

                processId = (uint)process.Id;
                sensorInput = input;
                sensorOutput = output;
                return true;
            }
            catch (Exception e)
            {
                Logger.Log(e.Message + "\n" + e.StackTrace);
                try
                {
                    if (process != null && !process.HasExited) process.Kill();
                }
                catch (Exception)
                {
                }
                if (input != null) input.Close();
                if (output != null) output.Close();
                return false;
            }
        }
    }
}
