/*
 * Runs a TCP server that accepts clients on one port, keeps each one in a table keyed by its
 * socket handle, and sends and relays length-prefixed messages. StartListen binds the socket and
 * starts an asynchronous accept chain. In that chain, OnClientConnection first re-arms the next
 * accept, then wraps the new socket in a ConnectedClient, registers it, raises ClientConnect, and
 * only after that starts the client listening. Each client's message and disconnect events are
 * forwarded through MessageReceived and ClientDisconnect. Accept callbacks, client events and
 * public calls can run on different threads, so every read or change of the client table happens
 * under a lock on the table itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using NetBase;

namespace NetBase
{
    public class ServerTerminal
    {
        #region Public Events

        public event TCPTerminal_MessageRecivedDel MessageReceived;
        public event TCPTerminal_ConnectDel ClientConnect;
        public event TCPTerminal_DisconnectDel ClientDisconnect;

        #endregion //Public Events

        #region Private Members

        private Socket m_socket;
        /// <summary>
        /// Set by CloseAll before the listening socket is closed and nulled, so an accept callback
        /// that still fires afterwards returns without touching m_socket.
        /// </summary>
        private bool m_Closed;
        /// <summary>
        /// Maps a socket handle, widened to a 64-bit number, to its client. If a key is already
        /// present when a client is accepted, the new socket is closed and the existing entry is
        /// kept.
        /// </summary>
        private Dictionary<long, ConnectedClient> connectedClients = new Dictionary<long, ConnectedClient>();

        #endregion //Private Members

        #region Public Methods

        /// <summary>
        /// Binds to every IPv4 address on the given port. If the bind throws, the error is logged,
        /// m_socket is left null and no accept is started, so the caller sees no exception and no
        /// connections ever arrive.
        /// </summary>
        public void StartListen(int port)
        {
            IPEndPoint ipLocal = new IPEndPoint(IPAddress.Any, port);

            m_socket = new Socket(AddressFamily.InterNetwork,
                SocketType.Stream, ProtocolType.Tcp);

            try
            {
                m_socket.Bind(ipLocal);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.ToString() + $": Can't connect to port {port}", true);
                m_socket.Close();
                m_socket = null;
                return;
            }

            // Up to 100 incoming connections can wait in the backlog before an accept takes them.
            m_socket.Listen(100);

            // Only one accept is pending at any time, and each completion in OnClientConnection
            // starts the next one.
            m_socket.BeginAccept(
                new AsyncCallback(OnClientConnection), null);
        }

        /// <summary>
        /// Does nothing when no socket is listening, so a second call only finds m_socket null.
        /// Clients are stopped and the table is emptied before the listening socket closes.
        /// </summary>
        public void CloseAll()
        {
            try
            {
                if (m_socket != null)
                {
                    m_Closed = true;
                    lock (connectedClients)
                    {
                        foreach(ConnectedClient client in connectedClients.Values)
                        {
                            client.Stop();
                        }
                        connectedClients.Clear();
                    }
                    m_socket.Close();

                    m_socket = null;
                }
            }
            catch (ObjectDisposedException ex)
            {
                Logger.LogError(ex.ToString() + ": Stop failed", true);
            }
        }

        public bool CloseClient(Socket client)
        {
            // The key is taken the same way as on accept, so the socket passed in must be the one
            // the client was accepted with.
            long key = client.Handle.ToInt64();
            ConnectedClient cachedClient;
            lock (connectedClients)
            {
                if (!connectedClients.TryGetValue(key, out cachedClient))
                {
                    return false;
                }

                // The client is stopped and removed while the lock is held, so no send or
                // broadcast can pick it up in between.
                cachedClient.Stop();
                connectedClients.Remove(key);
            }
            return true;
        }

        /// <summary>
        /// Builds the framed message once and sends the same array to every client. For example, a
        /// 3-byte payload becomes 7 bytes: the first four hold the value 3 in the byte order
        /// BitConverter uses, followed by the payload. The lock is held across all the sends, so
        /// the table cannot change during the loop.
        /// </summary>
        public void SendMessageToAll(byte[] data)
        {
            byte[] toSend = new byte[data.Length + 4];
            byte[] sizeBytes = BitConverter.GetBytes(data.Length);
            Array.Copy(sizeBytes, 0, toSend, 0, 4);
            Array.Copy(data, 0, toSend, 4, data.Length);

            lock (connectedClients)
            {
                foreach (ConnectedClient client in connectedClients.Values)
                {
                    client.Send(toSend);
                }
            }
        }

        /// <summary>
        /// Returns false and sends nothing when the socket is not a known client. The lock covers
        /// only the lookup; framing and sending happen outside it.
        /// </summary>
        public bool SendMessageToClient(byte[] data, Socket client)
        {
            ConnectedClient cachedClient;
            lock (connectedClients)
            {
                if (!connectedClients.TryGetValue(client.Handle.ToInt64(), out cachedClient))
                {
                    return false;
                }
            }

            byte[] toSend = new byte[data.Length + 4];
            byte[] sizeBytes = BitConverter.GetBytes(data.Length);
            Array.Copy(sizeBytes, 0, toSend, 0, 4);
            Array.Copy(data, 0, toSend, 4, data.Length);

            cachedClient.Send(toSend);
            return true;
        }

        #endregion //Public Methods

        #region Private Methods

        private void OnClientConnection(IAsyncResult asyn)
        {
            // Stops the accept chain once CloseAll has run, because no new BeginAccept is issued
            // from here.
            if (m_Closed)
            {
                return;
            }

            try
            {
                Socket clientSocket = m_socket.EndAccept(asyn);
                // Accepting goes on before this client is dealt with, so nothing that happens to it
                // stops the server taking the next one.
                m_socket.BeginAccept(
                    new AsyncCallback(OnClientConnection), null);

                ConnectedClient client = new ConnectedClient(clientSocket);
                client.MessageRecived += OnMessageRecived;
                client.Disconnected += OnClientDisconnection;

                long handleKey = clientSocket.Handle.ToInt64();
                lock (connectedClients)
                {
                    // On a handle clash the new socket is closed before its events are used or it
                    // starts listening, so no connect event is raised for it.
                    if (connectedClients.ContainsKey(handleKey))
                    {
                        Logger.LogError($"Client with handle key '{handleKey}' already exist!", true);
                        clientSocket.Close();
                        return;
                    }
                    connectedClients.Add(handleKey, client);
                }
                RaiseClientConnected(clientSocket);

                // Listening starts once the client is known and its connection reported, so a reply
                // to its first message finds it and the message is handled after the connection.
                client.StartListen();
            }
            catch (ObjectDisposedException ex)
            {
                // An accept that completes while the listening socket is being closed can end
                // here, and the chain then stops.
                Logger.LogError(ex.ToString() + ": OnClientConnection: Socket has been closed", true);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.ToString() + ": OnClientConnection: Socket failed", true);
            }

        }

        /// <summary>
        /// Handles a client's Disconnected event. The client is removed if present; an unknown key
        /// is only logged. ClientDisconnect is raised in both cases, and outside the lock.
        /// </summary>
        private void OnClientDisconnection(Socket socket)
        {
            long key = socket.Handle.ToInt64();
            lock (connectedClients)
            {
                if (connectedClients.ContainsKey(key))
                {
                    connectedClients.Remove(key);
                }
                else
                {
                    Logger.LogError($"Unknown client '{key}' has been disconncted!", true);
                }
            }

            RaiseClientDisconnected(socket);
        }

        #region WithinTerinal

        /// <summary>
        /// Passes each client message on unchanged; when no one subscribes, the message is dropped.
        /// </summary>
        private void OnMessageRecived(Socket socket, byte[] message)
        {
            if (MessageReceived != null)
            {
                MessageReceived(socket, message);
            }
        }
               
        #region Forwading Events

        private void RaiseClientConnected(Socket socket)
        {
            if (ClientConnect != null)
            {
                ClientConnect(socket);
            }
        }

        private void RaiseClientDisconnected(Socket socket)
        {
            if (ClientDisconnect != null)
            {
                ClientDisconnect(socket);
            }
        }

        #endregion //Forwading Events

        #endregion//WithinTerinal

        #endregion //Private Methods
    }
}
