using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace com.garlavia.rsm.service
{
    class Client
    {
        internal enum ExecState { SERVICE, DEBUG, SUPER_DEBUG }
        const int maxPasswordRetry = 4;
        private static Random random = new Random();

        private readonly TcpClient tcpClient;
        private readonly Thread thread;

        private uint processId = uint.MaxValue;
        private NamedPipeServerStream sensorInput = null;
        private NamedPipeServerStream sensorOutput= null;
        private SslStream clientStream = null;
        private ClientListener clientListener = null;
        private object semaphore = new object(); 
        private ExecState executionState = ExecState.SERVICE;
        private byte[] sensorBuffer = new byte[0];

        private readonly object processSemaphore = new Object();
        private ulong sensorProcessId = ulong.MaxValue;

        private string uid;

        private long delay = 1000;
        private Stopwatch timer = new Stopwatch();
        private Dictionary<int,byte[]> commands = new Dictionary<int, byte[]>();
        private int controllerCount = 0;
        private bool tooMuchConnection = false;

        //------------------------------------------------------------------------------------------
        // CONSTRUCTOR
        //------------------------------------------------------------------------------------------
        internal Client(string serverUid, ClientListener listener, TcpClient tcp, ExecState state, bool tooMuchConnection)
        {
            this.clientListener = listener;
            this.uid = serverUid;
            this.tcpClient = tcp;
            this.executionState = state;
            this.tooMuchConnection = tooMuchConnection;
            thread = new Thread(new ThreadStart(Run));
            thread.Start();
        }

        //------------------------------------------------------------------------------------------
        // RUN
        //------------------------------------------------------------------------------------------
        private void Run()
        {
            try
            { 
                X509Certificate2 serverCertificate = PFXTools.GetCertificate();
                if (serverCertificate == null)
                    throw new Exception("Invalid Certificate");

                clientStream = new SslStream(tcpClient.GetStream(), false);
                clientStream.AuthenticateAsServer(serverCertificate, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, true);

                Logger.Log("[{0}] Connection authenticated!", DateTime.Now);
                byte[] buffer = new byte[4096];
                ASCIIEncoding encoder = new ASCIIEncoding();

                // SEND GLOBALS           
                Tools.WriteInt(clientStream, 301);
                clientStream.Flush();
                byte[] data = System.Text.Encoding.ASCII.GetBytes(uid);
                Tools.WriteInt(clientStream, data.Length);
                clientStream.Write(data, 0, data.Length);

                // AUTHENTICATE
                bool ok = false;
                int authCount = 0;
                while (!ok)
                {
                    string str = Tools.GetRandomString();
                    data = System.Text.Encoding.ASCII.GetBytes(str);
                    Tools.WriteInt(clientStream, data.Length);
                    clientStream.Write(data, 0, data.Length);

                    string passwordMd5 = Tools.ReadString(clientStream);
                    if (tooMuchConnection)
                    {
                        Tools.WriteInt(clientStream, 15);
                        throw new Exception("Too much connections");
                    }

                    if (!Tools.CheckPassword(passwordMd5, str))
                    {
                        Thread.Sleep(5000);
                        Tools.WriteInt(clientStream, 1);
                        clientStream.Flush();
                        authCount++;
                        if (authCount >= maxPasswordRetry)
                        {
                            clientStream.Close();
                            tcpClient.Close();
                            throw new Exception("Bad Passsword");
                        }
                    }
                    else
                    {
                        ok = true;
                        Tools.WriteInt(clientStream, 2);
                        clientStream.Flush();
                    }
                }

                Thread thread = new Thread(new ThreadStart(ReadCommandsLoop));
                thread.Start();

                // MAIN LOOP
                while (true)
                {
                    timer.Restart();

                    // READ EXACT NUMBER OF BYTES
                    int readSize = 0;
                    int retry = 0;
                    while (retry < 2)
                    {
                        try
                        {
                            SensorProcessManager();
                            if (sensorOutput == null) throw new Exception();

                            // send to sensor
                            lock (commands)
                            {
                                while (commands.Count == 0 || (commands.Count == 1 && commands.ContainsKey(3)))
                                {
                                    int wait = (int)(delay - timer.ElapsedMilliseconds);
                                    if (wait <= 0)
                                    {
                                        if (wait <= -5000 || (commands.Count > 0 && commands.ContainsKey(3)))
                                            break;
                                        wait = 50;
                                    }
                                    Monitor.Wait(commands, new TimeSpan(0, 0, 0, 0, wait));
                                }                                

                                byte[] UpdateData = null;
                                foreach (KeyValuePair<int, byte[]> entry in commands)
                                {
                                    if (entry.Key == 3)
                                    {
                                        UpdateData = entry.Value;
                                        continue;
                                    }

                                    sensorOutput.Write(entry.Value, 0, entry.Value.Length);
                                }

                                controllerCount = 0;
                                commands.Clear();

                                if (UpdateData != null)
                                    sensorOutput.Write(UpdateData, 0, UpdateData.Length);
                                else
                                    Tools.WriteInt(sensorOutput, 3);
                                sensorOutput.Flush();
                            }

                            // read data
                            int size = Tools.ReadInt(sensorInput);

                            readSize = size + 4;
                            if (sensorBuffer.Length < readSize) sensorBuffer = new byte[readSize];
                            PutIntInBuffer(sensorBuffer, size, 0);

                            int bytesRead = 4;
                            while (bytesRead < readSize)
                            {
                                int count = sensorInput.Read(sensorBuffer, bytesRead, readSize - bytesRead);
                                if (count <= 0)
                                    throw new EndOfStreamException();
                                bytesRead += count;
                            }

                            retry = 3;
                        }
                        catch (Exception )
                        {
                            try
                            {
                                if (processId != uint.MaxValue)
                                    Process.GetProcessById((int)processId).Kill();
                            }
                            catch (Exception)
                            {
                            }
                            if (sensorInput != null) sensorInput.Close();
                            if (sensorOutput != null) sensorOutput.Close();
                            processId = uint.MaxValue;
                            retry++;
                        }
                    }

                    if (retry == 2)
                    {
                        //SET SENSOR STATUS TO ERROR
                        Tools.WriteInt(clientStream, 10);
                        clientStream.Flush();
                        continue;
                    }

                    // send to client
                    clientStream.Write(sensorBuffer, 0, readSize);
                    clientStream.Flush();
                    Logger.Log("Data Sent...");
                }


            }
            catch (Exception ex )
            {
                Logger.Log( ex.StackTrace);
            }
            finally
            {
                try
                {
                    Process s = Process.GetProcessById((int)processId);
                    if (s != null)
                        s.Kill();
                }
                catch (Exception ex)
                {
                    Logger.Log(ex.StackTrace);
                }
                if (sensorInput != null) sensorInput.Close();
                if (sensorOutput != null) sensorOutput.Close();

                try
                {
                    clientStream.Close();
                }
                catch (Exception ex)
                {
                    Logger.Log(ex.StackTrace);
                }
                finally
                {
                    clientStream = null;
                }

                try
                {
                    tcpClient.Close();
                }
                catch (Exception ex)
                {
                    Logger.Log(ex.StackTrace);
                }

                // remove this client from the client list
                clientListener.ClientFinished(this);
            }
        }

 
        private void AddCommandToList(int header, byte[] data)
        {
            commands.Remove(header);
            commands.Add(header, data);
        }

        private void ReadCommandsLoop()
        {
            try
            {
                while (true)
                {
                    int size = Tools.ReadInt(clientStream);
                    int header = Tools.ReadInt(clientStream);

                    lock (commands)
                    {
                        switch (header)
                        {
                            case 3:
                                {
                                    byte[] buffer = new byte[4];
                                    PutIntInBuffer(buffer, 3, 0);
                                    AddCommandToList(header, buffer);
                                    Logger.Log("Read update");
                                } break;

                            case 12:
                                {
                                    delay = Tools.ReadInt(clientStream);
                                    if (delay < 100) delay = 100;
                                    else if (delay > 5000) delay = 5000;

                                    byte[] buffer = new byte[4];
                                    PutIntInBuffer(buffer, 3, 0);
                                    AddCommandToList(3, buffer);
                                    Logger.Log("Read refreshrate");
                                }
                                continue;

                            default:
                                {
                                    if (size < 4)
                                        throw new InvalidDataException("Invalid command size " + size);

                                    if (header == 9)
                                    {
                                        header = (controllerCount << 16) + 9;
                                        controllerCount++;
                                    }

                                    byte[] buffer = ReadCommandData(header, size);
                                    AddCommandToList(header, buffer);
                                    Logger.Log("Read default command of type " + header + " with size " + size);
                                }
                                break;
                        }
                        Monitor.Pulse(commands);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message + "\n" + ex.StackTrace);
            }
        }

        //------------------------------------------------------------------------------------------
        // PRIVATE IMPLEMENTATION
        //------------------------------------------------------------------------------------------

        private byte[] ReadCommandData(int header, int size)
        {
            byte[] headerBytes = new byte[4];
            PutIntInBuffer(headerBytes, header, 0);

            MemoryStream data = new MemoryStream();
            data.Write(headerBytes, 0, headerBytes.Length);

            byte[] chunk = new byte[4096];
            int readSize = 4;
            while (readSize < size)
            {
                int count = clientStream.Read(chunk, 0, Math.Min(chunk.Length, size - readSize));
                if (count <= 0)
                    throw new EndOfStreamException();
                data.Write(chunk, 0, count);
                readSize += count;
            }
            return data.ToArray();
        }

        private void PutIntInBuffer(byte[] buffer, int val, int pos)
        {
            for (int i = 3, shift = 3 * 8; i >= 0; i--, shift -= 8)
                buffer[i + pos] = (byte)((val >> shift) & 0xFF);
        }

        private void SensorProcessManager()
        {
            if (executionState == ExecState.SUPER_DEBUG)
            {
                if (processId != 0) ApplicationLoader.StartProcessAndBypassUAC("", out processId, out sensorInput, out sensorOutput, executionState);
                return;
            }

            int Try = 0;
            while (Try < 5)
            {
                uint ActiveUserSessionId = ApplicationLoader.GetActiveSessionId();
                if (processId == uint.MaxValue) sensorProcessId = ulong.MaxValue;

                if (ActiveUserSessionId != sensorProcessId)
                {
                    lock (semaphore)
                    {
                        if (processId != uint.MaxValue)
                        {
                            Process s = Process.GetProcessById((int)processId);
                            s.Kill();

                            if (sensorInput != null)
                                sensorInput.Close();

                            if (sensorOutput != null)
                                sensorOutput.Close();
                        }

                        string path = Tools.GetAppFolder();
                        path = Path.Combine(path, "sensor.exe");
                        if ( ApplicationLoader.StartProcessAndBypassUAC(path, out processId, out sensorInput, out sensorOutput, executionState))
                            sensorProcessId = ActiveUserSessionId;
                        else
                        {
                            sensorInput = null;
                            sensorOutput = null;
                            sensorProcessId = ulong.MaxValue;
                        }
                    }
                }

                if ((sensorInput == null) || (sensorOutput == null))
                {
                    Thread.Sleep(1000);
                    Try++;
                }
                else Try = 5;
            }
        }

        //------------------------------------------------------------------------------------------
        // AUTHENTICATE
        //------------------------------------------------------------------------------------------
        private static string CreateMD5Hash(string input)
        {
            // Use input string to calculate MD5 hash
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // Convert the byte array to hexadecimal string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

    }
}
