using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.Linq;

namespace NetBase {
    // Define messages to pass within application

    /// <summary>
    /// Base class for all message types (this class is abstract and can only be inherited from)
    /// </summary>
    [Serializable]
    public abstract class MessageBase {

    }

    // Sent usually between construct and server-center
    [Serializable]
    public class FragmentedMessageChunkMsg : MessageBase {
        /// <summary>
        /// The constructor keeps the caller's array reference rather than a copy, so that buffer
        /// must not be refilled until the message has been serialized.
        /// </summary>
        public byte[] ChunkBytes { get; private set; }
        /// <summary>
        /// This flag is the only end marker the message carries; no chunk index or total is
        /// recorded, so chunk order is not stored in the message itself.
        /// </summary>
        public bool IsLastChunk { get; private set; }

        public FragmentedMessageChunkMsg(byte[] chunkBytes, bool isLastChunk) {
            ChunkBytes = chunkBytes;
            IsLastChunk = isLastChunk;
        }
    }

    // Sent usually between construct/player to server-center
    [Serializable]
    public class ConnectionDeclinedMsg : MessageBase {
        /// <summary>
        /// Codes start at 1 and each later member is one higher, so ConstructTimedOut is 15;
        /// inserting or reordering members changes the number both ends use for the same reason.
        /// </summary>
        public enum Reason : short {
            NoReasonGiven = 1,
            ProgressTimeout,
            CalmerioVersionMismatch,
            ServerError,
            UnexpectedMessage,
            MaxPlayersServer,
            MaxPlayersConstruct,
            DuplicateLogin,
            DuplicateLoginConstruct,
            ConstructDoesNotExist,
            ResourceMatchNotConfirmed,
            PassedResourceCheckLimit,
            ServerConstructLimitReached,
            ConstructFailedCheckIn,
            ConstructTimedOut
        }

        /// <summary>
        /// Stored as the enum's short value rather than the enum itself, so the receiver casts it
        /// back to Reason to branch on it.
        /// </summary>
        public short ReasonCode { get; private set; }
        /// <summary>
        /// Filled on the sending side at construction, so the receiver can show this text without
        /// doing its own lookup.
        /// </summary>
        public string ReasonFeedback { get; private set; }

        public ConnectionDeclinedMsg(Reason reason) {
            ReasonCode = (short)reason;
            ReasonFeedback = GetReasonFeedbackFromCode(reason);
        }

        /// <summary>
        /// Maps each reason to user-facing text. Any value without a case, such as (Reason)0 or a
        /// short cast from outside the enum, falls through to the default message.
        /// </summary>
        private static string GetReasonFeedbackFromCode(Reason reason) {
            switch (reason) {
                case Reason.NoReasonGiven:
                    return "You have been disconnected from the server.";
                case Reason.ProgressTimeout:
                    return "Sorry, connection request timed out.";
                case Reason.CalmerioVersionMismatch:
                    // The shown version is a fixed literal, the same one that
                    // PlayerLoginRequestMsg and ConstructLoginRequestMsg send, so all copies have
                    // to change together for the text to agree.
                    return string.Format("The server is running Calmerio v{0}. Your version does not match.", "0.12.1");
                case Reason.ServerError:
                    return "Sorry, an error has occurred on the server preventing you from logging in.";
                case Reason.UnexpectedMessage:
                    return "The server received an unexpected message. Please try logging in again.";
                case Reason.MaxPlayersServer:
                    return "Sorry, the server is alraedy at maximum player capacity.";
                case Reason.MaxPlayersConstruct:
                    return "Sorry, the construct is alraedy at maximum player capacity. You can try another construct though!";
                case Reason.DuplicateLogin:
                    return "Your user ID is already logged in. Contact the server administrator if you think should not be the case.";
                case Reason.DuplicateLoginConstruct:
                    return "A contruct with that name is already connected. If you are a human, you have the wrong connection details (check the port)!";
                case Reason.ConstructDoesNotExist:
                    return "Sorry, there is no construct on this server with that name.";
                case Reason.ResourceMatchNotConfirmed:
                    return "Your resources don't match the resources required by the construct. Please try loggin in again.";
                case Reason.PassedResourceCheckLimit:
                    return "Sorry, it looks like your game has had trouble passing construct file requirements checks.";
                case Reason.ServerConstructLimitReached:
                    return "You can't join that construct because the server has reached it's maximum active constructs limit.";
                case Reason.ConstructFailedCheckIn:
                    return "Construct failed check-in. If you are a human, you have the wrong connection details!";
                case Reason.ConstructTimedOut:
                    return "Sorry, it looks like the construct could not be reached and timed out!";
                default:
                    return "Reason feeback not found. Please inform the developer if you see this.";
            }
        }
    }

