/*
 * Reads a TCP socket asynchronously and cuts the byte stream into messages, each made of a
 * four-byte length followed by that many bytes. It raises MessageReceived for every whole message
 * and Disconnected when the connection ends. StartReceiving posts a receive into a fixed buffer.
 * OnDataReceived appends what arrived to a byte queue, lets ProcessByteQ take out as many whole
 * messages as the queue holds, and then posts the next receive. The pending size is kept between
 * receives, so a message split across several reads is completed later. Clearing soc ends the
 * receive chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace NetBase
{
    // This is a wrapper class that listens for messages from a socket, and fires events to notify other classes of the messages
    public class SocketListener
    {
        #region Public Constructors

        /// <summary>
        /// Only stores the socket and allocates buffers; nothing is read until StartReceiving is
        /// called.
        /// </summary>
        public SocketListener(Socket socket)
        {
            soc = socket;
            dataBuffer = new byte[BUFFER_LENGTH];
            byteQ = new Queue<byte>();
            callback = new AsyncCallback(OnDataReceived);
            sizeBytes = new byte[4];
        }

        #endregion //Public Constructors

        #region Public Events

        public event TCPTerminal_MessageRecivedDel MessageReceived;
        public event TCPTerminal_DisconnectDel Disconnected;

        #endregion //Public Events

        #region Public Methods

        public void StartReceiving()
        {
            WaitForData();
        }

        /// <summary>
        /// A receive still pending on the closed socket completes with soc already null, so
        /// OnDataReceived returns at once and Disconnected is not raised for this stop.
        /// </summary>
        public void StopListening()
        {
            if (soc != null)
            {
                soc.Close();
                soc = null;
            }
        }

        #endregion //Public Methods


        #region Private Constants
        private const int BUFFER_LENGTH = 1024; // Equal to the same amount used by network stream to share data

        #endregion //Private Constants

        #region Private Attributes

        /// <summary>
        /// Null once the connection has been dropped or stopped; the receive chain checks it before
        /// each step.
        /// </summary>
        private Socket soc;
        private AsyncCallback callback;

        // Buffer for incoming bytes
        private byte[] dataBuffer;

        // A queue of incoming bytes to contrust messages from
        private Queue<byte> byteQ;

        // Byte storage
        private byte[] sizeBytes;

        // Message size variable used while constructing messages
        private int size = 0;

        // The byte array to send to the server
        private byte[] message;

        #endregion //Private Attributes

        #region Private Methods

        // Waits for bytes to arrive, calls OnDataReceived when they do arrive
        private void WaitForData()
        {
            // If either exception is caught, no receive is left pending, so the chain of receives
            // ends here without raising Disconnected.
            try
            {
                soc.BeginReceive(dataBuffer, 0, dataBuffer.Length, SocketFlags.None, callback, null);
            }
            catch (SocketException soex)
            {
                Logger.LogError("WaitForData: Socket failed" + soex.ToString(), true);
            }
            catch (NullReferenceException) // Occurs when socket is closed
            {
                Logger.LogVerbose("Socket null reference exception thrown. Probably because socket was closed.", true);
            }
        }


        private void OnDataReceived(IAsyncResult asyn)
        {
            // A stopped or no longer connected socket ends the chain quietly, without raising
            // Disconnected.
            if (soc == null || soc != null && !soc.Connected)
                return;

            try
            {
                // Get the number of bytes sent
                int iRx = 0;
                try
                {
                    // Each receive takes at most BUFFER_LENGTH bytes, so a larger message arrives
                    // over several calls and is joined in the queue.
                    iRx = soc.EndReceive(asyn);
                }
                catch (SocketException)
                {
                    Logger.LogVerbose("Apparently socket has been closed and cannot answer.", true);
                    OnConnectionDroped(soc);
                    return;
                }


                // If -0 bytes are sent then the socket has been closed remotely
                if (iRx == 0)
                {
                    OnConnectionDroped(soc);
                    return;
                }

                // Store the bytes in the byte queue
                for (int i = 0; i < iRx; i++)
                    byteQ.Enqueue(dataBuffer[i]);

                // Process the byte queue
                ProcessByteQ();

                // Continue
                if (soc != null)
                    WaitForData();
            }
            catch (Exception ex)
            {
                // Exceptions thrown by MessageReceived handlers during ProcessByteQ also reach
                // this point and drop the connection.
                Logger.LogError("OnClientConnection: Socket failed" + ex.ToString(), true);
                // The rest of the stream cannot be read in step any more, so the connection is
                // dropped as it is for an invalid message size.
                Socket socket = soc;
                if (socket != null)
                {
                    OnConnectionDroped(socket);
                    socket.Close();
                }
            }
        }

        /// <summary>
        /// Loops until the queue cannot finish the current step. For example, suppose the queue
        /// holds a length of 3, then 3 payload bytes, then 2 more bytes. The first pass raises a
        /// 3-byte message; the second finds fewer than 4 bytes and returns, leaving the 2 bytes for
        /// the next receive. A length of 0 raises an empty message.
        /// </summary>
        private void ProcessByteQ()
        {
            while (true)
            {
                // Read the first 4 bytes, which hold the message size
                if (size == 0)
                {
                    // If there are not the first 4 bytes, do nothing
                    if (byteQ.Count < 4)
                        return;

                    sizeBytes[0] = byteQ.Dequeue();
                    sizeBytes[1] = byteQ.Dequeue();
                    sizeBytes[2] = byteQ.Dequeue();
                    sizeBytes[3] = byteQ.Dequeue();
                    // size stays set while the body is incomplete, so the header is read only once
                    // per message, however many receives the body spans.
                    size = BitConverter.ToInt32(sizeBytes, 0);

                    // A negative message size can never be satisfied, so the stream cannot be read any further
                    if (size < 0)
                    {
                        Logger.LogError($"ProcessByteQ: Invalid message size '{size}' received. Closing connection.", true);
                        Socket socket = soc;
                        // The queue and size are reset so no part of the rejected stream carries
                        // over into any later state.
                        byteQ.Clear();
                        size = 0;
                        OnConnectionDroped(socket);
                        if (socket != null)
                            socket.Close();
                        return;
                    }
                }

                // Check to see if all the bytes in the message have arrived
                if (byteQ.Count < size)
                    return;

                // Create the message data
                message = new byte[size];
                for (int i = 0; i < size; i++)
                    message[i] = byteQ.Dequeue();

                // Send the message data to be processed
                RaiseMessageRecived(message);

                // Reset so the next message can be created
                size = 0;
            }
        }

        private void RaiseMessageRecived(byte[] bytes)
        {
            if (MessageReceived != null)
            {
                // Sends soc as the sender, so handlers can tell which connection the message came
                // from.
                MessageReceived(soc, bytes);
            }
        }

        private void OnDisconnection(Socket socket)
        {
            if (Disconnected != null)
            {
                Disconnected(socket);
            }
        }

        /// <summary>
        /// Clears soc before raising Disconnected, which stops the receive chain and leaves
        /// StopListening nothing to close.
        /// </summary>
        private void OnConnectionDroped(Socket socket)
        {
            soc = null;
            OnDisconnection(socket);
        }

        #endregion //Private Methods
    }
}
