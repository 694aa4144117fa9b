/*
 * Wraps one accepted socket: a SocketListener built over it does the reading, and this class
 * re-raises that listener's message and disconnect events as its own. Send writes the given bytes
 * to the socket as they are, with no framing added here. Handlers should be attached before
 * StartListen, since a message is passed only to handlers present when it arrives.
 */
using System;
using System.Net.Sockets;

namespace NetBase
{
    public delegate void TCPTerminal_MessageRecivedDel(Socket socket, byte[] message);
    public delegate void TCPTerminal_ConnectDel(Socket socket);
    public delegate void TCPTerminal_DisconnectDel(Socket socket);

    // One accepted connection: its SocketListener reads the framed messages, and sends go straight to the socket
    public class ConnectedClient
    {
        public event TCPTerminal_MessageRecivedDel MessageRecived;
        public event TCPTerminal_DisconnectDel Disconnected;

        private Socket socket;
        private SocketListener listener;

        public ConnectedClient(Socket socket)
        {
            this.socket = socket;
            listener = new SocketListener(socket);
            // These lambdas read this class's events each time the listener fires, so handlers
            // added or removed after construction still take effect.
            listener.MessageReceived += (s, message) => MessageRecived?.Invoke(s, message);
            listener.Disconnected += s => Disconnected?.Invoke(s);
        }

        public void StartListen()
        {
            listener.StartReceiving();
        }

        public void Stop()
        {
            listener.StopListening();
        }

        public void Send(byte[] data)
        {
            try
            {
                socket.Send(data);
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                // The other side has gone; its disconnection is reported by the listener.
                Logger.LogVerbosePrivate("Send failed: " + ex.Message);
            }
        }
    }
}