    // Send from construct to passed list of clients
    [Serializable]
    public class LogToMasterServerMsg : MessageBase {
        public string Message { get; private set; }
        /// <summary>
        /// The logger's enum value is kept as a short, so receivers cast it back to Logger.LogType
        /// to read it.
        /// </summary>
        public short LogTypeCode { get; private set; }

        public LogToMasterServerMsg(string message, Logger.LogType logType) {
            Message = message;
            LogTypeCode = (short)logType;
        }
    }

    [Serializable]
    public class ServerBasicInfoMsg : MessageBase {
        public string Name;
        public ushort ActiveConstructsCount;
        public ushort OnlinePlayersCount;
        public ushort MaxPlayers;

        public static ServerBasicInfoMsg I = new ServerBasicInfoMsg();

        private ServerBasicInfoMsg() { }

        /// <summary>
        /// Overwrites all four fields on the shared instance and returns it, so values from an
        /// earlier call are lost; serialize the returned message before making the next WithValues
        /// call.
        /// </summary>
        public ServerBasicInfoMsg WithValues(string name, ushort activeConstructsCount, ushort onlinePlayersCount, ushort maxPlayers) {
            Name = name;
            ActiveConstructsCount = activeConstructsCount;
            OnlinePlayersCount = onlinePlayersCount;
            MaxPlayers = maxPlayers;
            return I;
        }
    }

    [Serializable]
    public class ConstructInfoChunkRequestMsg : MessageBase {
        public int NextByteIndex { get; set; }
        public long LastKnownUpdate { get; set; }

        // For instantiating static class
        public ConstructInfoChunkRequestMsg() {
        }

        // For adding values
        public ConstructInfoChunkRequestMsg WithValues(int nextByteIndex, long lastKnownUpdate) {
            NextByteIndex = nextByteIndex;
            LastKnownUpdate = lastKnownUpdate;
            return I;
        }

        /// <summary>
        /// All callers share this instance, so a filled request holds its values only until the
        /// next WithValues call.
        /// </summary>
        public static ConstructInfoChunkRequestMsg I = new ConstructInfoChunkRequestMsg();

    }

    [Serializable]
    public class ConstructInfoChunkReplyMsg : MessageBase {
        public int LastByteIndex { get; private set; }
        public int TotalBytes { get; private set; }
        public byte[] ZippedData { get; private set; }
        public long LastKnownUpdate { get; set; }

        public ConstructInfoChunkReplyMsg() {
        }

        /// <summary>
        /// Builds an independent reply whose values later WithValues calls do not touch.
        /// </summary>
        public ConstructInfoChunkReplyMsg(int lastByteIndex, int totalBytes, byte[] zippedData, long lastKnownUpdate) {
            LastByteIndex = lastByteIndex;
            TotalBytes = totalBytes;
            ZippedData = zippedData;
            LastKnownUpdate = lastKnownUpdate;
        }

        public ConstructInfoChunkReplyMsg WithValues(int lastByteIndex, int totalBytes, byte[] zippedData, long lastKnownUpdate) {
            I.LastByteIndex = lastByteIndex;
            I.TotalBytes = totalBytes;
            I.ZippedData = zippedData;
            I.LastKnownUpdate = lastKnownUpdate;
            return I;
        }

        public static ConstructInfoChunkReplyMsg I = new ConstructInfoChunkReplyMsg();
    }

    [Serializable]
    public class ServerConstructInfoMsg : MessageBase {
        public byte[] ConstructDataBytes;

        public static ServerConstructInfoMsg I = new ServerConstructInfoMsg();

        private ServerConstructInfoMsg() { }

        /// <summary>
        /// Keeps the array reference on the single shared instance, so the array must stay
        /// unchanged until the message has been serialized.
        /// </summary>
        public ServerConstructInfoMsg WithValues(byte[] constructDataBytes) {
            ConstructDataBytes = constructDataBytes;
            return I;
        }
    }


    /// <summary>
    /// This class does not derive from MessageBase, so MessageComposer.Serialize cannot send it
    /// directly. It needs its own Serializable attribute for BinaryFormatter to write it.
    /// </summary>
    [Serializable]
    public class ConstructInfoData {
        public string Name;
        public string[] Players;
        public ushort MaxPlayers;
        public short StickyOrder; // Used for modifying list order in an easier-to-see way

        public ConstructInfoData() {

        }
    }


