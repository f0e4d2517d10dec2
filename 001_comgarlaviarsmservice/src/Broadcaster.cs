using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace com.garlavia.rsm.service
{
    /// <summary>
    /// The discovery answer: on UDP, on the service's port and all interfaces, every datagram is
    /// answered to its sender with the API version, the server version, the port and the uid.
    /// </summary>
    internal class Broadcaster
    {
        private readonly UdpClient udpClient;
        private readonly byte[] answer;

        internal Broadcaster(string uid, int apiVersion, int serverVersion, int port)
        {
            MemoryStream data = new MemoryStream();
            Tools.WriteInt(data, apiVersion);
            Tools.WriteInt(data, serverVersion);
            Tools.WriteInt(data, port);
            byte[] uidBytes = Encoding.ASCII.GetBytes(uid);
            Tools.WriteInt(data, uidBytes.Length);
            data.Write(uidBytes, 0, uidBytes.Length);
            answer = data.ToArray();

            udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, port));
            Thread thread = new Thread(new ThreadStart(Answer));
            thread.IsBackground = true;
            thread.Start();
        }

        private void Answer()
        {
            while (true)
            {
                try
                {
                    IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    udpClient.Receive(ref sender);
                    udpClient.Send(answer, answer.Length, sender);
                }
                catch (Exception e)
                {
                    Logger.Log(e.Message + "\n" + e.StackTrace);
                }
            }
        }
    }
}
