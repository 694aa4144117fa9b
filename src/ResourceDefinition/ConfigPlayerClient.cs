/*
 * Holds the player client's settings as read from YAML: loading rates, cache size, network and
 * download limits, texture quality, and the display, input, window layout and tutorial options
 * edited from inside the game. DefaultConfig gives the text used when no local file exists. It is
 * stamped with CONFIG_VERSION, which is compared against ConfigVersion from a loaded file.
 */
using System.Linq;
using YamlDotNet.Serialization;
using System.Net.Sockets;

namespace ResourceDefinition
{
    /// <summary>
    /// With the defaults, a load queue of 20 or more objects loads 3 per frame, and anything fewer
    /// loads 1. QueuedMessagesSentPerSecond at 200 allows one message every 5 milliseconds. At most
    /// 10 update checks and 5 downloads run at once, each with a 10-second timeout.
    /// VoxelTextureAnisoLevel is 8 on its scale from 1 to 9.
    /// </summary>
    public class ConfigPlayerClient
    {
        // Current config version
        public const string CONFIG_VERSION = "0.1";

        // If they have different versions, the local file may need updated. Ask user if they want to update.
        public string ConfigVersion { get; set; }

        /// <summary>
        /// The amount of database objects allowed to load per frame during 'fast' and 'slow' loading.
        /// Higher values will allow the world to load faster at the cost of frame rate.
        /// </summary>
        public float LoadedDatabaseObjectsPerFrameFast { get; set; }
        /// <summary>
        /// Used while the queue holds fewer objects than DatabaseObjectsLoadQueueFastThreshold.
        /// </summary>
        public float LoadedDatabaseObjectsPerFrameSlow { get; set; }
        /// <summary>
        /// The amount of database objects that must be queued for load in order to trigger 'fast' loading.
        /// While queued objects >= to this value, they will load at the 'LoadedDatabaseObjectsPerFrameFast' rate, else
        /// they will load at the 'LoadedDatabaseObjectsPerFrameSlow' rate.
        /// This allows the world to load faster when needed (e.g. joining and teleporting), and slower during general gameplay
        /// to prefer higher/smoother framerates.
        /// </summary>
        public int DatabaseObjectsLoadQueueFastThreshold { get; set; }

        /// <summary>
        /// The number of decompressed clusters to keep cached. Increasing this means more memory usage but lower CPU usage when releasing and deciding to or not to recache block placements.
        /// </summary>
        public int DecompressedClusterCacheSize { get; set; }

        /// <summary>
        /// Amount of network messages to be sent per second.
        /// </summary>
        public int QueuedMessagesSentPerSecond { get; set; }

        /// <summary>
        /// Upper bound on web file update checks for file downloads to run simultaneously (to prevent saturating the system when downloading thousands of files).
        /// </summary>
        public int SimultaneousWebFileUpdateChecks { get; set; }

        /// <summary>
        /// Upper bound on file downloads to run simultaneously (to prevent saturating the system when downloading thousands of files).
        /// </summary>
        public int SimultaneousWebDownloads { get; set; }

        /// <summary>
        /// Time in seconds until a web file download times out.
        /// </summary>
        public int WebDownloadTimeoutSeconds { get; set; }

        /// <summary>
        /// The aniso level of textures created for voxels. Makes textures viewed at shallow angles sharper. 1 is 'none', 9 is 'high'.
        /// </summary>
        public int VoxelTextureAnisoLevel { get; set; }




        #region External Configs
        #region User Config.yaml Settings

        /// <summary>
        /// A string rather than a size; the default text sets it to Max.
        /// </summary>
        public string FullscreenResolution { get; set; }

        public bool FullScreen { get; set; }

        /// <summary>
        /// 100 in the default text.
        /// </summary>
        public float UiScalePercent { get; set; }

        public float ChatFontSize { get; set; }

        /// <summary>
        /// MusicVolume and SoundFxVolume both default to 100.
        /// </summary>
        public float MusicVolume { get; set; }

