/*
 * Describes the construct server's settings as loaded from YAML, with one property for each
 * top-level key in the default text. DefaultConfig supplies that text, stamped with
 * CONFIG_VERSION, for writing out when no local file exists. ConfigVersion holds whatever version
 * a loaded file carries, so it can be compared with the constant. Channels nests a list of Channel
 * entries under a single key.
 */
using System.Linq;
using YamlDotNet.Serialization;
using System.Net.Sockets;

namespace ResourceDefinition
{
    /// <summary>
    /// The defaults depend on each other. Zones are 20 across and objects spawn within 20 zones, so
    /// spawning reaches 20 × 20 = 400 units, in the zone size's units, from the player's zone.
    /// Despawning waits until 30 zones, which is 600 units. That leaves a 10-zone band where a
    /// spawned object stays but a new one does not appear. QueuedMessagesSentPerSecond at 200 means
    /// one message every 5 milliseconds. A 14-second master ping interval fits two pings inside the
    /// master server's default 30-second ConstructPingTimeout.
    /// </summary>
    public class ConfigConstructServer
    {
        // Current config version
        public const string CONFIG_VERSION = "0.1";

        // If they have different versions, the local file may need updated. Ask user if they want to update.
        public string ConfigVersion { get; set; }

        /// <summary>
        /// The amount of database objects allowed to load per frame. Higher values will allow the world to load faster at the cost of frame rate.
        /// </summary>
        public float LoadedDatabaseObjectsPerFrame { get; set; }

        /// <summary>
        /// The number of decompressed clusters to keep cached. Increasing this means more memory usage but lower CPU usage when making block changes.
        /// </summary>
        public int DecompressedClusterCacheSize { get; set; }

        /// <summary>
        /// The time in seconds between sending pings to the master server.
        /// </summary>
        public float MasterServerPingIntervalSeconds { get; set; }

        /// <summary>
        /// How often in seconds the construct should be saved.
        /// </summary>
        public float SaveIntervalSeconds { get; set; }

        /// <summary>
        /// Amount of time a construct will wait to authorize new connections before shutting down at 0 player count.
        /// </summary>
        public float ShutdownWaitSeconds { get; set; }

        /// <summary>
        /// Amount of time a construct will wait for a player who was expected to login. Login data expires after this duration.
        /// </summary>
        public float WaitForExpectedPlayerLoginSeconds { get; set; }

        /// <summary>
        /// Amount of network messages to be sent per second.
        /// </summary>
        public int QueuedMessagesSentPerSecond { get; set; }

        /// <summary>
        /// Minimum time in seconds between checking player network object visibility. This is unrelated to firing a full refresh event,
        /// but a refresh cannot occur in between checks.
        /// </summary>
        public float NetworkObjectVisibilityMinRefreshInterval { get; set; }

        /// <summary>
        /// Each zone, the world is divided into a 3 dimensional zone, this is the size of the zone.
        /// Network objects are filtered by their zone in various searches and evaluation systems.
        /// </summary>
        public float NetworkObjectVisibilityZoneSize { get; set; }

        /// <summary>
        /// Amount of zones away from player's current zone network objects will spawn in.
        /// </summary>
        public float NetworkObjectSpawnZoneRange { get; set; }

        /// <summary>
        /// Amount of zones away from player's current zone network objects will remain in until before despawning.
        /// Should be greater than spawn zone range, and must not be lower.
        /// </summary>
        public float NetworkObjectDespawnZoneRange { get; set; }

        /// <summary>
        /// The amount of seconds to wait between despawn checks.
        /// </summary>
        public float NetworkObjectDespawnCheckInterval { get; set; }

        /// <summary>
        /// The amount of zones crossed between visibility checks for a player to trigger an immediate spawn-in (despawning could also occur on this tick).
        /// Usually triggers with high despawns intervals or possibly teleportation or fast player movement.
        /// </summary>
        public float ZonesCrossedForFullSpawnRefresh { get; set; }

        /// <summary>
        /// The IRC to connect all clients to when they connect. Typically this is leave as localhost.
        /// </summary>
        public string ServerAddress { get; set; }

        /// <summary>
        /// The IRC server port (as specified in the IRC chat server's config).
        /// </summary>
        public int ServerPort { get; set; }

        /// <summary>
        /// The IRC channels the players should connect to on server join, and wether the channels can be left manually or not.
        /// </summary>
        public Channel[] Channels { get; set; }
        /// <summary>
        /// Each item under the Channels key fills one of these, with its two keys matching the
        /// property names.
        /// </summary>
        public class Channel
        {
            /// <summary>
            /// The default value is the &lt;ConstructName&gt; placeholder, which this class keeps
            /// as literal text.
            /// </summary>
            public string ChannelName { get; set; }
            /// <summary>
            /// False in the default text, so the one default channel cannot be left manually.
            /// </summary>
            public bool UserCanLeave { get; set; }
        }

        /// <summary>
        /// Example config file.
        /// </summary>
        public static string DefaultConfig()
        {
            return $@"###########################################
ConfigVersion: {CONFIG_VERSION} # Don't change this line
###########################################

# The amount of database objects allowed to load per frame. Higher values will allow the world to load faster at the cost of frame rate.
LoadedDatabaseObjectsPerFrame: 3

# The number of decompressed clusters to keep cached. Increasing this means more memory usage but lower CPU usage when making block changes.
DecompressedClusterCacheSize: 10

# The time in seconds between sending pings to the master server to let it know the construct is still functioning normally.
MasterServerPingIntervalSeconds: 14

# How often in seconds the construct should save changes.
SaveIntervalSeconds: 5

# How long in seconds a construct will wait for new connections before shutting down after the last player leaves.
ShutdownWaitSeconds: 20

# How long to allow a player to log in after the master server alerts the construct they will log in.
WaitForExpectedPlayerLoginSeconds: 15

# How many network messages should be sent per second.
QueuedMessagesSentPerSecond: 200

# Minimum time that needs to pass between network object visibility checks (which controls spawning and despawning), for each player.
NetworkObjectVisibilityMinRefreshInterval: 1

# The world is divided into a grid of 'zones'. Objects within zones that are close to the player's current zone are spawned. This is the size of those zones.
NetworkObjectVisibilityZoneSize: 20

# Amount of zones away from player's current zone network objects will spawn in.
NetworkObjectSpawnZoneRange: 20

# Amount of zones away from player's current zone network objects will remain in until before despawning. Should be greater than NetworkObjectSpawnZoneRange, and must not be lower.
NetworkObjectDespawnZoneRange: 30

# Interval in seconds between despawn checks. Despawns may also occur during full refreshes, governed by NetworkObjectVisibilityMinRefreshInterval and ZonesCrossedForFullSpawnRefresh.
NetworkObjectDespawnCheckInterval: 3

# The amount of zones that must be crossed since last check to trigger a full network object visibility refresh. Likely triggered by teleports, fast movement, or high refresh intervals.
ZonesCrossedForFullSpawnRefresh: 8

# The IRC details to send to each new connecting player. Players will connect to IRC using these settings on server join.
# ""<ConstructName>"" (without the double quotes) will be replaced by the construct's actual name
ServerAddress: 127.0.0.1
ServerPort: 19602
Channels:
- ChannelName: <ConstructName>
  UserCanLeave: False";


        }
    }
}