    // Send from player/construct-master to server-center windows client
    [Serializable]
    public class PlayerLoginRequestMsg : MessageBase {
        public string UserName;
        public string RequestedConstruct;
        public string CalmerioVersion;

        /// <summary>
        /// The version is not a parameter: every request reports the compiled-in literal, the same
        /// one shown in the version-mismatch feedback.
        /// </summary>
        public PlayerLoginRequestMsg(string userName, string requestedConstruct) {
            UserName = userName;
            RequestedConstruct = requestedConstruct;
            CalmerioVersion = "0.12.1";
        }
    }



    // Sent from server-center to player client and server-center to construct client
    [Serializable]
    public class ResourceChallengeMsg : MessageBase {
        public uint HashSeed { get; private set; }
        public string CorrectConstructName { get; private set; }

        public ResourceChallengeMsg(uint hashSeed, string correctConstructName) {
            HashSeed = hashSeed;
            CorrectConstructName = correctConstructName;
        }
    }


    // Sent from server-center to server-center client as reply to ResourceChallengeMsg in construct-master, include null array if local server doesn't have required files
    [Serializable]
    public class ServerResourceRequirementsReplyMsg : MessageBase {
        /// <summary>
        /// Shared all-null reply. Every array is null rather than empty, so code testing for this
        /// case must check for null. Readonly fixes only the reference, while the private setters
        /// keep its contents fixed.
        /// </summary>
        public static readonly ServerResourceRequirementsReplyMsg ConstructResourcesNeededReply = new ServerResourceRequirementsReplyMsg(null, null, null, null);
        public string[] ResourceFilePaths { get; private set; }
        public uint[] ResourceHashes { get; private set; }
        public string[] AssetFilePaths { get; private set; }
        public uint[] AssetHashes { get; private set; }

        /// <summary>
        /// The four arrays are stored as given, with no length checks, so nothing here keeps each
        /// path array the same length as its hash array.
        /// </summary>
        public ServerResourceRequirementsReplyMsg(string[] resourceFilePaths, uint[] resourceHashes, string[] assetFilePaths, uint[] assetHashes) {
            ResourceFilePaths = resourceFilePaths;
            ResourceHashes = resourceHashes;
            AssetFilePaths = assetFilePaths;
            AssetHashes = assetHashes;
        }
    }

    // IS NEXT MESSAGE IF LOCAL SERVER DOESN'T HAVE REQUIRED FILES

    // Sent from server-center client to server-center if web download is required and hash seed for unzipping web files is correct
    [Serializable]
    public class ServerResourcesDownloadRequiredMsg : MessageBase {
        public string[] NewFilePaths { get; private set; }
        public string[] UpdatedFilePaths { get; private set; }
        public uint HashSeed { get; private set; }

        /// <summary>
        /// Both arrays are stored as passed and either may be null; nothing here checks them
        /// against each other.
        /// </summary>
        public ServerResourcesDownloadRequiredMsg(string[] newFilePaths, string[] updatedFilePaths, uint hashSeed) {
            NewFilePaths = newFilePaths;
            UpdatedFilePaths = updatedFilePaths;
            HashSeed = hashSeed;
        }
    }

    // Sent from server-center client to server-center when needing more bytes of zipped local resource data, index is next byte index client needs, only ask for fixed chunks
    [Serializable]
    public class ServerResourcesRequestMsg : MessageBase {
        public int NextByteIndex { get; private set; }

        public ServerResourcesRequestMsg(int nextByteIndex) {
            NextByteIndex = nextByteIndex;
        }
    }

    // Sent from server-center to server-center client containing chunks of zipped local resource data until full dataset is sent
    [Serializable]
    public class ServerDataPackMsg : MessageBase {
        public int LastByteIndex { get; private set; }
        public int TotalBytes { get; private set; }
        public byte[] ZippedData { get; private set; }

        /// <summary>
        /// Stored without checks, so nothing here ensures that LastByteIndex lies within TotalBytes
        /// or that ZippedData's length matches the range.
        /// </summary>
        public ServerDataPackMsg(int lastByteIndex, int totalBytes, byte[] zippedData) {
            LastByteIndex = lastByteIndex;
            TotalBytes = totalBytes;
            ZippedData = zippedData;
        }
    }

    // Sent from server-center client to server-center if CORRECT resource server
    [Serializable]
    public class ServerResourcesConfirmedMsg : MessageBase {
        /// <summary>
        /// Carries no data; the message type code alone conveys the event.
        /// </summary>
        public ServerResourcesConfirmedMsg() {
        }
    }

