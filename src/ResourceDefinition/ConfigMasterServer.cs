/*
 * Holds the master server's settings read from YAML. These cover its name and player limit,
 * construct health checks, the ports it and its constructs use, stickied constructs, and the chat
 * server it runs or joins. DefaultConfig gives the text used when no local file exists.
 * SetupCalculatedFields must be called after the properties are filled in, to build
 * StickiedConstructsDic from StickiedConstructs. Until then that dictionary is null.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using YamlDotNet.Serialization;
using System.Net.Sockets;

namespace ResourceDefinition
{
    public class ConfigMasterServer
    {
        // Current config version
        public const string CONFIG_VERSION = "0.1";

        // If they have different versions, the local file may need updated. Ask user if they want to update.
        public string ConfigVersion { get; set; }

        #region Main Server Settings

        public string ServerName { get; set; }
        public string ServerDescription { get; set; }
        /// <summary>
        /// A single limit counted across all constructs, not per construct; 50 in the default text.
        /// </summary>
        public int MaxPlayers { get; set; }

        /// <summary>
        /// The default checkup interval of 5 seconds is far below the 30-second
        /// ConstructPingTimeout. A construct pinging at its own default of every 14 seconds sends
        /// two pings inside one timeout.
        /// </summary>
        public float ConstructCheckupIntervalSeconds { get; set; }

        /// <summary>
        /// Seconds there can be no responses from a construct before it is closed.
        /// </summary>
        public float ConstructPingTimeout { get; set; }

        #endregion //Main Server Settings


        #region Ports

        /// <summary>
        /// By default the master server's two listening ports and the chat port take 19600 to
        /// 19602, just below the construct range.
        /// </summary>
        public int MasterServerPlayerPort { get; set; }
        public int MasterServerConstructPort { get; set; }
        public int IRCChatServerPort { get; set; }

        /// <summary>
        /// With the defaults, 19603 to 19650 inclusive gives 19650 − 19603 + 1 = 48 ports for
        /// constructs to listen on. First must not be greater than Last for the range to hold any
        /// port.
        /// </summary>
        public int FirstAssignedConstructPort { get; set; }
        public int LastAssignedConstructPort { get; set; }

        #endregion //Ports

        /// <summary>
        /// False in the default text, so constructs start headless.
        /// </summary>
        public bool DisplayConstructServer { get; set; }

        #region Stickied Constructs

        /// <summary>
        /// Each entry is text of the form name:priority, such as home:1. This array is read only by
        /// SetupCalculatedFields.
        /// </summary>
        public string[] StickiedConstructs { get; set; }
        /// <summary>
        /// A public field rather than a property. It maps construct name to priority and is filled
        /// only by SetupCalculatedFields.
        /// </summary>
        public Dictionary<string, short> StickiedConstructsDic;

        #endregion //Stickied Constructs

        #region IRC Chat Server Config

        /// <summary>
        /// When this is true, the Local IRC Server Settings group is irrelevant and
        /// ExternalIRCServerAddress and ExternalIRCServerPort are used instead.
        /// </summary>
        public bool UseExternalIRCServer { get; set; }
        public string ExternalIRCServerAddress { get; set; }
        public int ExternalIRCServerPort { get; set; }

        /// <summary>
        /// Channel names are written without a leading '#', as the default text says.
        /// </summary>
        public string ServerChannel { get; set; }
        public string ServerChannelPassword { get; set; }
        public string ServerDetailedLogChannel { get; set; }
        public string ServerDetailedLogChannelPassword { get; set; }
        public string ServerNick { get; set; }
        /// <summary>
        /// Commands are written without a leading '/'. The default gives the server operator status
        /// with a login that by default works only from 127.0.0.1.
        /// </summary>
        public string[] OnConnectCommands { get; set; }
        /// <summary>
        /// In the default text every entry under Admins is commented out, so the key has no items.
        /// </summary>
        public string[] Admins { get; set; }



        /// <summary>
        /// These three describe the locally run chat server to its clients and have no effect when
        /// an external server is used.
        /// </summary>
        public string IRCAdminName { get; set; }
        public string IRCAdminNickName { get; set; }
        public string IRCAdminEmail { get; set; }

        /// <summary>
        /// Both paths are relative to the root folder, with Windows separators in the default text.
        /// </summary>
        public string IRCServerPath { get; set; }
        /// <summary>
        /// The process name, without path, that is used to check that the chat server has started.
        /// </summary>
        public string IRCServerProcessName { get; set; }

        /// <summary>
        /// The default text sets this key but has no UsePlxsysConfig key, so UsePlxsysConfig keeps
        /// its default of false unless a file adds it.
        /// </summary>
        public bool IRCUsePlxsysConfig { get; set; }

        public bool UsePlxsysConfig { get; set; }
        /// <summary>
        /// When the source is used, its text is read, its tags are replaced, and the result
        /// overwrites the target config file.
        /// </summary>
        public string IRCServerConfigPlxsysSource { get; set; }
        public string IRCServerTargetConfig { get; set; }

        #endregion //IRC Chat Server Config

        /// <summary>
        /// Rebuilds the dictionary from scratch on each call. An entry is skipped without notice if
        /// it does not split into exactly two parts, has a blank name or priority, repeats an
        /// earlier name, or has a priority that is not a valid short. For example, home:1, home:2,
        /// a:b:3 and x:abc give only home → 1.
        /// </summary>
        public void SetupCalculatedFields()
        {
            StickiedConstructsDic = new Dictionary<string, short>();
            // An empty StickiedConstructs list reads as null.
            foreach (var item in StickiedConstructs ?? new string[0])
            {
                // Overwritten by TryParse; an entry is added only when parsing succeeds.
                short weight = 0;
                // A name containing a colon splits into three or more parts and is dropped.
                string[] parts = item.Split(':');
                if (parts.Length == 2)
                {
                    // The first entry with a given name wins; later duplicates are skipped rather
                    // than replacing it.
                    if (!string.IsNullOrWhiteSpace(parts[0]) && !string.IsNullOrWhiteSpace(parts[1]) && !StickiedConstructsDic.ContainsKey(parts[0]))
                    {
                        // Only whole numbers from -32768 to 32767 parse; 40000 or 1.5 fails, and
                        // the entry is dropped.
                        if(short.TryParse(parts[1], out weight))
                        {
                            StickiedConstructsDic.Add(parts[0], weight);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Default config used if local config file is missing.
        /// </summary>
        /// <returns>The configuration yaml string.</returns>
        public static string DefaultConfig()
        {
            // Inserts only CONFIG_VERSION. Tabs and spaces separate values from trailing #
            // comments, which YAML ignores. The backslashes in the paths stay literal because the
            // string is verbatim.
            return $@"###########################################
ConfigVersion: {CONFIG_VERSION} # Don't change this line
###########################################

# Server Details
ServerName: PlxsysServer
ServerDescription: Enter the Plxsys!

# Max players across all constructs.
MaxPlayers: 50

# How often in seconds constructs will be checked to see if they have exceeded their ping timeout and need to be closed.
ConstructCheckupIntervalSeconds: 5

# The time in seconds that can ellapse with no construct ping received without shutting down the construct.
# The actual interval that constructs send pings at can be changed in the ConfigConstructServer file.
ConstructPingTimeout: 30

# Port Assignment
MasterServerPlayerPort: 19600		# The port the master server will listen for player connections on.
MasterServerConstructPort: 19601	# The port the master server will listen for construct connections on.
IRCChatServerPort: 19602			# The port that the IRC chat system's server will listen on (if using local IRC chat server).
FirstAssignedConstructPort: 19603	# The first port that can be assigned to construct servers to listen for players on.
LastAssignedConstructPort: 19650	# The last port that can be assigned to construct servers to listen for players on.

# Shows construct servers visibly instead of starting them as headless processes.
DisplayConstructServer: False


# --------------------------- #
# --- Stickied Constructs --- #
# --------------------------- #

# Format:
# StickiedConstructs:
# - [ConstructName]:[Integer Priority] (e.g. - home:1)
#
# If multiple constructs share the same priority, they will be sorted by online player count, then by name.

StickiedConstructs:
- home:1


# -------------------------------- #
# --- IRC Chat Server Settings --- #
# -------------------------------- #
# Notes: 
#	The IRC Chat port is above in the ports assignement section.
#	Paths are relative. PlxsysRootFolder\<YourPathWillBeHere>

# External IRC server settings. Used if you want your Plxsys server to connect to an existing IRC server.
UseExternalIRCServer: False         # Set to true if you want to use an external IRC server instead running one locally.
ExternalIRCServerAddress: 127.0.0.1 # Only used if UseExternalIRCServer is True
ExternalIRCServerPort: 19602        # Only used if UseExternalIRCServer is True

# What channel the server should join when started.
ServerChannel: PlxsysServer     # Do not prefix channel name with '#'. 
ServerChannelPassword: PleaseChangeMe # You REALLY should change this password.
ServerDetailedLogChannel: PlxsysServerLog     # Do not prefix channel name with '#'. 
ServerDetailedLogChannelPassword: PleaseChangeMe # You REALLY should change this password.
ServerNick: PlxsysServer

# A list of commands the server should send when it has connected to the IRC server.
# Commands should not be prefixed with '/'
OnConnectCommands:
- oper Server Server # Gives operator status. This user/pass only works from 127.0.0.1 (localhost) with default settings.

Admins:
# - Admin1NamHere:Admin1AuthPasswordHere
# - Admin2NamHere:Admin2AuthPasswordHere

#### --- Local IRC Server Settings. Irrelevant if UseExternalIRCServer is True. --- ####

# IRC server information available to IRC clients. You should change these.

IRCAdminName: PlxsysAdmin
IRCAdminNickName: PlxsysAdmin
IRCAdminEmail: PlxsysAdminEmail

# Path to the IRC Server executable, relative from the Plxsys root path.
IRCServerPath: InspIRCd\inspircd.exe

# The name of the running process of the IRC Server. Check Windows Task Manager when running your chosen IRC Server.
# This value is used by the server to check when the process has successfully started.
IRCServerProcessName: InspIRCd

# Set this to False to prevent Plxsys from modifying the config file so you can use custom settings. For advanced users.
IRCUsePlxsysConfig: True

# Path to the Plxsys source IRC Config file, and target IRC Config file.
# If UsePlxsysConfig is True, this source file's text will be imported, the Plxsys tags with the text will be replaced,
# and the resulting text will be written to the target config path, overwriting any existing file.
IRCServerConfigPlxsysSource: InspIRCd\conf\PlxsysIRCChatServerConfigSource.txt
IRCServerTargetConfig: InspIRCd\conf\inspircd.conf";
        }
    }
}
