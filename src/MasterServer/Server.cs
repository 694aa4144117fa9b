/*
 * Entry point of the master server. It reads the root path argument, loads configuration, checks
 * the port settings, initialises the static subsystems, then starts or adopts a local IRC server
 * process (unless an external one is configured) and connects to it. The network servers do not
 * start from Main: they start from the IRC join callback, once this client is in both the server
 * channel and the detailed log channel. A console close or Ctrl+C stops the IRC process and closes
 * the network, and Restart relaunches the executable with the same arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Net.Sockets;
using MasterServer;
using System.Diagnostics;
using System.Security.Cryptography;

namespace MasterServer
{
    using SD = System.Diagnostics;

    public static class Server
    {
        public static IrcChat Irc { get; private set; }
        public static IRCCommands IrcCommands { get; private set; }

        /// <summary>
        /// Root directory of installation. Should end in '/'
        /// </summary>
        public static string RootPath { get; private set; }

        /// <summary>
        /// Holds the IRC process whether it was started here or found already running, so shutdown
        /// can also stop a process this instance did not launch.
        /// </summary>
        private static SD.Process IrcServerProcess;

        public const bool DEBUG = false;

        /// <summary>
        /// Milliseconds to wait for the IRC process to exit on its own before it is killed.
        /// </summary>
        private const int IRC_SERVER_PROCESS_CLOSE_TIMEOUT = 1000;

        /// <summary>
        /// Defaults applied by SetDefaultPorts when the configured ports conflict. CheckPorts
        /// treats the construct range 19603 to 19650 as inclusive.
        /// </summary>
        private const int DEFAULT_MASTER_SERVER_PLAYER_PORT = 19600;
        private const int DEFAULT_MASTER_SERVER_CONSTRUCT_PORT = 19601;
        private const int DEFAULT_IRC_CHAT_SERVER_PORT = 19602;
        private const int DEFAULT_FIRST_ASSIGNED_CONSTRUCT_PORT = 19603;
        private const int DEFAULT_LAST_ASSIGNED_CONSTRUCT_PORT = 19650;

        /// <summary>
        /// The argument is lower-cased before matching against this prefix, and the rest of the
        /// argument becomes RootPath. For example, -rootpath:C:/game gives C:/game/.
        /// </summary>
        public const string ROOT_PATH_ARG = "-rootpath:";
        
        /// <summary>
        /// Each failure logs and returns, and the finally block then waits for input so the console
        /// stays open. This also happens after a fatal exception, which is logged but not rethrown.
        /// The two IRC failures additionally kill the IRC process and wait for a key before the
        /// finally's own read.
        /// </summary>
        public static void Main(string[] args)
        {
            try
            {
                Logger.Log($"Calmerio Server v{VersionConfig.CalmerioVersion}");

                // Register this callback on console close event; elsewhere Ctrl+C stands for it
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    handler = new ConsoleEventDelegate(ConsoleEventCallback);
                    SetConsoleCtrlHandler(handler, true);
                }
                else
                {
                    // Ctrl+C is mapped to 2 because that is the only event type the callback acts
                    // on, so it takes the same close path.
                    Console.CancelKeyPress += (sender, e) => ConsoleEventCallback(2);
                }

                // Arguments are processed before Config.Initialise, and both config files must
                // load before ports are checked or subsystems initialised.
                ProcessComandLineArguments(args);
                Config.Initialise();

                if (!Config.LoadConfigMasterServer())
                {
                    Logger.LogError("Master Server cannot load! You must fix the ConfigMasterServer file. Delete it to have a new copy created.");
                    return;
                }
                if (!Config.LoadListedServerConstructs())
                {
                    Logger.LogError("Master Server cannot load! You must fix the ListedServerConstructs file. You can delete it, but then no constructs will be publicly listed.");
                    return;
                }

                // Runs before StaticInitialisation and the network start, so any port reset to
                // defaults is in place before they run.
                CheckPorts();
                
                StaticInitialisation();
                
                if (!PrepareIrcServer())
                {
                    Logger.LogError("Failed to start IRC Server.");
                    KillIrcServerProcess();
                    Console.ReadKey();
                    return;
                }
                
                if (!JoinIrcServerChannels())
                {
                    Logger.LogError("Could not connect to IRC server.");
                    KillIrcServerProcess();
                    Console.ReadKey();
                    return;
                }
            }
            catch (Exception e)
            {
                FatalExceptionHandler(e);
            }
            finally
            {
                Console.Read();
            }
        }

        /// <summary>
        /// Restarts the currently executing instance.
        /// </summary>
        public static void Restart()
        {
            Network.Shutdown();

            // Get current executing assembly path
            string path = Assembly.GetExecutingAssembly().Location;

            SD.Process restart = new SD.Process();

            restart.StartInfo.FileName = path;
            // Skip(1) drops the executable path. Each remaining argument is wrapped in double
            // quotes so arguments with spaces survive the rejoin; for example, -rootpath:C:/my
            // game becomes "-rootpath:C:/my game". Environment.Exit(0) then ends this instance
            // right after the new one starts.
            var commandLines = Environment.GetCommandLineArgs().Skip(1).ToList();

            if (commandLines.Any())
            {
                for (int i = 0; i < commandLines.Count; i++)
                {
                    commandLines[i] = "\"" + commandLines[i] + "\"";
                }

                restart.StartInfo.Arguments = string.Join(" ", commandLines);
            }

            // Start...
            restart.Start();

            // ... and quit running instance.
            Environment.Exit(0);
        }

        /// <summary>
        /// Takes object so that non-Exception values are handled too, by wrapping them in
        /// NotSupportedException. Only the message and the stack trace are logged.
        /// </summary>
        private static void FatalExceptionHandler(object exceptionObject)
        {
            var e = exceptionObject as System.Exception;
            if (e == null)
            {
                e = new System.NotSupportedException("Unhandled exception doesn't derive from System.Exception: " + exceptionObject.ToString());
            }
            Logger.LogError(e.Message);
            
            Logger.Log(e.StackTrace);
        }

        /// <summary>
        /// Only the root path argument is recognised; other arguments are ignored. If it appears
        /// more than once, the last one wins, and a trailing '/' is added when missing.
        /// </summary>
        private static void ProcessComandLineArguments(string[] args)
        {
            foreach (var arg in args)
            {
                if (arg.ToLower().StartsWith(ROOT_PATH_ARG))
                {
                    RootPath = arg.Substring(ROOT_PATH_ARG.Length, arg.Length - ROOT_PATH_ARG.Length);
                    if (!RootPath.EndsWith("/"))
                    {
                        RootPath += "/";
                    }
                }
            }
        }

        /// <summary>
        /// For type 2 it stops the IRC process, closes the network and returns true, marking the
        /// event as handled for Windows. Any other type returns false.
        /// </summary>
        private static bool ConsoleEventCallback(int eventType)
        {
            if (eventType == 2)
            {
                Logger.Log("Closing.");
                KillIrcServerProcess();
                Network.CloseAll();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Called from the IRC join callback, not from Main. DoUpdates runs on its own foreground
        /// thread, which keeps the process alive independently of Main.
        /// </summary>
        private static void StartServer()
        {
            Network.StartConstructServer();
            Network.StartPlayerServer();
            ConstructServerManager.StartConstructCleanup();

            Thread updateThread = new Thread(() => MasterServer.Network.DoUpdates());
            updateThread.Start();
        }

        /// <summary>
        /// Resets the master and construct ports only; the IRC chat port is left unchanged.
        /// </summary>
        private static void SetDefaultPorts()
        {
            var config = Config.ConfigFile;
            config.MasterServerPlayerPort = DEFAULT_MASTER_SERVER_PLAYER_PORT;
            config.MasterServerConstructPort = DEFAULT_MASTER_SERVER_CONSTRUCT_PORT;
            config.FirstAssignedConstructPort = DEFAULT_FIRST_ASSIGNED_CONSTRUCT_PORT;
            config.LastAssignedConstructPort = DEFAULT_LAST_ASSIGNED_CONSTRUCT_PORT;
        }

        /// <summary>
        /// Rules are tested in order, and the first one violated resets all ports. For example,
        /// player 19600, construct 19601 and a construct range of 19600 to 19650 fail the
        /// player-port-in-range rule. Only these four conflicts are checked.
        /// </summary>
        private static void CheckPorts()
        {
            var config = Config.ConfigFile;
            if (config.LastAssignedConstructPort < config.FirstAssignedConstructPort)
            {
                Logger.LogError("The specified last construct port is lower than the first construct port! Using defaults for all ports!");
                SetDefaultPorts();
            }
            else if (config.MasterServerPlayerPort == config.MasterServerConstructPort)
            {
                Logger.LogError("The specified master server player port and master server construct port are the same. Using defaults for all ports!");
                SetDefaultPorts();
            }
            else if (config.MasterServerPlayerPort >= config.FirstAssignedConstructPort &&
                config.MasterServerPlayerPort <= config.LastAssignedConstructPort)
            {
                Logger.LogError("The specified master server player port is within the range of the assigned construct ports! Using defaults for all ports!");
                SetDefaultPorts();
            }
            else if (config.MasterServerConstructPort >= config.FirstAssignedConstructPort &&
                config.MasterServerConstructPort <= config.LastAssignedConstructPort)
            {
                Logger.LogError("The specified master server construct port is within the range of the assigned construct ports! Using defaults for all ports!");
                SetDefaultPorts();
            }
        }
        
        /// <summary>
        /// Returns true without doing anything when an external server is configured. Otherwise it
        /// can regenerate the config, then either adopts the single running process with the
        /// configured name, fails when several are running, or starts the executable and waits for
        /// the process to appear.
        /// </summary>
        private static bool PrepareIrcServer()
        {
            if (Config.ConfigFile.UseExternalIRCServer)
            {
                return true;
            }

            if (Config.ConfigFile.IRCUsePlxsysConfig)
            {
                if (!ResourceManager.CreateIRCConfigFile())
                {
                    return false;
                }
            }

            string serverPath = Config.RootPath + Config.ConfigFile.IRCServerPath;
            if (!File.Exists(serverPath))
            {
                Logger.LogError($"Could not find file at \"{serverPath}\".");
                return false;
            }

            string ircProcessName = Config.ConfigFile.IRCServerProcessName;

            SD.Process[] ircProcess = SD.Process.GetProcessesByName(ircProcessName);
            if (ircProcess.Length == 1)
            {
                Logger.LogVerbose($"Process \"{ ircProcessName }\" already running.");
                IrcServerProcess = ircProcess[0];
            }
            else
            {
                if (ircProcess.Length > 1)
                {
                    Logger.LogError($"Found {ircProcess.Length} running processes when searching for IRC server process name \"{ircProcessName}\". Something is wrong. Quitting.");
                    return false;
                }

                Logger.LogVerbose($"Running \"{serverPath}\".{Environment.NewLine}Waiting for IRC server process \"{ircProcessName}\" to start...");

                StartIrcServerProcess(serverPath);

                int timeOut = 0;
                // Polls every 50 ms, up to 200 times (about 10 seconds), before giving up.
                ircProcess = SD.Process.GetProcessesByName(ircProcessName);
                while (ircProcess.Length == 0)
                {
                    if (timeOut == 200)
                    {
                        Logger.LogError($"Process \"{ircProcessName}\" didn't start as expected... quitting.");
                        return false;
                    }
                    Thread.Sleep(50);
                    ircProcess = SD.Process.GetProcessesByName(ircProcessName);
                    timeOut++;
                }
            }
            return true;
        }

        private static bool JoinIrcServerChannels()
        {
            string ircServerAddress;
            int ircPort;

            if (Config.ConfigFile.UseExternalIRCServer)
            {
                ircServerAddress = Config.ConfigFile.ExternalIRCServerAddress;
                ircPort = Config.ConfigFile.ExternalIRCServerPort;
            }
            else
            {
                ircServerAddress = "127.0.0.1";
                ircPort = Config.ConfigFile.IRCChatServerPort;
            }

            Irc = new IrcChat(
                ircServerAddress,
                ircPort,
                Config.ConfigFile.ServerNick);
            Irc.OnConnectionEstablished += OnIrcConnect;
            Irc.OnThisClientJoinedChannel += OnServerJoinedIrcChannel;
            IrcCommands = new IRCCommands();

            Logger.LogVerbose($"IRC connecting to server \"{ircServerAddress}:{ircPort}\"...");

            if (!Irc.Connect())
            {
                return false;
            }

            Irc.JoinChannelWhenReady(Config.ConfigFile.ServerChannel);
            Irc.JoinChannelWhenReady(Config.ConfigFile.ServerDetailedLogChannel);

            int timeOut = 0;
            while (!Irc.IsConnected)
            {
                if (timeOut == 200)
                {
                    Logger.LogError($"IRC timed out connecting to \"{ircServerAddress}:{ircPort}\"...");
                    return false;
                }
                Thread.Sleep(50);
                timeOut++;
            }
            return true;
        }

        /// <summary>
        /// Runs the configured on-connect commands, each prefixed with '/', but only when the
        /// reported "address:port" matches this client's address and port. A failed command is
        /// logged and the remaining commands still run.
        /// </summary>
        private static void OnIrcConnect(string server)
        {
            var s = server.Split(':');
            if (s[0] == Irc.Address
                && (Int32.Parse(s[1]) == Irc.Port))
            {
                if (Config.ConfigFile.OnConnectCommands != null)
                {
                    foreach (var com in Config.ConfigFile.OnConnectCommands)
                    {
                        if (Irc.SendMessage(null, "/" + com, out string error) == IrcMsgStatus.Error)
                        {
                            Logger.LogError($"On-connect command \"{com}\" failed: {error}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fires on each channel join. IRC logging is enabled and the servers are started only once
        /// both configured channels have been joined.
        /// </summary>
        private static void OnServerJoinedIrcChannel(string server, string channel)
        {
            if (Irc.IsInChannel(Config.ConfigFile.ServerChannel) &&
                Irc.IsInChannel(Config.ConfigFile.ServerDetailedLogChannel))
            {
                Logger.SetIRCLoggingEnabled(true);
                StartServer();
            }
        }

        #region Shutdown Callback

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetConsoleCtrlHandler(ConsoleEventDelegate callback, bool add);
        private delegate bool ConsoleEventDelegate(int eventType);
        private static ConsoleEventDelegate handler; // Need this so it doesn't get garbage collected


        #endregion // Shutdown Callback


        #region IRC Server Process

        /// <summary>
        /// The working directory is set to the executable's own folder.
        /// </summary>
        private static void StartIrcServerProcess(string path)
        {
            ProcessStartInfo ircProcessInfo = new ProcessStartInfo(path);
            ircProcessInfo.WorkingDirectory = Path.GetDirectoryName(path);
            IrcServerProcess = SD.Process.Start(ircProcessInfo);
        }

        /// <summary>
        /// Gives the process up to IRC_SERVER_PROCESS_CLOSE_TIMEOUT ms to exit, then kills it.
        /// Nothing happens when no process is held or it has already exited.
        /// </summary>
        private static void KillIrcServerProcess()
        {
            if (IrcServerProcess != null && !IrcServerProcess.HasExited)
            {
                if (!IrcServerProcess.WaitForExit(IRC_SERVER_PROCESS_CLOSE_TIMEOUT))
                {
                    IrcServerProcess.Kill();
                }
            }
        }

        #endregion // IRC Server Process

        private static void StaticInitialisation()
        {
            ConstructServerManager.Initialise();
            Network.Initialise();
            IrcChat.Initialise();
            Logger.Initialise();
        }
    }
}
