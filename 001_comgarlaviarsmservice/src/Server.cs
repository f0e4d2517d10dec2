/*
 * Accepts TCP connections for the service and wraps each one in a Client tracked in a shared list.
 * The constructor reads the uid and the registry settings, may start a Broadcaster, then launches
 * a thread that polls the listener. Clients report back through ClientListener.ClientFinished,
 * which drops them from the list. Stop clears the run flag and waits for the loop to end and for
 * nbThreads to read zero.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Collections.Generic;
using Microsoft.Win32;

namespace com.garlavia.rsm.service
{
    internal class Server : ClientListener
    {
        internal const int API_VERSION = 301;
        private const int SERVER_VERSION = 301;

        private TcpListener tcpListener;
        private Thread listenThread;
        private Broadcaster broadcaster;
        private static Random random = new Random();
        private List<Client> clients = new List<Client>();
        private bool run = true;
        public int nbThreads = 0;
        private bool finished = false;
        private TcpClient waitingClient = null;
        private string uid = "";

        /// <summary>
        /// Zero means no limit; the default and the registry fallback are 10.
        /// </summary>
        private int maxConnections = 10;

        private Client.ExecState execState;

        public Server(Client.ExecState state)
        {
            execState = state;


            uid = Tools.GetUid();

            if (GetBroadcast())
            {
                broadcaster = new Broadcaster(uid, API_VERSION, SERVER_VERSION, GetPort());
            }


            maxConnections = GetMaxConnections();

            tcpListener = new TcpListener(IPAddress.Any, GetPort());
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.Start();
        }

        public void Stop()
        {
            // The listen loop checks this flag on each pass, at least every 500 ms while no
            // connection is pending.
            run = false;
            if (waitingClient != null)
            {
                // Once any client has been accepted, the listener socket and the last accepted
                // connection are closed before waiting.
                this.tcpListener.Server.Close();
                waitingClient.Close();
            }
            while (!finished || nbThreads != 0) Thread.Sleep(100);
            tcpListener.Stop();
        }

        #region ClientListener methods

        /// <summary>
        /// Called by a Client when it ends; an unknown client is only logged.
        /// </summary>
        void ClientListener.ClientFinished(Client client)
        {
            if (clients.Contains(client))
            {
                clients.Remove(client);
            }
            else
            {
                Logger.Log("Client not in the list of active Client. Can't Remove.");
            }
        }

        #endregion

        private void ListenForClients()
        {
            tcpListener.Start();

            try
            {
                while (run)
                {
                    // Pending is polled so the loop can notice run turning false instead of
                    // blocking in AcceptTcpClient.
                    if (!tcpListener.Pending())
                    {
                        Thread.Sleep(500);
                        continue;
                    }
                    waitingClient = tcpListener.AcceptTcpClient();

                    // Example: with maxConnections 10 and 10 active clients, the next connection
                    // waits 5 s and is then created with the final flag true.
                    if (maxConnections == 0 || clients.Count < maxConnections)
                    {
                        Client client = new Client(uid, this, waitingClient, execState, false);
                        clients.Add(client);
                    }
                    else
                    {
                        Logger.Log("Already " + clients.Count + " simultaneaous connections on " + maxConnections + " authorized.");
                        Thread.Sleep(5000);
                        Client client = new Client(uid, this, waitingClient, execState, true);
                        clients.Add(client);
                    }
                }
            }
            catch
            {
                // ignored
            }
            // Set on both normal exit and exception, so Stop's wait loop can finish.
            finished = true;
        }

        /// <summary>
        /// CreateSubKey opens the key, creating it when missing. Broadcasting stays on unless the
        /// value is exactly the string "False".
        /// </summary>
        private static bool GetBroadcast()
        {
            bool broadcast = true;
            try
            {
                RegistryKey rk = Registry.LocalMachine.CreateSubKey("SOFTWARE\\TRIGONE\\RSMS");
                //try load the data
                if ((string)rk.GetValue("broadcast") == "False")
                    broadcast = false;
                rk.Close();
            }
            catch (Exception)
            {
            }

            return broadcast;
        }

        /// <summary>
        /// A missing or non-integer value makes the cast throw, so the default port 19150 is used.
        /// </summary>
        private static int GetPort()
        {
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey("SOFTWARE\\TRIGONE\\RSMS"))
                {
                    //try load the data
                    int port = (int)rk.GetValue("port");
                    return port;
                }
            }
            catch (Exception)
            {
            }
            return 19150;
        }

        /// <summary>
        /// The same fallback applies here: a missing or non-integer value gives 10.
        /// </summary>
        private static int GetMaxConnections()
        {
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey("SOFTWARE\\TRIGONE\\RSMS"))
                {
                    //try load the data
                    int port = (int)rk.GetValue("maxConnections");
                    return port;
                }
            }
            catch (Exception)
            {
            }
            return 10;
        }

    }
}
