extern alias svc;

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using svc::com.garlavia.rsm.service;
using Xunit;

namespace Tests
{
    public class ServiceTests : IDisposable
    {
        private const string PASSWORD = "secret";
        private readonly RegistrySettings settings = new RegistrySettings();
        private readonly int port = RegistrySettings.FreePort();
        private Server server;

        public ServiceTests()
        {
            settings.Set("port", port);
            Program.Main(new[] { "-password", PASSWORD });
        }

        public void Dispose()
        {
            if (server != null) server.Stop();
            settings.Dispose();
        }

        private ServiceClient Connect(SslProtocols protocols = SslProtocols.Tls)
        {
            if (server == null) server = new Server(Client.ExecState.SERVICE);
            return new ServiceClient(port, certificate =>
                new X509Certificate2(certificate).Thumbprint == PFXTools.LoadCertificate(PFXTools.GetCertificatePath()).Thumbprint, protocols);
        }

        [Fact]
        public void SessionAuthenticatesAndRelaysTheSensorFrames()
        {
            using (ServiceClient client = Connect())
            {
                Assert.Equal(301, client.ApiVersion);
                Assert.Equal(Tools.GetUid(), client.Uid);
                Assert.Equal(2, client.Authenticate(PASSWORD));

                client.Send(4, 3);
                FrameReader frames = new FrameReader();
                frames.Read(client.ReadFrame());
                Assert.Contains(frames.Events, e => e.Header == 5 && e.Identifier == "/computer");
                Assert.Equal(Environment.OSVersion.ToString(), frames.Value("/computer/osversion"));
            }
        }

        [Fact]
        public void RestartedSensorLeavesNoPipeOpen()
        {
            using (ServiceClient client = Connect())
            {
                Assert.Equal(2, client.Authenticate(PASSWORD));
                client.Send(4, 3);
                client.ReadFrame();
                int open = Directory.GetFiles("/proc/self/fd").Length;
                for (int i = 0; i < 3; i++)
                {
                    // An unknown command ends the sensor: the service starts a new one for the frame.
                    client.Send(4, 99);
                    client.ReadFrame();
                }
                Assert.InRange(Directory.GetFiles("/proc/self/fd").Length, 0, open + 3);
            }
        }

        [Fact]
        public void ClientThatRefusesTls10StillConnects()
        {
            using (ServiceClient client = Connect(SslProtocols.Tls12))
            {
                Assert.Equal(2, client.Authenticate(PASSWORD));
            }
        }

        [Fact]
        public void WrongPasswordGetsBadPassword()
        {
            using (ServiceClient client = Connect())
            {
                Assert.Equal(1, client.Authenticate("wrong"));
            }
        }

        [Fact]
        public void ClientPastMaxConnectionsGetsTooMuchConnection()
        {
            settings.Set("maxConnections", 1);
            using (ServiceClient first = Connect())
            using (ServiceClient second = Connect())
            {
                Assert.Equal(15, second.Authenticate(PASSWORD));
            }
        }

        [Fact]
        public void DiscoveryAnswersTheSender()
        {
            server = new Server(Client.ExecState.SERVICE);
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                udp.Client.ReceiveTimeout = 10000;
                udp.Send(new byte[] { 1 }, 1, new IPEndPoint(IPAddress.Loopback, port));
                IPEndPoint from = null;
                BinaryReader answer = new BinaryReader(new MemoryStream(udp.Receive(ref from)));
                Assert.Equal(new[] { 301, 301, port }, new[] { answer.ReadInt32(), answer.ReadInt32(), answer.ReadInt32() });
                Assert.Equal(Tools.GetUid(), Encoding.ASCII.GetString(answer.ReadBytes(answer.ReadInt32())));
            }
        }
    }
}
