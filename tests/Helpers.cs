using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Sets values under the service's registry key and puts the old ones back.
    /// </summary>
    sealed class RegistrySettings : IDisposable
    {
        private const string KEY = "SOFTWARE\\TRIGONE\\RSMS";
        private readonly Dictionary<string, object> old = new Dictionary<string, object>();

        internal void Set(string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KEY))
            {
                if (!old.ContainsKey(name)) old[name] = key.GetValue(name);
                key.SetValue(name, value);
            }
        }

        public void Dispose()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KEY))
            {
                foreach (KeyValuePair<string, object> value in old)
                {
                    if (value.Value == null) key.DeleteValue(value.Key, false);
                    else key.SetValue(value.Key, value.Value);
                }
            }
        }

        internal static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// A monitoring client written from the wire format.
    /// </summary>
    sealed class ServiceClient : IDisposable
    {
        private readonly TcpClient tcp;
        internal readonly SslStream Stream;
        internal readonly int ApiVersion;
        internal readonly string Uid;
        private readonly string seed;

        internal ServiceClient(int port, Func<X509Certificate, bool> checkCertificate, SslProtocols protocols)
        {
            // The server starts listening on its own thread.
            for (int tries = 0; tcp == null; tries++)
            {
                try
                {
                    tcp = new TcpClient("127.0.0.1", port);
                }
                catch (SocketException) when (tries < 50)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
            tcp.ReceiveTimeout = 30000;
            Stream = new SslStream(tcp.GetStream(), false, (sender, certificate, chain, errors) => checkCertificate(certificate));
            Stream.AuthenticateAsClient("RemoteSystemMonitor", null, protocols, false);
            ApiVersion = ReadInt();
            Uid = ReadString();
            seed = ReadString();
        }

        /// <summary>
        /// Answers the challenge and returns the service's verdict.
        /// </summary>
        internal int Authenticate(string password)
        {
            string answer = Sha512(Sha512(Uid + password) + seed);
            byte[] bytes = Encoding.ASCII.GetBytes(answer);
            Send(bytes.Length);
            Stream.Write(bytes, 0, bytes.Length);
            return ReadInt();
        }

        internal void Send(params int[] values)
        {
            foreach (int value in values) Stream.Write(BitConverter.GetBytes(value), 0, 4);
            Stream.Flush();
        }

        internal byte[] ReadFrame()
        {
            return ReadBytes(ReadInt());
        }

        private int ReadInt()
        {
            return BitConverter.ToInt32(ReadBytes(4), 0);
        }

        private string ReadString()
        {
            return Encoding.ASCII.GetString(ReadBytes(ReadInt()));
        }

        private byte[] ReadBytes(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = Stream.Read(buffer, read, count - read);
                if (n <= 0) throw new EndOfStreamException();
                read += n;
            }
            return buffer;
        }

        private static string Sha512(string text)
        {
            using (SHA512 sha = SHA512.Create())
            {
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }

        public void Dispose()
        {
            tcp.Close();
        }
    }

    /// <summary>
    /// Reads the sensor's frames as a client does; the kind of an UPDATE value follows from the
    /// type its sensor was announced with.
    /// </summary>
    sealed class FrameReader
    {
        internal sealed class Item
        {
            internal int Header, Id, Type;
            internal string Identifier, Name, Parent;
        }

        internal readonly Dictionary<int, Item> Sensors = new Dictionary<int, Item>();
        internal List<Item> Events;
        internal Dictionary<int, string> Dictionary;
        internal Dictionary<int, object> Values;

        internal void Read(byte[] payload)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(payload));
            Events = new List<Item>();
            Dictionary = null;
            while (true)
            {
                int header = reader.ReadInt32();
                if (header == 4)
                {
                    Dictionary = new Dictionary<int, string>();
                    for (int count = reader.ReadInt32(); count > 0; count--) Dictionary.Add(reader.ReadInt32(), ReadString(reader));
                }
                else if (header == 5 || header == 7)
                {
                    Item item = new Item { Header = header, Id = reader.ReadInt32(), Type = reader.ReadInt32(), Identifier = ReadString(reader), Name = ReadString(reader), Parent = ReadString(reader) };
                    Events.Add(item);
                    if (header == 7) Sensors[item.Id] = item;
                }
                else if (header == 6 || header == 8)
                {
                    Events.Add(new Item { Header = header, Id = reader.ReadInt32() });
                }
                else
                {
                    Assert.Equal(3, header);
                    break;
                }
            }
            Values = new Dictionary<int, object>();
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                int id = reader.ReadInt32();
                switch (Sensors[id].Type)
                {
                    case 100: case 101: case 108: case 300: Values[id] = ReadString(reader); break;
                    case 3: case 104: case 202: case 302: Values[id] = reader.ReadSingle(); break;
                    case 10: case 201: case 203: case 301: Values[id] = reader.ReadInt64(); break;
                    default: Values[id] = reader.ReadInt32(); break;
                }
            }
            Assert.Equal(payload.Length, reader.BaseStream.Position);
        }

        /// <summary>
        /// The last value sent for the sensor of this identifier, or null.
        /// </summary>
        internal object Value(string identifier)
        {
            Item sensor = Sensors.Values.LastOrDefault(s => s.Identifier == identifier);
            object value = null;
            return sensor != null && Values.TryGetValue(sensor.Id, out value) ? value : null;
        }

        private static string ReadString(BinaryReader reader)
        {
            return Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
        }
    }
}