        public float SoundFxVolume { get; set; }

        /// <summary>
        /// 1 in the default text, with Y inversion off.
        /// </summary>
        public float MouseLookSensitivity { get; set; }

        public bool MouseLookInvertY { get; set; }

        // NOTE: The below options are changed in-game and these defaults are replaced.
        public string ChatPosition { get; set; }
        /// <summary>
        /// The layout strings hold two integers in parentheses, for example (212,92) for
        /// ChatPosition. Positions may be negative, as in the default InventoryPosition of (-26,8).
        /// </summary>
        public string ChatSize { get; set; }
        /// <summary>
        /// Its default of (10,1) holds two counts rather than a position.
        /// </summary>
        public string HotbarDimensions { get; set; }
        public string InventoryPosition { get; set; }
        public string InventorySize { get; set; }

        #endregion //User Config.yaml Settings

        #region Game Tutorials

        /// <summary>
        /// True in the default text, while every tutorial below starts as False.
        /// </summary>
        public bool ShowHelpOverlay { get; set; }

        /// <summary>
        /// Each tutorial flag records whether that tutorial has been completed.
        /// </summary>
        public bool TutorialGettingStartedComplete { get; set; }
        public bool TutorialBlockModeSingle { get; set; }
        public bool TutorialBlockModeExtrude { get; set; }
        public bool TutorialBlockModeBlockSet { get; set; }

        #endregion //Game Tutorials
        #endregion //External configs

        /// <summary>
        /// Default config used if local config file is missing.
        /// </summary>
        /// <returns>The configuration yaml string.</returns>
        public static string DefaultConfig()
        {
            // Inserts only CONFIG_VERSION. The keys after the divider line are the ones the game
            // edits, so their values here are only the first-run values.
            return $@"###########################################
ConfigVersion: {CONFIG_VERSION} # Don't change this line
###########################################

# The amount of database objects allowed to load per frame during 'fast' and 'slow' loading. Higher values will allow the world to load faster at the cost of frame rate.
LoadedDatabaseObjectsPerFrameFast: 3
LoadedDatabaseObjectsPerFrameSlow: 1

# The amount of database objects that must be queued for load in order to trigger 'fast' loading.
# While queued objects >= to this value, they will load at the 'LoadedDatabaseObjectsPerFrameFast' rate, else they will load at the 'LoadedDatabaseObjectsPerFrameSlow' rate.
# This allows the world to load faster when needed (e.g. joining and teleporting), and slower during general gameplay to prefer higher/smoother framerates.
DatabaseObjectsLoadQueueFastThreshold: 20

# The number of decompressed clusters to keep cached. Increasing this means more memory usage but lower CPU usage when making block changes.
DecompressedClusterCacheSize: 50

# How many network messages should be sent per second.
QueuedMessagesSentPerSecond: 200

# How many files should be checked for updates simultaneously, and how many file downloads should occur simultaneously, when downloading web assets.
SimultaneousWebFileUpdateChecks: 10
SimultaneousWebDownloads: 5

# How many seconds to wait before a web download timeouts.
WebDownloadTimeoutSeconds: 10

# The aniso level of textures created for voxels. Makes textures viewed at shallow angles sharper. 1 is 'none', 9 is 'high'.
VoxelTextureAnisoLevel: 8

#### --- These options are edited from the game, although you can change them here too if you know what you're doing. --- ####
FullscreenResolution: Max
FullScreen: False
UiScalePercent: 100
ChatFontSize: 14
MusicVolume: 100
SoundFxVolume: 100
MouseLookSensitivity: 1
MouseLookInvertY: False
ChatPosition: (212,92)
ChatSize: (409,178)
HotbarDimensions: (10,1)
InventoryPosition: (-26,8)
InventorySize: (522,672)
ShowHelpOverlay: True
TutorialGettingStartedComplete: False
TutorialBlockModeSingle: False
TutorialBlockModeExtrude: False
TutorialBlockModeBlockSet: False";
        }
    }
}
