/*
 * Runs the master server's two listening sockets, one for players and one for construct processes,
 * and routes their messages. Socket callbacks only enqueue work. DoUpdates later runs that work on
 * the calling thread, where bytes are deserialized and switched by message type to the ServerOn
 * handlers. Player state lives in connectedPlayers and connectedPlayersByName, construct state in
 * connectedConstructs and connectedConstructsByName, and every add or removal keeps each pair in
 * step. A player moves through login, then a hash-seeded resource check with optional chunked
 * downloads, then admission through ConstructServerManager, which ends with login details relayed
 * from the construct. Initialise must run before either Start method.
 */
using NetBase;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace MasterServer
{
    /// <summary>
    /// Holds only static members, so the process has a single player server, a single construct
    /// server and one set of connection tables shared by every handler below.
    /// </summary>
    public class Network
    {
        /// <summary>
        /// The maximum number of bytes a resource pack can be. Includes all
        /// files required by the construct, all web file URLs for the construct,
        /// and the construct resource file.
        /// </summary>
        public const int MaxResourcePackChunkBytes = 1024 * 100; // 100 Kb

        /// <summary>
        /// The maximum number of times a player is allowed to run through a
        /// resource check with the server. Any connection stage counts. This
        /// is to help protect against a malicious attack from a player.
        /// </summary>
        private const int MaxResourceChecks = 3;

        /// <summary>
        /// Lets us know which type of server this object is going to be.
        /// </summary>
        public static Role MyRole { get; private set; } = Role.Unknown;
        /// <summary>
        /// The name of this server instance. Was loaded from the server config
        /// file when this server first started.
        /// </summary>
        public static string ServerName { get; private set; } = null;
        /// <summary>
        /// The current number of active construct processes.
        /// </summary>
        public static ushort ActiveConstructsCount
        {
            // Read from ConstructServerManager on each access, so basic info replies always show
            // the manager's current count.
            get { return ConstructServerManager.ActiveConstructsCount; }
        }
        /// <summary>
        /// The total number of players currently online on all constructs.
        /// </summary>
        public static ushort CurrentPlayersCount
        {
            // Compared against MaxPlayers in ServerOnPlayerLoginRequest, which declines once this
            // count reaches the cap: with a cap of 50 and 50 online, the next login is refused.
            get { return ConstructServerManager.OnlinePlayersCount; }
        }
        /// <summary>
        /// The maximum number of overall players that this server will allow online.
        /// </summary>
        public static ushort MaxPlayers { get; private set; } = 0;

        /// <summary>
        /// Our server object for player connections.
        /// </summary>
        private static ServerTerminal playerServer;
        /// <summary>
        /// Our server object for construct connections.
        /// </summary>
        private static ServerTerminal constructServer;

        /// <summary>
        /// Used for generating hash seeds for new connections.
        /// </summary>
        private static Random rnd;

        /// <summary>
        /// A list of clients that are connected and their connection stages.
        /// </summary>
        private static Dictionary<Socket, PlayerData> connectedPlayers;
        /// <summary>
        /// This is used to make lookups faster for players who are logging in and
        /// to prevent duplicate usernames from logging in at the same time.
        /// </summary>
        private static Dictionary<string, Socket> connectedPlayersByName;
        /// <summary>
        /// A list of constructs that are connected and their information.
        /// </summary>
        private static Dictionary<Socket, ConstructData> connectedConstructs;
        /// <summary>
        /// This is used to make lookups faster for constructs that are logging in and
        /// to prevent duplicate construct names from logging in at the same time.
        /// </summary>
        private static Dictionary<string, Socket> connectedConstructsByName;

        /// <summary>
        /// Event queue for received messages that will require the main thread
        /// to service.
        /// </summary>
        private static ThreadingQueue<Action> events;
        /// <summary>
        /// Reusable action object during events queue menagement.
        /// </summary>
        private static Action action;

        /// <summary>
        /// Connection stage queued up for a player. Controls which protocol the
        /// server should be watching for a new message on the player's socket.
        /// </summary>
        private enum ConnectionStage
        {
            /// <summary>
            /// An accepted login stores ServerResourcesCheck, and a resource reply reporting
            /// nothing missing advances to WebResourcesAcquired. ConfirmPlayerExistsAsExpected
            /// disconnects any player whose message arrives while a different stage is stored.
            /// </summary>
            Login = 0,
            ServerResourcesCheck = 1,
            WebResourcesAcquired = 2
        }

        /// <summary>
        /// Both Start methods set MyRole to Server.
        /// </summary>
        public enum Role
        {
            Unknown = 0,
            Server = 1,
            Construct = 2,
            Player = 3
        }

        /// <summary>
        /// Per-connection login state for a player. It is created only when
        /// ServerOnPlayerLoginRequest accepts a login, and removed by RemovePlayer.
        /// </summary>
        private class PlayerData
        {
            /// <summary>
            /// Also the key in connectedPlayersByName, so it must not change while the entry
            /// exists, or RemovePlayer would leave the old name entry behind.
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// Exact-case construct name from GetConstructExactName, used when building resource
            /// packs and when starting admission.
            /// </summary>
            public string TargetConstruct { get; set; }
            public ConnectionStage ExpectedStage { get; set; }
            /// <summary>
            /// Sent in the resource challenge, then replaced by the seed in each download-required
            /// message, so the next check is made against the newest seed.
            /// </summary>
            public uint HashSeed { get; set; }
            /// <summary>
            /// Counts the download-required replies sent so far; it is compared with
            /// MaxResourceChecks before each increment.
            /// </summary>
            public int ResourceChecksReceived { get; set; }
            /// <summary>
            /// Kept so that a download starting at byte 0 can build the zipped pack matching what
            /// the player was told to fetch.
            /// </summary>
            public ServerResourcesDownloadRequiredMsg DownloadRequiredMsg { get; set; }
            /// <summary>
            /// Built when a download request starts at byte 0, and reused for every later chunk
            /// request until another start at 0 rebuilds it.
            /// </summary>
            public byte[] ZippedResourceBytes { get; set; }
        }

        /// <summary>
        /// Identity of a logged-in construct connection, stored per socket in connectedConstructs.
        /// </summary>
        public class ConstructData
        {
            /// <summary>
            /// The name of the construct. Case matters.
            /// </summary>
            public string Name;
            /// <summary>
            /// The lower-case version of the name. Used for fast-lookup keys in dictionaries.
            /// </summary>
            public string NameLower;

            /// <summary>
            /// The constructor.
            /// </summary>
            /// <param name="name"></param>
            public ConstructData(string name)
            {
                Name = name;
                // NameLower is the key in connectedConstructsByName and the name passed to
                // ConstructServerManager wherever a ConstructData is the source, so lookups ignore
                // the case the construct used at login.
                NameLower = name.ToLower();
            }
        }

        /// <summary>
        /// Creates the shared random instance and the event queue.
        /// </summary>
        public static void Initialise()
        {
            // Must run before either Start method, because the socket handlers enqueue into events
            // and accepted logins draw their hash seeds from rnd.
            rnd = new Random();

            events = new ThreadingQueue<Action>();
        }

        /// <summary>
        /// Starts up the player-side network server.
        /// </summary>
        public static void StartPlayerServer()
        {
            // Builds fresh player tables, so a second call drops every player entry held so far.
            MyRole = Role.Server;
            connectedPlayers = new Dictionary<Socket, PlayerData>();
            connectedPlayersByName = new Dictionary<string, Socket>();
            // In this class the player cap is set only here, from the config value at start.
            MaxPlayers = (ushort)Config.ConfigFile.MaxPlayers;
            ServerName = Config.ConfigFile.ServerName;

            //Create the server object.
            playerServer = new ServerTerminal();

            //Connect the events for what to do when a client connects,
            //when a client disconnects, or when we receives a message
            //from that client.
            playerServer.ClientConnect += OnPlayerServer_ClientConnect;
            // The handlers are attached before StartListen is called, so they are in place for the
            // first client.
            playerServer.ClientDisconnect += OnPlayerServer_ClientDisconnect;
            playerServer.MessageReceived += OnPlayerServer_MessageReceived;

            //Listen for clients on the specified port number.
            playerServer.StartListen(Config.ConfigFile.MasterServerPlayerPort);

            Logger.Log($"Master Server listening for players on port {Config.ConfigFile.MasterServerPlayerPort}...", true);
        }

        /// <summary>
        /// Starts up the construct-side network server.
        /// </summary>
        public static void StartConstructServer()
        {
            // Construct connections have their own tables, and only the construct-side handlers
            // read them.
            MyRole = Role.Server;
            connectedConstructs = new Dictionary<Socket, ConstructData>();
            connectedConstructsByName = new Dictionary<string, Socket>();

            //Create the server object.
            constructServer = new ServerTerminal();

            //Connect the events for what to do when a client connects,
            //when a client disconnects, or when we receives a message
            //from that client.
            constructServer.ClientConnect += OnConstructServer_ClientConnect;
            constructServer.ClientDisconnect += OnConstructServer_ClientDisconnect;
            constructServer.MessageReceived += OnConstructServer_MessageReceived;

            //Listen for constructs on the specified port number.
            constructServer.StartListen(Config.ConfigFile.MasterServerConstructPort);

            Logger.Log($"Master Server listening for constructs on port {Config.ConfigFile.MasterServerConstructPort}...", true);
        }

        /// <summary>
        /// Shut down everything `Network` related at the end of the server program,
        /// as well as any constructs and playesr.
        /// </summary>
        public static void Shutdown()
        {
            CloseAll();

            playerServer.CloseAll();
            constructServer.CloseAll();
        }

        /// <summary>
        /// Runs queued actions that servier network events in a thread-safe
        /// manner. Should be called once per frame on the Master Server main thread.
        /// </summary>
        public static void DoUpdates()
        {
            // Drains the queue in order, running each action on the calling thread. Dequeuing
            // continues until the queue reports empty, so actions enqueued while the loop runs are
            // handled in the same call. An exception thrown by an action leaves DoUpdates and
            // keeps the remaining actions queued for the next call.
            while(events.TryDequeue(out action)) { action.Invoke(); }
        }

        /// <summary>
        /// Queues an action to run on the update thread after the events already queued.
        /// </summary>
        public static void QueueUpdate(Action update)
        {
            // Lets other code schedule work behind the pending network events, so that work sees
            // the tables after those events have been applied.
            events.Enqueue(update);
        }

        /// <summary>
        /// Closes all network connections immediately.
        /// </summary>
        public static void CloseAll()
        {
            // Each server is checked for null, so this works when only one of them was started.
            if(playerServer != null) { playerServer.CloseAll(); }
            if(constructServer != null) { constructServer.CloseAll(); }
        }

        public static uint GetHashSeed()
        {
            // Random.Next excludes its upper bound, so int.MaxValue never appears. In the default
            // unchecked context the cast maps negatives onto the upper half of the uint range, so
            // -1 becomes 4294967295 and every other uint value is possible.
            return (uint)rnd.Next(int.MinValue, int.MaxValue);
        }

        public static ulong GetConnectionToken()
        {
            byte[] buffer = new byte[8];
            // Fills eight bytes from the cryptographic generator and reads them as one 64-bit
            // value in the machine's byte order, so any ulong can be returned.
            using(var crypto = new RNGCryptoServiceProvider()) { crypto.GetBytes(buffer); }
            return BitConverter.ToUInt64(buffer, 0);
        }

        /// <summary>
        /// Sends a reason for connection decline to the player matching the username,
        /// and then closes their connection.
        /// </summary>
        /// <param name="playerName"></param>
        /// <param name="reason"></param>
        public static void DisconnectPlayerWithReason(string playerName, ConnectionDeclinedMsg.Reason reason)
        {
            Socket player;
            // Only a name held by a current player entry matches; an unknown name does nothing.
            if(connectedPlayersByName.TryGetValue(playerName, out player))
            {
                DisconnectPlayerWithReason(player, reason);
            }
        }
        /// <summary>
        /// Sends a reason for connection decline to the player,
        /// and then closes their connection.
        /// </summary>
        /// <param name="player"></param>
        /// <param name="reason"></param>
        public static void DisconnectPlayerWithReason(Socket player, ConnectionDeclinedMsg.Reason reason)
        {
            Logger.LogVerbose("Disconnecting player: " + Enum.GetName(typeof(ConnectionDeclinedMsg.Reason), reason), true);

            // Removing the entry first frees the user name for a new login and makes any later
            // message from this socket fail the stage check. The declined message is then sent
            // before CloseClient, so the reason goes out while the socket is still open.
            RemovePlayer(player);

            //Send a reason for decline to the player.
            SendMessageToPlayer(MessageType.ConnectionDeclined, new ConnectionDeclinedMsg(reason), player);

            //Close their connection.
            playerServer.CloseClient(player);
        }

        /// <summary>
        /// Sends a reason for connection decline to the construct, and then closes
        /// their connection.
        /// </summary>
        /// <param name="construct"></param>
        /// <param name="reason"></param>
        public static void DisconnectConstructWithReason(Socket construct, ConnectionDeclinedMsg.Reason reason)
        {
            // Removal comes first so the construct's name is free for another login, and the
            // declined message goes out before the socket is closed. For a socket that never
            // logged in, the removal does nothing.
            RemoveConstruct(construct);

            //Send a reason for decline to the construct.
            SendMessageToConstruct(MessageType.ConnectionDeclined, new ConnectionDeclinedMsg(reason), construct);

            //Close their connection.
            constructServer.CloseClient(construct);
        }

        /// <summary>
        /// Removes a player's connect stage information. This often happens after
        /// a player has successfully connected to a construct, or if they have
        /// disconnected from the server.
        /// </summary>
        /// <param name="player"></param>
        private static void RemovePlayer(Socket player)
        {
            // The name is read before the socket entry is deleted, because it is the only link to
            // the matching connectedPlayersByName key. An unknown socket is ignored.
            if(connectedPlayers.ContainsKey(player))
            {
                string playerName = connectedPlayers[player].Name;
                connectedPlayers.Remove(player);
                if(playerName != null && connectedPlayersByName.ContainsKey(playerName))
                {
                    connectedPlayersByName.Remove(playerName);
                }
            }
        }

        /// <summary>
        /// Removes a construct's connection information from the server.
        /// </summary>
        /// <param name="construct"></param>
        private static void RemoveConstruct(Socket construct)
        {
            if(connectedConstructs.ContainsKey(construct))
            {
                // Uses NameLower because connectedConstructsByName is keyed in lower case. An
                // unknown socket is ignored.
                string constructName = connectedConstructs[construct].NameLower;
                connectedConstructs.Remove(construct);
                if(constructName != null && connectedConstructsByName.ContainsKey(constructName))
                {
                    connectedConstructsByName.Remove(constructName);
                }
            }
        }

        /// <summary>
        /// Checks to see that a player exists in connectedPlayers and that his
        /// expected stage is correct. If the expected stage is wrong, or the player
        /// does not exist in the connectedPlayers dictionary, then the server closes
        /// the player's connection and returns false.
        /// </summary>
        /// <param name="player"></param>
        /// <param name="expectedStage"></param>
        /// <returns></returns>
        private static bool ConfirmPlayerExistsAsExpected(Socket player, ConnectionStage expectedStage)
        {
            // Debug.Assert acts only in debug builds. In every build the lookup below decides: it
            // disconnects with UnexpectedMessage when the socket has no entry or holds a different
            // stage, and the false result tells the caller to stop.
            Debug.Assert(connectedPlayers.ContainsKey(player));

            PlayerData data;
            if(connectedPlayers.TryGetValue(player, out data) == false
                || data.ExpectedStage != expectedStage)
            {
                Logger.LogVerbose("Player not as expected. Disconnecting.", true);
                DisconnectPlayerWithReason(player, ConnectionDeclinedMsg.Reason.UnexpectedMessage);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks to see that a construct exists in connectedConstructs. If it does not,
        /// the server closes the construct's connection and returns false.
        /// </summary>
        /// <param name="construct"></param>
        /// <returns></returns>
        private static bool ConfirmConstructExistsAsExpected(Socket construct)
        {
            // As with players, the assert acts only in debug builds; the check below disconnects a
            // socket that has not logged in.
            Debug.Assert(connectedConstructs.ContainsKey(construct));

            // Just make sure the construct has already been added to the dictionary.
            if(!connectedConstructs.ContainsKey(construct))
            {
                DisconnectConstructWithReason(construct, ConnectionDeclinedMsg.Reason.UnexpectedMessage);
                return false;
            }
            return true;
        }

        private static bool PlayerHasReachedResourceCheckLimit(Socket player)
        {
            // MaxResourceChecks is 3, and the caller increments only after this check. So counts
            // 0, 1 and 2 pass, and the fourth reply that still needs downloads disconnects the
            // player. A true result means the disconnect has already happened. The indexer relies
            // on the caller having confirmed the player entry.
            if(connectedPlayers[player].ResourceChecksReceived >= MaxResourceChecks)
            {
                DisconnectPlayerWithReason(player, ConnectionDeclinedMsg.Reason.PassedResourceCheckLimit);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends a network message to the specified player. The player will need
        /// to be watching for this message on an expected protocol.
        /// </summary>
        /// <param name="msgType"></param>
        /// <param name="msg"></param>
        /// <param name="player"></param>
        public static void SendMessageToPlayer(MessageType msgType, MessageBase msg, Socket player)
        {
            var type = (short)msgType;
            // A type code of zero or below is sent alone and msg is ignored; a positive type
            // carries the serialized message.
            byte[] bytes = type > 0 ? MessageComposer.Serialize(type, msg) : MessageComposer.Serialize(type);
            playerServer.SendMessageToClient(bytes, player);
        }

        /// <summary>
        /// Sends a network message to the specified construct. The construct will need
        /// to be watching for this message on an expected protocol.
        /// </summary>
        /// <param name="msgType"></param>
        /// <param name="msg"></param>
        /// <param name="construct"></param>
        public static void SendMessageToConstruct(MessageType msgType, MessageBase msg, Socket construct)
        {
            var type = (short)msgType;
            // Same framing as SendMessageToPlayer, but sent through the construct server.
            byte[] bytes = type > 0 ? MessageComposer.Serialize(type, msg) : MessageComposer.Serialize(type);
            constructServer.SendMessageToClient(bytes, construct);
        }

        private static void OnPlayerServer_ClientConnect(Socket socket)
        {
            // These six handlers only enqueue, so the connection tables are touched only when
            // DoUpdates runs the Main versions, never from the network callbacks.
            events.Enqueue(() => OnPlayerServerMain_ClientConnect(socket));
        }

        private static void OnPlayerServer_ClientDisconnect(Socket socket)
        {
            events.Enqueue(() => OnPlayerServerMain_ClientDisconnect(socket));
        }

        private static void OnPlayerServer_MessageReceived(Socket socket, byte[] msg)
        {
            events.Enqueue(() => OnPlayerServerMain_MessageReceived(socket, msg));
        }

        private static void OnConstructServer_ClientConnect(Socket socket)
        {
            events.Enqueue(() => OnConstructServerMain_ClientConnect(socket));
        }

        private static void OnConstructServer_ClientDisconnect(Socket socket)
        {
            events.Enqueue(() => OnConstructServerMain_ClientDisconnect(socket));
        }

        private static void OnConstructServer_MessageReceived(System.Net.Sockets.Socket socket, byte[] msg)
        {
            events.Enqueue(() => OnConstructServerMain_MessageReceived(socket, msg));
        }

        /// <summary>
        /// Nothing is stored on connect. A player gets an entry only when a login is accepted,
        /// which is why basic info and construct info requests work from sockets with no entry.
        /// </summary>
        private static void OnPlayerServerMain_ClientConnect(Socket socket)
        {
        }

        private static void OnPlayerServerMain_ClientDisconnect(Socket socket)
        {
            // If the player has disconnected unexpectedly, we need to let the construct know that
            // they are no longer logged in. This will hit when the construct is waiting for  a player
            // to connect. When the player disconnects unexpectedly, the construct will never expect
            // them to connect, and the construct *never* overwrites the disconnect handler on the
            // accepting player's socket.
            if(connectedPlayers.ContainsKey(socket))
            {
                // The manager is told before RemovePlayer, because the name comes from the entry
                // that RemovePlayer deletes. A socket that never logged in, or was already
                // removed, skips both steps.
                ConstructServerManager.PlayerDisconnected(connectedPlayers[socket].Name);
                RemovePlayer(socket);
            }
        }

        private static void OnPlayerServerMain_MessageReceived(Socket socket, byte[] msg)
        {
            ProcessPlayerProtocolMessage(socket, msg);
        }

        private static void OnConstructServerMain_ClientConnect(Socket socket)
        {
            Logger.LogVerbose($"A construct has connected. Waiting for construct login request.", true);

            // A construct entry is created only by a login request, so a fresh socket should have
            // none. In builds without the assert, a stale entry is cleared here.
            Debug.Assert(connectedConstructs.ContainsKey(socket) == false);
            if(connectedConstructs.ContainsKey(socket)) { RemoveConstruct(socket); } // Just because we didn't get a chance to remove it already.
        }

        private static void OnConstructServerMain_ClientDisconnect(Socket socket)
        {
            Logger.LogVerbose("Construct Disconnected.", true);

            if(connectedConstructs.ContainsKey(socket))
            {
                // Frees the lower-case name so the same construct can log in again on a new
                // socket.
                RemoveConstruct(socket);
            }
        }

        private static void OnConstructServerMain_MessageReceived(System.Net.Sockets.Socket socket, byte[] msg)
        {
            ProcessConstructProtocolMessage(socket, msg);
        }

        /// <summary>
        /// Reads a message. One that cannot be read, or that holds a value where a message
        /// belongs, is logged and dropped.
        /// </summary>
        private static bool TryDeserialize(byte[] bytes, string protocol, out short type, out MessageBase msg)
        {
            try
            {
                // Only SerializationException and InvalidCastException are caught. On failure,
                // type and msg are set to defaults so callers never read partial results. Any
                // other exception passes up to DoUpdates.
                MessageComposer.Deserialize(bytes, out type, out msg);
                return true;
            }
            catch(Exception ex) when (ex is SerializationException || ex is InvalidCastException)
            {
                Logger.LogWarning($"Unreadable message received on {protocol} protocol: {ex.Message}", true);
                type = 0;
                msg = null;
                return false;
            }
        }

        /// <summary>
        /// The main method that deals with incomming messages from players.
        /// </summary>
        /// <param name="socket"></param>
        /// <param name="bytes"></param>
        private static void ProcessPlayerProtocolMessage(Socket socket, byte[] bytes)
        {
            // An empty payload is ignored without a log entry.
            if(bytes.Length == 0) { return; }
            short type;
            MessageBase msg;
            if(!TryDeserialize(bytes, "player", out type, out msg)) { return; }

            // Each case casts msg to the class its type code implies. Stage checks are made inside
            // the individual handlers.
            switch((MessageType)type)
            {
                // First connection protocol commands
                case MessageType.ServerBasicInfoRequest:
                    ServerOnServerBasicInfoRequest(socket);
                    break;
                case MessageType.ServerConstructInfoRequest:
                    // A null request marks a first request: it starts at byte 0 and uses the
                    // server's own timestamp.
                    ServerOnServerConstructInfoRequest(socket, null);
                    break;
                case MessageType.ServerConstructInfoChunkRequest:
                    ServerOnServerConstructInfoRequest(socket, (ConstructInfoChunkRequestMsg)msg);
                    break;
                case MessageType.PlayerLoginRequest:
                    ServerOnPlayerLoginRequest(socket, (PlayerLoginRequestMsg)msg);
                    break;
                case MessageType.ServerResourceRequirementsReply:
                    ServerOnResourceRequirementsReply(socket, (ServerResourceRequirementsReplyMsg)msg);
                    break;
                case MessageType.ServerResourcesRequest:
                    ServerOnResourceRequest(socket, (ServerResourcesRequestMsg)msg);
                    break;
                case MessageType.WebResourcesAcquired:
                    ServerOnClientWebResourcesAcquired(socket, (WebResourcesAcquiredMsg)msg);
                    break;
                case MessageType.PlayerCreateNewConstructRequest:
                    ServerOnCreateNewConstructRequest(socket, (PlayerCreateNewConstructRequestMsg)msg);
                    break;

                // An unknown type is logged, and the connection stays open.
                default:
                    Logger.LogWarning($"Unknown message type ({type}) received on player protocol! Perhaps the player has a different version of Calmerio.", true);
                    break;
            }
        }

        /// <summary>
        /// The main method that deals with incomming messages from constructs.
        /// </summary>
        /// <param name="socket"></param>
        /// <param name="bytes"></param>
        private static void ProcessConstructProtocolMessage(Socket socket, byte[] bytes)
        {
            if(bytes.Length == 0) { return; }
            short type;
            MessageBase msg;
            if(!TryDeserialize(bytes, "construct", out type, out msg)) { return; }

            // Handlers that need the construct's identity look its socket up in
            // connectedConstructs themselves, while HasShutDown and PlayerLoginExpectedConfirmed
            // act on names carried in the message.
            switch((MessageType)type)
            {
                case MessageType.ConstructLoginRequest:
                    ServerOnConstructLoginRequest(socket, (ConstructLoginRequestMsg)msg);
                    break;
                case MessageType.LogToMasterServer:
                    ServerOnLogReceivedFromConstruct(socket, (LogToMasterServerMsg)msg);
                    break;
                case MessageType.ConstructPing:
                    ServerOnReceiveConstructPing(socket);
                    break;
                case MessageType.HasShutDown:
                    ServerOnConstructHasShutDown((HasShutDownMsg)msg);
                    break;
                case MessageType.ConnectedPlayersUpdate:
                    ServerOnReceiveConnectedPlayersUpdate(socket, (ConnectedPlayersUpdateMsg)msg);
                    break;
                case MessageType.PublicListingUpdate:
                    ServerOnReceivePublicListingUpdate(socket, (PublicListingUpdateMsg)msg);
                    break;

                case MessageType.ConstructMaxPlayersUpdate:
                    ServerOnMaxPlayersUpdated(socket, (ConstructMaxPlayersUpdateMsg)msg);
                    break;
                case MessageType.PlayerLoginExpectedConfirmed:
                    ServerOnPlayerLoginExpectedConfirmed((PlayerLoginExpectedConfirmedMsg)msg);
                    break;
                // PlayerLoginExpected is only ever sent to constructs, so receiving one is logged
                // as an error, the same as an unknown type.
                case MessageType.PlayerLoginExpected:
                default:
                    Logger.LogError($"Unknown message type ({type}) received on construct protocol!", true);
                    break;
            }
        }

        /// <summary>
        /// Message received from the player asking for server information
        /// without going into the game with them. 
        /// </summary>
        /// <param name="player"></param>
        private static void ServerOnServerBasicInfoRequest(Socket player)
        {
            // Answers without any stage check or player entry, using the live counts from
            // ConstructServerManager.
            SendMessageToPlayer(MessageType.ServerBasicInfoReply, ServerBasicInfoMsg.I.WithValues(ServerName, ActiveConstructsCount, CurrentPlayersCount, MaxPlayers), player);
        }

        /// <summary>
        /// Message received from the player asking for their first chunk of ConstructInfoData data.
        /// </summary>
        /// <param name="player"></param>
        private static void ServerOnServerConstructInfoRequest(Socket player, ConstructInfoChunkRequestMsg msg)
        {
            var zippedConstructData = ConstructServerManager.ZippedConstructInfoData;
            int totalBytes = zippedConstructData.Length;
            // A null msg means a first request, which starts at byte 0.
            int firstByte = msg == null ? 0 : msg.NextByteIndex;
            // Each reply is capped at MaxResourcePackChunkBytes, which is 102400 bytes. With
            // 250000 bytes of data and a first request, chunkBytes is 102400, which is less than
            // the total, so the data goes out in chunks. With 80000 bytes it is 80000, equal to
            // the total, so the whole data goes in one ServerConstructInfoReply.
            int chunkBytes = Math.Min(totalBytes - firstByte, Network.MaxResourcePackChunkBytes);

            if(chunkBytes >= totalBytes)
            {
                SendMessageToPlayer(MessageType.ServerConstructInfoReply, ServerConstructInfoMsg.I.WithValues(zippedConstructData), player);
            }
            else
            {
                // First determine if the client is requesting a new chunk. If the last-known update timestamp is less
                // than the timestamp on the construct info, the client would like a new chunk. The client does not want
                // a new chunk if the timestamp is > than construct timestamp, of the timestamps are equal.
                long timestampUTCTicks = msg == null ? ConstructServerManager.zippedConstructInfoLastUpdate : msg.LastKnownUpdate;

                // Figure out if the client needs a new chunk.
                bool clientNeedsNewChunk = ConstructServerManager.zippedConstructInfoLastUpdate > timestampUTCTicks;

                // If a new chunk is needed, we found that client wants a new chunk means the client has
                // an older copy that what we have. Start the new download at byte index 0.
                if(clientNeedsNewChunk)
                {
                    // The client's copy is older than the server's, so the download restarts at
                    // byte 0 and the reply carries the current timestamp.
                    firstByte = 0;
                    timestampUTCTicks = ConstructServerManager.zippedConstructInfoLastUpdate;
                }

                // The requested start must lie within the construct info data.
                if(firstByte < 0 || firstByte > totalBytes)
                {
                    DisconnectPlayerWithReason(player, ConnectionDeclinedMsg.Reason.UnexpectedMessage);
                    return;
                }
                // Recomputed because the start may have moved to 0. For 250000 bytes starting at
                // 204800, chunkBytes is min(45200, 102400) = 45200.
                chunkBytes = Math.Min(totalBytes - firstByte, Network.MaxResourcePackChunkBytes);

                // Create the chunk buffer.
                var chunk = new byte[chunkBytes];
                Array.Copy(zippedConstructData, firstByte, chunk, 0, chunkBytes);

                Logger.LogVerbose($"Sending cosntruct info data pack. FirstPacketByte:{firstByte}  TotalBytes:{totalBytes}  PacketSize:{chunkBytes})", true);
                // The first value passed is the index of the last byte in the chunk, inclusive:
                // 204800 + 45200 - 1 = 249999 in the example above. The timestamp lets the client
                // tell which version of the data the chunk belongs to.
                SendMessageToPlayer(MessageType.ServerConstructInfoChunkReply, new ConstructInfoChunkReplyMsg(firstByte + chunkBytes - 1, totalBytes, chunk, timestampUTCTicks), player);
            }
        }
        
        /// <summary>
        /// Message received from a player actively playing or trying to start playing. The
        /// server is able to direct users back to the Lobby in certain circumstances
        /// (player is not needing to download custom resources, construct is full, player
        /// has entered incorrect password too many times, etc.)
        /// </summary>
        /// <param name="player"></param>
        /// <param name="msg"></param>
        private static void ServerOnPlayerLoginRequest(Socket player, PlayerLoginRequestMsg msg)
        {
            // Check the Calmerio version.
            if(new Version(msg.CalmerioVersion) != VersionConfig.CalmerioVersion)
            {
                // Versions must match exactly. Like every decline below, this happens before any
                // table entry is made, so a declined new connection leaves nothing behind.
                Logger.Log($"Player \"{msg.UserName}\" login declined. Client is trying to connect with version {msg.CalmerioVersion}.", true);
                DisconnectPlayerWithReason(player, ConnectionDeclinedMsg.Reason.CalmerioVersionMismatch);
                return;
            }

            // Check for generic server max players.
            if(CurrentPlayersCount >= MaxPlayers)
            {
                Logger.Log($"Player \"{msg.UserName}\" login declined. {CurrentPlayersCount}/{MaxPlayers} players already online on the server.", true);
                DisconnectPlayerWithReason(player, ConnectionDeclinedMsg.Reason.MaxPlayersServer);
                return;
            }

            // Check for construct max players.
            ConstructInfo cstctct = ConstructServerManager.GetConstructInfoReadOnly(msg.RequestedConstruct.ToLower());
            // The construct is looked up by lower-case name. A null result passes this check, and
            // the existence check further down decides whether the construct exists.
            if(cstctct != null && cstctct.IsFull())
            {
                Logger.Log($"Player \"{msg.UserName}\" login declined. {cstctct.Players.Length}/{cstctct.MaxPlayers} players already online on the construct.", true);
                DisconnectPlayerWithReason(player, ConnectionDeclinedMsg.Reason.MaxPlayersConstruct);
                return;
            }
            
            // Check to see if the user is already logged in.
            if(connectedPlayersByName.ContainsKey(msg.UserName))
            {
                // connectedPlayersByName uses the default case-sensitive comparer, so names that
                // differ only in case are not duplicates. When the name belongs to another
                // connection, that connection keeps its entry, because removal goes by socket.
                Logger.Log($"Player \"{msg.UserName}\" login declined. {msg.UserName} already logged in.", true);
                DisconnectPlayerWithReason(player, ConnectionDeclinedMsg.Reason.DuplicateLogin);
                return;
            }
            
            // Deny login for non-existing constructs
            if(!ConstructServices.ConstructExists(msg.RequestedConstruct))
            {
                Logger.Log($"Player \"{msg.UserName}\" login declined. Construct \"{msg.RequestedConstruct}\" does not exist.", true);
                DisconnectPlayerWithReason(player, ConnectionDeclinedMsg.Reason.ConstructDoesNotExist);
                return;
            }

            // Exactify the construct name.
            msg.RequestedConstruct = ConstructServices.GetConstructExactName(msg.RequestedConstruct);

            // A connection logs in once; another login on it is out of stage.
            if(connectedPlayers.ContainsKey(player))
            {
                // This runs after the name checks. So a socket that sends a second login with its
                // own name is refused above as a duplicate and loses its entry, while one sending
                // a different name is refused here.
                Logger.Log($"Player \"{msg.UserName}\" login declined. The connection is already logged in as \"{connectedPlayers[player].Name}\".", true);
                DisconnectPlayerWithReason(player, ConnectionDeclinedMsg.Reason.UnexpectedMessage);
                return;
            }

            // Both tables are filled together so RemovePlayer can undo them. The stage moves
            // straight to ServerResourcesCheck, and the resource check count starts at 0.
            connectedPlayers.Add(player, new PlayerData());
            connectedPlayers[player].Name = msg.UserName;
            connectedPlayers[player].TargetConstruct = msg.RequestedConstruct;
            connectedPlayers[player].ExpectedStage = ConnectionStage.ServerResourcesCheck;
            // Each login gets a fresh seed, which is sent to the player in the resource challenge
            // below.
            connectedPlayers[player].HashSeed = GetHashSeed();
            connectedPlayers[player].ResourceChecksReceived = 0;
            connectedPlayersByName.Add(msg.UserName, player);

            Logger.Log($"Player login request accepted: {msg.UserName}", true);

            // Send the player the resource challenge message.
            SendMessageToPlayer(MessageType.ResourceChallenge, new ResourceChallengeMsg(connectedPlayers[player].HashSeed, msg.RequestedConstruct), player);
        }

        /// <summary>
        /// Message received from the player after they've run through all resource checks,
        /// and then verified the server does not have required resources that the player
        /// is missing.
        /// </summary>
        /// <param name="player"></param>
        /// <param name="msg"></param>
        private static void ServerOnResourceRequirementsReply(Socket player, ServerResourceRequirementsReplyMsg msg)
        {
            // Confirm we're expecting this message.
            if(!ConfirmPlayerExistsAsExpected(player, ConnectionStage.ServerResourcesCheck)) { return; }

            // Get the names of any files that command says are needed that are still missing.
            ServerResourcesDownloadRequiredMsg respMsg;
            // A true result means the construct needs files the player is missing, with respMsg
            // describing the download. A false result means nothing is missing.
            if(ResourceManager.ServerTryGetResourcesRequiredMsg(connectedPlayers[player].TargetConstruct, connectedPlayers[player].HashSeed, msg, out respMsg))
            {
                if(respMsg == null) // Some internal error. Let's kick the player back to lobby?
                {
                    DisconnectPlayerWithReason(player, ConnectionDeclinedMsg.Reason.ServerError);
                    return; 
                }

                // Make sure the player hasn't run too many resource checks.
                if(PlayerHasReachedResourceCheckLimit(player))
                {
                    Logger.Log($"Player has reached resource check limit. Disconnected.", true);
                    return;
                }

                // Counted only after the limit check passes, so the stored count equals the number
                // of download-required messages already sent.
                connectedPlayers[player].ResourceChecksReceived += 1;
                connectedPlayers[player].DownloadRequiredMsg = respMsg;
                
                Logger.Log($"Sending resource download required message.", true);

                // We need to update our hash seed to match what is set in this message.
                connectedPlayers[player].HashSeed = respMsg.HashSeed;

                // Send it to them.
                SendMessageToPlayer(MessageType.ServerResourcesDownloadRequired, respMsg, player);
            }
            else
            {
                // All resources are good on the server!
                connectedPlayers[player].ExpectedStage = ConnectionStage.WebResourcesAcquired;
                // The stage advances only on this branch. From here download requests are refused
                // by the stage check, and only WebResourcesAcquired moves the player on.
                SendMessageToPlayer(MessageType.ServerResourcesConfirmed, new ServerResourcesConfirmedMsg(), player);
            }
        }

        /// <summary>
        /// Serves up a byte offset, chunk-by-chunk, from our server to the player wanting
        /// to download resources.
        /// </summary>
        /// <param name="player"></param>
        /// <param name="msg"></param>
        private static void ServerOnResourceRequest(Socket player, ServerResourcesRequestMsg msg)
        {
            // Confirm we're expecting this message.
            if(!ConfirmPlayerExistsAsExpected(player, ConnectionStage.ServerResourcesCheck)) { return; }

            // Client is just starting the download and needs to know the payload size. So if they just
            // started the download, get the payload size for them.
            if(msg.NextByteIndex == 0)
            {
                // A start at 0 rebuilds the pack from the stored DownloadRequiredMsg and replaces
                // any earlier pack, so a restarted download gets a freshly built payload.
                byte[] zippedResources;
                if(!ResourceManager.ServerGetZippedResourcePack(connectedPlayers[player].DownloadRequiredMsg, connectedPlayers[player].TargetConstruct, out zippedResources))
                {
                    DisconnectPlayerWithReason(player, ConnectionDeclinedMsg.Reason.ServerError);
                    return;
                }
                connectedPlayers[player].ZippedResourceBytes = zippedResources;
            }

            // The requested start must lie within the prepared resource pack.
            if(connectedPlayers[player].ZippedResourceBytes == null
                || msg.NextByteIndex < 0
                || msg.NextByteIndex > connectedPlayers[player].ZippedResourceBytes.Length)
            {
                // A null pack means no download has started at byte 0 yet. An index equal to the
                // pack length passes this check and yields an empty chunk.
                DisconnectPlayerWithReason(player, ConnectionDeclinedMsg.Reason.UnexpectedMessage);
                return;
            }

            // Figure out the total bytes that need to be downloaded.
            int totalPayloadBytes = connectedPlayers[player].ZippedResourceBytes.Length;
            // For a 150000-byte pack, index 0 gives 102400 bytes, and index 102400 gives the
            // remaining 47600.
            int chunkBytes = Math.Min(totalPayloadBytes - msg.NextByteIndex, Network.MaxResourcePackChunkBytes);

            // Create the chunk.
            var chunk = new byte[chunkBytes];
            Array.Copy(connectedPlayers[player].ZippedResourceBytes, msg.NextByteIndex, chunk, 0, chunkBytes);

            Logger.LogVerbose($"Sending resources. FirstPacketByte:{msg.NextByteIndex}  TotalBytes:{totalPayloadBytes}  PacketSize:{chunkBytes})", true);
            // The first value is the last byte included: 102399 for the first chunk above and
            // 149999 for the second.
            SendMessageToPlayer(MessageType.ServerResourcePack, new ServerDataPackMsg(msg.NextByteIndex + chunkBytes - 1, totalPayloadBytes, chunk), player);
        }

        private static void ServerOnClientWebResourcesAcquired(Socket player, WebResourcesAcquiredMsg msg)
        {
            // Confirm we're expecting this message.
            if(!ConfirmPlayerExistsAsExpected(player, ConnectionStage.WebResourcesAcquired)) { return; }
            // Only reachable in the WebResourcesAcquired stage. The player entry stays in both
            // tables, because later admission steps find the player by name.
            ServerOnClientReadyToConnect(player);
        }

        /// <summary>
        /// We just need to let the construct know the player has passed the resource check
        /// and is ready to go into the game. The construct will ask for an auth token through us,
        /// the server will serve that to the construct, the construct will serve it to the player,
        /// *then* we will give the player the login port number of the construct.
        /// </summary>
        /// <param name="player"></param>
        private static void ServerOnClientReadyToConnect(Socket player)
        {
            Logger.LogVerbose("Client has passed resource check. Starting admission to construct.", true);
            // Hands off to ConstructServerManager using the player name and the exact construct
            // name; nothing is sent to the player here.
            ConstructServerManager.StartAdmitPlayerToConstruct(connectedPlayers[player].Name, connectedPlayers[player].TargetConstruct);
        }

        /// <summary>
        /// Sends the player the login authorisation for the construct they are allowed into,
        /// so that they can log into the construct.
        /// </summary>
        /// <param name="playerName">Player</param>
        /// <param name="port">The login port of the construct.</param>
        /// <param name="connectionToken">The token the player logs into the construct with.</param>
        /// <param name="constructDbCreateTimeUtcTicks">The creation time of the construct database.</param>
        public static void ServerSendLoginAuthorisationToPlayer(string playerName, int port, ulong connectionToken, long constructDbCreateTimeUtcTicks)
        {
            Socket player;
            // The player is found by name because the construct's confirmation carries only the
            // name. A player who has left or been disconnected in the meantime is skipped with a
            // log entry.
            if(!connectedPlayersByName.TryGetValue(playerName, out player))
            {
                Logger.LogVerbose("Wanted to send login auth to player "+playerName+" but user is not found in connectedPlayersByName dictionary.", true);
                return;
            }

            Logger.LogVerbose("Sending login information", true);

            var msg = new PlayerLoginAuthorisedMsg(port, connectionToken, constructDbCreateTimeUtcTicks);
            SendMessageToPlayer(MessageType.PlayerLoginAuthorised, msg, player);
        }

        /// <summary>
        /// Message from a player wanting to make a new construct, building upon the base
        /// resource's set of constructs. The server sends the message to the Constructs
        /// Service so that a new construct can be made.
        /// </summary>
        /// <param name="player"></param>
        /// <param name="msg"></param>
        public static void ServerOnCreateNewConstructRequest(Socket player, PlayerCreateNewConstructRequestMsg msg)
        {
            // First check to see if the requested new construct name already exists.
            if(ConstructServices.ConstructExists(msg.NewConstructName))
            {
                var rejectMsg = new ServerRejectNewConstructReplyMsg(msg.NewConstructName, msg.TimeStamp, ServerRejectNewConstructReplyMsg.Reason.ConstructAlreadyExists);
                SendMessageToPlayer(MessageType.ServerRejectNewConstructReply, rejectMsg, player);
                return;
            }

            // Next, check to see that the new construct name is valid for a file name.
            char[] invalidChars = Path.GetInvalidFileNameChars();
            // Rejects a name containing any character the platform disallows in file names. The
            // existence check above runs first, so an existing name reports ConstructAlreadyExists
            // even when it also has such characters.
            if(invalidChars.Any(c => msg.NewConstructName.Contains(c)))
            {
                var rejectMsg = new ServerRejectNewConstructReplyMsg(msg.NewConstructName, msg.TimeStamp, ServerRejectNewConstructReplyMsg.Reason.InvalidFilename);
                SendMessageToPlayer(MessageType.ServerRejectNewConstructReply, rejectMsg, player);
                return;
            }
            
            try
            {
                // Only ArgumentException and its subclasses become a reject reply, which carries
                // the exception text. Every reply echoes the requested name and the request's
                // TimeStamp.
                ConstructServices.CreateConstruct(
                    msg.NewConstructName,
                    msg.ConstructResourceFile,
                    msg.ResourceSetFileNames,
                    msg.ResourceSetFileContents);
            }
            catch(ArgumentException ex)
            {
                var rejectMsg = new ServerRejectNewConstructReplyMsg(msg.NewConstructName, msg.TimeStamp, ServerRejectNewConstructReplyMsg.Reason.ErrorCreatingConstruct);
                rejectMsg.OverrideReasonFeedback("An error occurred while trying to create the new construct: " + ex.Message);
                SendMessageToPlayer(MessageType.ServerRejectNewConstructReply, rejectMsg, player);
                return;
            }

            var acceptMsg = new ServerAcceptNewConstructReplyMsg(msg.NewConstructName, msg.TimeStamp);
            SendMessageToPlayer(MessageType.ServerAcceptNewConstructReply, acceptMsg, player);
        }
        
        /// <summary>
        /// Message received from a staring construct server that it is ready for commands.
        /// </summary>
        /// <param name="construct"></param>
        /// <param name="msg"></param>
        private static void ServerOnConstructLoginRequest(Socket construct, ConstructLoginRequestMsg msg)
        {
            // Lower-cased once here and used for the duplicate check, the name table and every
            // ConstructServerManager call below.
            string constructLower = msg.ConstructName.ToLower();

            if(new Version(msg.CalmerioVersion) != VersionConfig.CalmerioVersion)
            {
                Logger.LogError($"Construct connection declined. Construct is trying to connect with version {msg.CalmerioVersion}.", true);
                DisconnectConstructWithReason(construct, ConnectionDeclinedMsg.Reason.CalmerioVersionMismatch);
                // The construct is not in the tables yet, so the removal inside the disconnect
                // does nothing. The manager is told to decline the players waiting for this name
                // with ServerError.
                ConstructServerManager.DisconnectPlayersWaitingForConstructWithReason(constructLower, ConnectionDeclinedMsg.Reason.ServerError);
                return;
            }

            // Check for duplicate construct instance login request.
            if(connectedConstructsByName.ContainsKey(constructLower))
            {
                // A second connection using a name that is already in the table is refused. The
                // first connection keeps its entry, because removal goes by socket.
                Logger.LogWarning("Received duplicate login request from construct: " + constructLower, true);
                DisconnectConstructWithReason(construct, ConnectionDeclinedMsg.Reason.DuplicateLoginConstruct);
                ConstructServerManager.DisconnectPlayersWaitingForConstructWithReason(constructLower, ConnectionDeclinedMsg.Reason.ServerError);
                return;
            }

            // The entry is added before check-in, so a failed check-in is undone through the
            // normal removal path.
            connectedConstructs.Add(construct, new ConstructData(msg.ConstructName));
            connectedConstructsByName.Add(constructLower, construct);
            
            // Check in the construct. Server will make sure it isn't a duplicate process, or
            // worse, a spoofing process looking to listen in on all connecting player's plain-text passwords.
            // We still accept the construct connection to the socket, just so that it can
            // receive our Declined message.
            if(!ConstructServerManager.OnConstructCheckIn(constructLower, msg.ConstructConnectToken))
            {
                // Check-in receives the lower-case name and the token from the message. On a false
                // result, the entry just added is removed and the socket is closed after the
                // declined message.
                Logger.LogWarning("Construct failed check-in. Disconnecting: " + constructLower, true);
                DisconnectConstructWithReason(construct, ConnectionDeclinedMsg.Reason.ConstructFailedCheckIn);
                RemoveConstruct(construct);
                return;
            }
        }

        public static void ServerSendPublicListingStateToConstruct(string constructName)
        {
            Socket construct;
            if(!connectedConstructsByName.TryGetValue(constructName, out construct))
            {
                Logger.LogError($"Expecing to find construct \"{constructName}\", but it does not exist in connectedConstructByName dictionary. Cannot send public listing state!", true);
                return;
            }

            // Callers pass the lower-case key used by connectedConstructsByName, and the same
            // string is looked up in the listed set.
            bool listPublicly = Config.ListedServerConstructs.Servers.Contains(constructName);
            SendMessageToConstruct(MessageType.PublicListingUpdate, new PublicListingUpdateMsg(listPublicly), construct);
        }

        public static void ServerSendExpectedPlayerMessageToConstruct(string constructName, string playerName, ulong connectionToken)
        {
            Socket construct;
            if(!connectedConstructsByName.TryGetValue(constructName, out construct))
            {
                Logger.LogError($"Expecing to find construct \"{constructName}\", but it does not exist in connectedConstructByName dictionary. Player cannot log in!", true);
                // The player waiting on this construct is declined, looked up by name.
                DisconnectPlayerWithReason(playerName, ConnectionDeclinedMsg.Reason.ServerError);
                return;
            }

            SendMessageToConstruct(MessageType.PlayerLoginExpected, new PlayerLoginExpectedMsg(playerName, connectionToken), construct);
        }

        private static void ServerOnPlayerLoginExpectedConfirmed(PlayerLoginExpectedConfirmedMsg msg)
        {
            Logger.LogVerbose($"Expected player \"{msg.PlayerName}\" confirmed received by construct.", true);
            // The port, token and database creation time from the construct's reply are passed to
            // the player unchanged.
            ServerSendLoginAuthorisationToPlayer(msg.PlayerName, msg.Port, msg.ConnectionToken, msg.ConstructDBCreateTimeUTCTicks);
        }

        private static void ServerOnMaxPlayersUpdated(Socket socket, ConstructMaxPlayersUpdateMsg msg)
        {
            ConstructData cdata;
            if(!connectedConstructs.TryGetValue(socket, out cdata))
            {
                Logger.LogError($"Cannot find construct in connectedConstructs dictionary. Cannot update MaxPlayers!", true);
                return;
            }

            Logger.LogVerbose($"Received new max limit ({msg.MaxPlayers}) update from construct {cdata.NameLower}", true);
            // Keyed by the lower-case name recorded at login, not by anything in the message.
            ConstructServerManager.SetConstructMaxPlayers(cdata.NameLower, msg.MaxPlayers);
        }

        private static void ServerOnConstructHasShutDown(HasShutDownMsg msg)
        {
            Logger.LogVerbose($"Construct \"{msg.ConstructName}\" has shut down.", true);
            // Uses the name carried in the message, not the sending socket. The socket's table
            // entry stays until that socket disconnects.
            ConstructServerManager.OnConstructShutDown(msg.ConstructName);
        }

        private static void ServerOnLogReceivedFromConstruct(Socket socket, LogToMasterServerMsg msg)
        {
            string processedMsg;
            ConstructData cdata;
            if(connectedConstructs.TryGetValue(socket, out cdata))
            {
                // Each forwarded line is prefixed with the construct's lower-case name, so text
                // from a construct named alpha begins with ">alpha: ".
                processedMsg = String.Format(">{0}: {1}", cdata.NameLower, msg.Message);
            }
            else
            {
                processedMsg = String.Format(">{0}: {1}", "(Unknown Construct)", msg.Message);
            }



            // LogTypeCode values outside the four known types are dropped without logging.
            switch((Logger.LogType)msg.LogTypeCode)
            {
                case (Logger.LogType.Standard):
                    Logger.Log(processedMsg, true);
                    break;

                case (Logger.LogType.Verbose):
                    Logger.LogVerbose(processedMsg, true);
                    break;

                case (Logger.LogType.Warning):
                    Logger.LogWarning(processedMsg, true);
                    break;

                case (Logger.LogType.Error):
                    Logger.LogError(processedMsg, true);
                    break;
            }
        }

        private static void ServerOnReceiveConnectedPlayersUpdate(Socket construct, ConnectedPlayersUpdateMsg msg)
        {
            ConstructData cdata;
            if(connectedConstructs.TryGetValue(construct, out cdata))
            {
                // Replaces the manager's player list for this construct. Updates from sockets that
                // never logged in are ignored.
                ConstructServerManager.SetConstructPlayers(cdata.NameLower, msg.ConnectedPlayers);
                Logger.LogVerbose($"Received connected players update from construct \"{cdata.NameLower}\": {String.Join(",", msg.ConnectedPlayers)}", true);
            }
        }

        private static void ServerOnReceivePublicListingUpdate(Socket construct, PublicListingUpdateMsg msg)
        {
            ConstructData cdata;
            if(connectedConstructs.TryGetValue(construct, out cdata))
            {
                if(msg.ListPublicly)
                {
                    // The listed set stores the construct name in the case used at login, and the
                    // set is saved after every change.
                    Config.ListedServerConstructs.Servers.Add(cdata.Name);
                }
                else
                {
                    Config.ListedServerConstructs.Servers.Remove(cdata.Name);
                }
                // Saved at once, and the zipped construct info is then marked dirty so it is
                // rebuilt with the new listing state.
                Config.SaveListedServerConstructs();

                // We might not have a cached version of this construct's info saved. If none, then calling this
                // function will cause a load and cache operation, which is kinda slow for a static web server. 
                ConstructServerManager.MarkZippedConstructInfoDataAsDirty();

                Logger.LogVerbose($"Received public listing update ({msg.ListPublicly}) from construct {cdata.NameLower}", true);
            }
        }

        private static void ServerOnReceiveConstructPing(Socket construct)
        {
            ConstructData cdata;
            if(connectedConstructs.TryGetValue(construct, out cdata))
            {
                // Pings from sockets without a login entry are ignored.
                ConstructServerManager.OnConstructPingReceived(cdata.NameLower);
            }
        }
    }
}