    [Serializable]
    public class WebResourcesAcquiredMsg : MessageBase {
        /// <summary>
        /// Like ServerResourcesConfirmedMsg, it has no fields, so its meaning rests entirely on its
        /// type.
        /// </summary>
        public WebResourcesAcquiredMsg() {
        }
    }

    // Sent from server-center (or web-server) to player client conforming that client is authorised to join and providing a port number and security token
    [Serializable]
    public class PlayerLoginAuthorisedMsg : MessageBase {
        public int Port { get; private set; }
        public ulong ConnectionToken { get; private set; }
        public long ConstructDBCreateTimeUTCTicks { get; private set; }

        /// <summary>
        /// Carries the same port, token and ticks fields as PlayerLoginExpectedConfirmedMsg, so a
        /// relay can copy them across field for field.
        /// </summary>
        public PlayerLoginAuthorisedMsg(int port, ulong connectionToken, long constructDBCreateTimeUTCTicks) {
            Port = port;
            ConnectionToken = connectionToken;
            ConstructDBCreateTimeUTCTicks = constructDBCreateTimeUTCTicks;
        }
    }



    // Sent from player client to server-center to create new construct.
    [Serializable]
    public class PlayerCreateNewConstructRequestMsg : MessageBase {
        public string PlayerName { get; private set; }
        public string NewConstructName { get; private set; }
        /// <summary>
        /// BinaryFormatter writes this object as part of the message graph, so its type must be
        /// serializable unless the value is null.
        /// </summary>
        public ResourceDefinition.ConstructResourceFile ConstructResourceFile { get; private set; }
        public string[] ResourceSetFileNames { get; private set; }
        /// <summary>
        /// Names and contents arrive as two separate arrays; nothing here checks that their lengths
        /// match.
        /// </summary>
        public string[] ResourceSetFileContents { get; private set; }
        public short TimeStamp { get; private set; }

        public PlayerCreateNewConstructRequestMsg(string playerName, string newConstructName, ResourceDefinition.ConstructResourceFile constructResourceFile, string[] resourceSetFileNames, string[] resourceSetFileContents, short timeStamp) {
            PlayerName = playerName;
            NewConstructName = newConstructName;
            ConstructResourceFile = constructResourceFile;
            ResourceSetFileNames = resourceSetFileNames;
            ResourceSetFileContents = resourceSetFileContents;
            TimeStamp = timeStamp;
        }
    }

    // Sent from server-center to player client after PlayerCreateNewConstructRequestMsg. Construct timestamp to identify who receives the new construct at their client.
    [Serializable]
    public abstract class ServerNewConstructReplyMsg : MessageBase {
        /// <summary>
        /// Abstract, so only the Accept or Reject subclass is ever sent. Both share these two
        /// fields, and the receiver tells the outcome from the runtime type.
        /// </summary>
        public string ConstructName { get; private set; }
        public short TimeStamp { get; private set; }

        public ServerNewConstructReplyMsg(string constructName, short timeStamp) {
            ConstructName = constructName;
            TimeStamp = timeStamp;
        }
    }

    [Serializable]
    public class ServerAcceptNewConstructReplyMsg : ServerNewConstructReplyMsg {
        /// <summary>
        /// Adds no fields; the type itself signals acceptance.
        /// </summary>
        public ServerAcceptNewConstructReplyMsg(string constructName, short timeStamp) : base(constructName, timeStamp) { }
    }

    [Serializable]
    public class ServerRejectNewConstructReplyMsg : ServerNewConstructReplyMsg {
        /// <summary>
        /// Codes start at 1, so ErrorCreatingConstruct is 3.
        /// </summary>
        public enum Reason : short {
            ConstructAlreadyExists = 1,
            InvalidFilename,
            ErrorCreatingConstruct
        }

        /// <summary>
        /// Declared as int but always filled from the enum's short value, so it stays within short
        /// range.
        /// </summary>
        public int ReasonCode { get; private set; }
        public string ReasonFeedback { get; private set; }

        public ServerRejectNewConstructReplyMsg(string constructName, short timeStamp, Reason reason) : base(constructName, timeStamp) {
            ReasonCode = (short)reason;
            ReasonFeedback = GetReasonFeedbackFromCode(reason);
        }

        /// <summary>
        /// Replaces the standard text produced by the constructor, while ReasonCode keeps its
        /// original value.
        /// </summary>
        public void OverrideReasonFeedback(string reason) {
            ReasonFeedback = reason;
        } 

        /// <summary>
        /// Any value without a case, such as (Reason)0, returns the default text.
        /// </summary>
        private static string GetReasonFeedbackFromCode(Reason reason) {
            switch (reason) {
                case Reason.ConstructAlreadyExists:
                    return "A construct with that name already exists.";
                case Reason.InvalidFilename:
                    return "Construct name is invalid (it must be valid as a filename).";
                case Reason.ErrorCreatingConstruct:
                    return "An error occurred when creating the construct.";
                default:
                    return "Reason feeback not found. Please inform the developer if you see this.";
            }
        }
    }



    // ************ Server <-> Center <-> Constructs messages ************
    // Sent from construct to server-center
    [Serializable]
    public class ConstructLoginRequestMsg : MessageBase {
        public string ConstructName { get; private set; }
        public ulong ConstructConnectToken { get; private set; }
        public string CalmerioVersion { get; private set; }
        public ushort MaxPlayers { get; private set; }

        /// <summary>
        /// As in PlayerLoginRequestMsg, the version is fixed to the compiled-in literal instead of
        /// being passed in.
        /// </summary>
        public ConstructLoginRequestMsg(string constructName, ulong constructConnectToken, ushort maxPlayers) {
            ConstructName = constructName;
            ConstructConnectToken = constructConnectToken;
            CalmerioVersion = "0.12.1";
            MaxPlayers = maxPlayers;
        }
    }

    [Serializable]
    public class ConstructMaxPlayersUpdateMsg : MessageBase {
        public ushort MaxPlayers { get; private set; }

        public static ConstructMaxPlayersUpdateMsg I = new ConstructMaxPlayersUpdateMsg();

        private ConstructMaxPlayersUpdateMsg() { }

        /// <summary>
        /// Returns the shared instance, so serialize it before the next call replaces the value.
        /// </summary>
        public ConstructMaxPlayersUpdateMsg WithValues(ushort maxPlayers) {
            MaxPlayers = maxPlayers;
            return I;
        }
    }
    
    // Sent from server-center to construct telling it to expect player with substituted name
    [Serializable]
    public class PlayerLoginExpectedMsg : MessageBase {
        public string PlayerName { get; private set; }
        public ulong ConnectionToken { get; private set; }

        public PlayerLoginExpectedMsg(string playerName, ulong connectionToken) {
            PlayerName = playerName;
            ConnectionToken = connectionToken;
        }
    }

    // Sent from construct to server-center when ready for player with substituted name
    [Serializable]
    public class PlayerLoginExpectedConfirmedMsg : MessageBase {
        public string PlayerName { get; private set; }
        public int Port { get; private set; }
        public ulong ConnectionToken { get; private set; }
        public long ConstructDBCreateTimeUTCTicks { get; private set; }

        public PlayerLoginExpectedConfirmedMsg(string playerName, int port, ulong connectionToken, long constructDBCreateTimeUTCTicks) {
            PlayerName = playerName;
            Port = port;
            ConnectionToken = connectionToken;
            ConstructDBCreateTimeUTCTicks = constructDBCreateTimeUTCTicks;
        }
    }

    // Sent from construct to server-center when about to exit
    [Serializable]
    public class HasShutDownMsg : MessageBase {
        public string ConstructName { get; private set; }

        public HasShutDownMsg(string constructName) {
            ConstructName = constructName;
        }
    }

    // Sent from construct regularly to alert server-center to update the online player count in the server list
    [Serializable]
    public class ConnectedPlayersUpdateMsg : MessageBase {
        public string[] ConnectedPlayers { get; private set; }

        /// <summary>
        /// Carries names rather than a count, so the player count is the array length; an empty
        /// array means no players are connected.
        /// </summary>
        public ConnectedPlayersUpdateMsg(string[] connectedPlayers) {
            ConnectedPlayers = connectedPlayers;
        }
    }

    // Sent from construct to server-center when public listing status has been updated via console command
    [Serializable]
    public class PublicListingUpdateMsg : MessageBase {
        /// <summary>
        /// Unlike the other shared instances, this one is built through the public parameterless
        /// constructor. Other instances can therefore coexist with it.
        /// </summary>
        public static PublicListingUpdateMsg I = new PublicListingUpdateMsg();

        public bool ListPublicly { get; private set; }

        /// <summary>
        /// Builds a separate message that the static WithValues never changes.
        /// </summary>
        public PublicListingUpdateMsg(bool listPublicly) {
            ListPublicly = listPublicly;
        }

        // For instantiating static class
        public PublicListingUpdateMsg() {
        }

        // For adding values
        public static PublicListingUpdateMsg WithValues(bool listPublicly) {
            // Because WithValues is static, it always fills I, whatever other instances exist.
            I.ListPublicly = listPublicly;
            return I;
        }
    }
}
