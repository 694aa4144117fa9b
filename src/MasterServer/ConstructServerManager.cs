/*
 * Runs the master server's side of construct servers, one game process per construct name. A join
 * request either queues the player or starts a process with a free port and a random token; when
 * the process checks in with that token, every queued player is announced to it. Pings refresh a
 * per-construct timestamp that a periodic sweep checks, killing and removing silent constructs.
 * Every change to the set of constructs marks a cached, compressed listing as stale, and the
 * listing is rebuilt on its next read. Ports leave the pool when a process starts and return to it
 * when the construct is removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Timers;

namespace MasterServer
{
    /// <summary>
    /// Keeps track of construct processes, hands out their ports, queues players until a construct
    /// checks in and drops constructs that stop pinging. Nothing here takes a lock: the cleanup
    /// timer fires on a thread pool thread, but hands its check to the network update thread,
    /// which makes every other call here.
    /// </summary>
    public static class ConstructServerManager
	{
		public const string ConstructArg = "-construct:";
		public const string MasterPortArg = "-masterport:";
		public const string ConstructPortArg = "-constructport:";
		public const string ConnectionTokenArg = "-connectiontoken:";

		const bool EditorIsServer = false;

		/// <summary>
		/// Keyed without regard to case, so lookups here match whatever case the caller passes.
		/// </summary>
		static Dictionary<string, ConstructInfo> constructs;
		/// <summary>
		/// Free construct ports, popped when a process starts and pushed back when its construct is
		/// removed or its process fails to launch.
		/// </summary>
		static Stack<int> availablePorts;
		/// <summary>
		/// Uses the default case-sensitive comparer, which is why the public entry points
		/// lower-case construct names before touching it.
		/// </summary>
		static Dictionary<string, List<string>> playersWaitingForConstruct;
        
		/// <summary>
		/// Seconds without a ping before the cleanup sweep kills a construct.
		/// </summary>
		static float constructPingTimout;
		/// <summary>
		/// Scratch list reused by each sweep and cleared at its end.
		/// </summary>
		static List<string> constructsToClose;
		static Timer timer;

        static bool zippedConstructInfoDataIsDirty = true;
        static byte[] zippedConstructInfoData;
        /// <summary>
        /// DateTime.Now ticks taken when the listing was last rebuilt.
        /// </summary>
        public static long zippedConstructInfoLastUpdate { get; private set; }

		public static byte[] ZippedConstructInfoData
		{
			get
			{
				// The listing is rebuilt only on the first read after a change, so repeated reads
				// with no change between them return the same array.
				if (zippedConstructInfoDataIsDirty)
					RefreshZippedConstructInfoData();
				
				return zippedConstructInfoData;
			}
		}

		public static ushort ActiveConstructsCount
		{
			get
			{
				// Counts only constructs with at least one player, so a ready but empty construct
				// is not active.
				ushort count = 0;
				foreach (var c in constructs.Values)
				{
					if (c.PlayerCount > 0)
						count++;
				}
				return count;
			}
		}

		public static ushort OnlinePlayersCount
		{
			get
			{
				int count = 0;
				foreach (var c in constructs.Values)
					count += c.PlayerCount;

				// The int sum is cast to ushort, so a total above 65535 wraps around.
				return (ushort)count;
			}
		}

		public static void Initialise()
		{
		    constructs = new Dictionary<string, ConstructInfo> (StringComparer.OrdinalIgnoreCase);
			availablePorts = new Stack<int> ();
			playersWaitingForConstruct = new Dictionary<string, List<string>>();
		    constructsToClose = new List<string> ();
			timer = new Timer ();
			// Seconds become milliseconds and the int cast drops any fraction, e.g. 2.5 gives
			// 2500.
			timer.Interval = (int)(Config.ConfigFile.ConstructCheckupIntervalSeconds * 1000f);
			// The sweep is queued onto the network update thread rather than run on the timer's
			// thread, so it never runs alongside other calls that change these collections.
			timer.Elapsed += (source, e) => Network.QueueUpdate(() => CloseUnresponsiveConstructs(source, e));
			constructPingTimout = Config.ConfigFile.ConstructPingTimeout;
			SetupAvailablePorts ();
		}

		public static void StartConstructCleanup()
		{
			timer.Enabled = true;
		}

		static void DebugSetup()
		{
		}

		public static ConstructInfo GetConstructInfoReadOnly(string constructName)
		{
			ConstructInfo info;
			// Returns null when no construct of that name is tracked.
			constructs.TryGetValue (constructName, out info);
			return info;
		}

        public static void SetConstructMaxPlayers(string constructName, int maxPlayers)
        {
			var info = GetConstructInfoReadOnly (constructName);

			if (info == null)
				Logger.LogError (string.Format("Expecing to find construct \"{0}\", but cannot get it from the ConstructServerManager! Cannot update MaxPlayers!", constructName));
			else
				info.MaxPlayers = maxPlayers;
        }

		public static void SetConstructPlayers(string constructName, string[] players)
		{
			ConstructInfo info;
			if (constructs.TryGetValue (constructName, out info))
			{
				info.SetPlayers (players);
				// Player lists are part of the listing, so it must be rebuilt.
				MarkZippedConstructInfoDataAsDirty ();
			}
		}

        public static void MarkZippedConstructInfoDataAsDirty()
        {
            zippedConstructInfoDataIsDirty = true;
        }

        private static void RefreshZippedConstructInfoData()
        {
            List<NetBase.ConstructInfoData> infoData = new List<NetBase.ConstructInfoData>();
            var stickiedDic = Config.ConfigFile.StickiedConstructsDic;

            // Add active constructs
            foreach (var c in constructs)
            {
                // Running constructs that are not in the configured listing are left out of the
                // listing.
                if (!Config.ListedServerConstructs.Servers.Contains(c.Key))
                    continue;

                infoData.Add(new NetBase.ConstructInfoData()
                {
                    Name = c.Key,
                    Players = c.Value.Players,
                    MaxPlayers = (ushort)c.Value.MaxPlayers,
                    StickyOrder = stickiedDic.ContainsKey (c.Key) ? stickiedDic[c.Key] : (short)0
                });
            }

            // Compared without regard to case, so a listed name whose case differs from a running
            // construct's name is not added a second time.
            var existingConstructs = new HashSet<string>(constructs.Values.Select(c => c.Name), StringComparer.OrdinalIgnoreCase);

            // Add remaining constructs through the listing
            foreach (var name in Config.ListedServerConstructs.Servers)
            {
                if (existingConstructs.Contains(name))
                    continue;

                // Listed constructs with no process get null players and zero max players, so
                // clients still see them while offline.
                infoData.Add(new NetBase.ConstructInfoData()
                {
                    Name = name,
                    Players = null,
                    MaxPlayers = 0,
                    StickyOrder = stickiedDic.ContainsKey (name) ? stickiedDic[name] : (short)0
                });
            }

            zippedConstructInfoData = EncodeConstructInfoToZippedBytes(infoData.ToArray());
            zippedConstructInfoDataIsDirty = false;
            zippedConstructInfoLastUpdate = DateTime.Now.Ticks;
        }

		static byte[] EncodeConstructInfoToZippedBytes(NetBase.ConstructInfoData[] data)
		{
			byte[] byteData;
			// The array is serialised with the binary formatter and then zipped at level 7.
			BinaryFormatter binFormatter = CrossAssemblyBinaryFormatter.Get();
			using (MemoryStream ms = new MemoryStream())
			{
				binFormatter.Serialize(ms, data);
				byteData = ms.ToArray();
			}

			return Compression.ZipEncodeByteArray(byteData, Ionic.Zlib.CompressionLevel.Level7);
		}

		public static void StartAdmitPlayerToConstruct(string playerName, string targetConstruct)
		{
			// Lower-cased so the wait-list key matches the one that check-in, shutdown and cleanup
			// use later.
			targetConstruct = targetConstruct.ToLower();

			ConstructInfo info;
			if (constructs.TryGetValue(targetConstruct, out info))
			{
				// Construct is already starting, so register that this player is waiting for it
				if (info.State == ConstructState.Starting)
				{
					Logger.LogVerbose("Construct already starting. Registering player as waiting.");
					RegisterPlayerAsWaitingForConstruct(playerName, targetConstruct);
				}
				// Construct is ready, so send it Expected Player msg and continue
				else if (info.State == ConstructState.Ready)
				{
					Logger.LogVerbose("Construct is already active and ready. Sending expected login notification to construct.");
					SendExpectedLoginToConstruct(playerName, info);
				}
				else if (info.State == ConstructState.Closing)
				{
					// A closing construct is not restarted here; OnConstructShutDown restarts it
					// when it finds players still waiting.
					Logger.LogVerbose("Construct is closing. Registering player as waiting.");
					RegisterPlayerAsWaitingForConstruct(playerName, targetConstruct);
				}
			}
			// Construct is currently OFFLINE, so register that this player is waiting for it and start the construct
			else
			{
				Logger.LogVerbose("Construct is offline. Starting it up.");
				// Codes from StartConstruct: 1 started, 2 already tracked, 3 no free port, 4
				// process could not be launched.
				int startConstructError = StartConstruct(targetConstruct);
				// On success, player will have to wait for construct to start up and send back that it's ready
				if (startConstructError == 1)
				{
					Logger.LogVerbose("Construct process started. Registering playing as waiting.");
					RegisterPlayerAsWaitingForConstruct(playerName, targetConstruct);
				}
				else
				{
					// Player needs to be notified that this construct couldn't be started
					if (startConstructError == 3)
					{
						// Takes the player off any wait list before the connection is dropped.
						PlayerDisconnected(playerName);
						Network.DisconnectPlayerWithReason (playerName, NetBase.ConnectionDeclinedMsg.Reason.ServerConstructLimitReached);
					}
					else if (startConstructError == 4)
					{
						Logger.LogWarning("Warning! Construct Server process could not be started!");
						PlayerDisconnected(playerName);
						Network.DisconnectPlayerWithReason (playerName, NetBase.ConnectionDeclinedMsg.Reason.ServerError);
					}
					else if (startConstructError == 2)
					{
						Logger.LogWarning("Warning! Unexpected logical outcome on server when trying to start an offline construct.");
						PlayerDisconnected(playerName);
						Network.DisconnectPlayerWithReason (playerName, NetBase.ConnectionDeclinedMsg.Reason.ServerError);
					}
				}
			}
		}

		public static void PlayerDisconnected(string playerName)
		{
			string constructWithNoPlayers = null;

			// Removes the player from every wait list that holds it. constructWithNoPlayers keeps
			// the key of the last list this empties, and only that entry is removed after the
			// loop, because the dictionary cannot be changed while it is being enumerated.
			foreach (var pair in playersWaitingForConstruct)
			{
				if (pair.Value.Contains (playerName))
				{
					pair.Value.Remove (playerName);

					if (pair.Value.Count == 0)
						constructWithNoPlayers = pair.Key;
				}
			}

			if (constructWithNoPlayers != null)
				playersWaitingForConstruct.Remove (constructWithNoPlayers);
		}

        public static void DisconnectPlayersWaitingForConstructWithReason(string constructName, NetBase.ConnectionDeclinedMsg.Reason reason)
        {
            constructName = constructName.ToLower();

            List<string> players;
            if (playersWaitingForConstruct.TryGetValue(constructName, out players))
            {
                foreach (var p in players)
                    Network.DisconnectPlayerWithReason (p, reason);
              
                // The list is cleared, but its key stays in the dictionary.
                playersWaitingForConstruct[constructName].Clear();
            }
        }

		static void RegisterPlayerAsWaitingForConstruct(string playerName, string constructName)
		{
			// Creates the list on first use, and skips the player if already queued, so the same
			// request made twice queues the player once.
			if (!playersWaitingForConstruct.ContainsKey (constructName))
				playersWaitingForConstruct.Add (constructName, new List<string>());

			if (!playersWaitingForConstruct[constructName].Contains (playerName))
				playersWaitingForConstruct[constructName].Add (playerName);
		}

		public static bool OnConstructCheckIn(string constructName, ulong connectionToken)
		{
			constructName = constructName.ToLower();

			ConstructInfo info;
			if (!constructs.TryGetValue (constructName, out info))
			{
				Logger.LogVerbose (string.Format("Construct \"{0}\" is not expected. Disconnecting.", constructName));
				return false;
			}

			// The token must be the one StartConstruct passed to this process on its command line.
			if (connectionToken != info.ConnectionToken)
			{
				Logger.LogVerbose (string.Format("Connection token \"{0}\"doesn't match for construct {1}. Disconnecting.", 
					connectionToken, constructName));
				return false;
			}

			Logger.LogVerbose(string.Format("Cosntruct \"{0}\" has successfully checked in.", constructName));
            
            // Send the construct a public listing state
            Network.ServerSendPublicListingStateToConstruct(constructName);

			info.SetReady();
			            
			// Handle players that are waiting for this construct
            List<string> waitingPlayers;
            if (playersWaitingForConstruct.TryGetValue(constructName, out waitingPlayers))
            {
                // Each waiting player gets a fresh token. The list is then removed, so later joins
                // take the Ready branch and are announced directly.
                foreach (var name in waitingPlayers)
                    SendExpectedLoginToConstruct(name, info);
                playersWaitingForConstruct.Remove(constructName);
            }

			MarkZippedConstructInfoDataAsDirty ();
			return true;
		}

		public static void OnConstructUnsuccessfulCheckin(string constructName)
		{
			constructName = constructName.ToLower();
		}

		public static void OnConstructShutDown(string constructName)
		{
			constructName = constructName.ToLower();
			// Removed first, which returns the port to the pool and ensures StartConstruct does
			// not return 2 for this name.
			RemoveConstruct (constructName);

			// Players still waiting keep waiting for the construct to start again.
			List<string> waitingPlayers;
			// The process is restarted only if someone is still waiting. If the restart fails, the
			// waiting players are dropped with a matching reason.
			if (playersWaitingForConstruct.TryGetValue (constructName, out waitingPlayers) && waitingPlayers.Count > 0)
			{
				int startConstructError = StartConstruct (constructName);
				if (startConstructError == 1)
				{
					// Success: wait for construct to start up
				}
				else if (startConstructError == 3)
				{
					DisconnectPlayersWaitingForConstructWithReason (constructName, 
						NetBase.ConnectionDeclinedMsg.Reason.ServerConstructLimitReached);
				}
				else if (startConstructError == 4)
				{
					Logger.LogWarning("Warning! Construct Server process could not be started!");
					DisconnectPlayersWaitingForConstructWithReason (constructName, 
						NetBase.ConnectionDeclinedMsg.Reason.ServerError);
				}
				else if (startConstructError == 2)
				{
					Logger.LogWarning("Warning! Unexpected logical outcome on server when trying to start an offline construct.");
					DisconnectPlayersWaitingForConstructWithReason (constructName, 
						NetBase.ConnectionDeclinedMsg.Reason.ServerError);
				}
			}
		}

		public static void OnConstructPingReceived(string constructName)
		{
			constructName = constructName.ToLower();
			ConstructInfo info;
			if (constructs.TryGetValue (constructName, out info))
			{
				// Read by CloseUnresponsiveConstructs, which measures the time since this stamp.
				info.LastPingTicks = DateTime.Now.Ticks;
			}
		}

		static void SendExpectedLoginToConstruct(string playerName, ConstructInfo info)
		{
            // Each expected player gets its own token from Network, which sends it to the
            // construct along with the player name.
            ulong playerToken = Network.GetConnectionToken();
            Network.ServerSendExpectedPlayerMessageToConstruct(info.Name, playerName, playerToken);
		}

        private static bool ConstructIsRunningAndReady(string constructName)
        {
            ConstructInfo info;
            if (constructs.TryGetValue(constructName, out info))
            {
                return info.State == ConstructState.Ready;
            }

            return false;
        }

		private static int StartConstruct(string constructName) // returns 1 = ok, 2 = failed, 3 = construct limit reached, 4= exe not found/process couldn't start
        {
            // A tracked name means a process already exists in some state, so no second one is
            // started.
            if (constructs.ContainsKey(constructName))
                return 2;

            int port;
            
            if (!TryGetAvailablePort(out port))
                return 3;

			// Passed to the process and stored in ConstructInfo; OnConstructCheckIn compares the
			// two.
			ulong connectionToken = Network.GetConnectionToken();
			var process = StartConstructProcess (constructName, port, connectionToken);
			if (process == null)
			{
				// Returns the popped port to the pool so a failed launch does not use it up.
				availablePorts.Push (port);
				return 4;
			}

			ConstructInfo info = new ConstructInfo (constructName, port, process, connectionToken);
			constructs.Add (constructName, info);
			MarkZippedConstructInfoDataAsDirty ();

            return 1;
        }

		private static Process StartConstructProcess(string constructName, int port, ulong connectionToken)
		{
			Debug.Assert(!constructs.ContainsKey(constructName));
			if (constructs.ContainsKey (constructName))
				return null;

			// The construct executable is expected directly under Config.RootPath.
			string filePath = Config.RootPath + "Calmerio.exe";

			if (!File.Exists(filePath))
			{
				Logger.LogError(string.Format("Trying to start construct at \"{0}\" but file cannot be found.", filePath));
				return null;
			}

			ProcessStartInfo processInfo = new ProcessStartInfo(filePath);
			// With DisplayConstructServer off and a construct named forest, this gives: -server
			// -batchmode -nographics "-construct:forest" -masterport:M -constructport:P
			// -connectiontoken:T. The quotes keep names with spaces in one argument.
			processInfo.Arguments = string.Format ("-server{0} \"{1}{2}\" {3}{4} {5}{6} {7}{8}", 
				Config.ConfigFile.DisplayConstructServer ? "" : " -batchmode -nographics",
				ConstructArg, EscapeQuotedArgument(constructName),
				MasterPortArg, Config.ConfigFile.MasterServerConstructPort,
				ConstructPortArg, port,
				ConnectionTokenArg, connectionToken);

			// Launches the executable directly rather than through the shell; a launch failure
			// surfaces as the Win32Exception caught below.
			processInfo.UseShellExecute = false; 

			try
			{
				return Process.Start(processInfo);
			}
			catch (System.ComponentModel.Win32Exception ex)
			{
				Logger.LogError(string.Format("Construct server at \"{0}\" could not be started: {1}", filePath, ex.Message));
				return null;
			}
		}

		/// <summary>
		/// Escapes the name for use inside a quoted Windows command-line argument. Backslashes
		/// before a quote are doubled and one more is added to escape the quote, so a\"b becomes
		/// a\\\"b. Backslashes elsewhere stay as they are. Trailing backslashes are doubled, so the
		/// closing quote added by the caller stays a real quote: a\ becomes a\\.
		/// </summary>
		private static string EscapeQuotedArgument(string value)
		{
			var sb = new StringBuilder();
			int backslashes = 0;
			foreach (char ch in value)
			{
				if (ch == '\\')
				{
					backslashes++;
					continue;
				}
				if (ch == '"')
					sb.Append('\\', backslashes * 2 + 1);
				else
					sb.Append('\\', backslashes);
				sb.Append(ch);
				backslashes = 0;
			}
			sb.Append('\\', backslashes * 2);
			return sb.ToString();
		}

		static void CloseUnresponsiveConstructs(System.Object source, ElapsedEventArgs e)
		{
			// Names are collected first and killed afterwards, because KillConstructProcess
			// removes entries from constructs, which cannot change while it is being enumerated.
			// For example, with a 30 second timeout, a construct last pinged 45 seconds ago is
			// killed.
			foreach (var c in constructs.Values)
			{
				if (TimeSpan.FromTicks (DateTime.Now.Ticks - c.LastPingTicks).TotalSeconds > constructPingTimout)
				{
					Logger.LogWarning(string.Format("No pings received recently from Constuct \"{0}\" for {1} seconds (timeout is {2}sec). It is being force closed. ", 
						c.Name, TimeSpan.FromTicks (DateTime.Now.Ticks - c.LastPingTicks).TotalSeconds, constructPingTimout));
					constructsToClose.Add (c.Name);
				}
			}

			foreach (var name in constructsToClose)
				KillConstructProcess (name);

			if(constructsToClose.Count > 0)
				MarkZippedConstructInfoDataAsDirty ();

			constructsToClose.Clear ();
		}

		static void KillConstructProcess(string constructName)
		{
			var process = constructs[constructName].Process;
			// A process that has already exited is not killed again, but its construct is still
			// cleaned up below.
			if (!process.HasExited)
				process.Kill ();

			// Waiting players are told the construct timed out, and then the construct is removed,
			// which frees its port.
			DisconnectPlayersWaitingForConstructWithReason (constructName, 
				NetBase.ConnectionDeclinedMsg.Reason.ConstructTimedOut);
			RemoveConstruct (constructName);
		}

		static void RemoveConstruct(string constructName)
		{
			// The name must be tracked, because the indexer throws KeyNotFoundException otherwise.
			availablePorts.Push(constructs[constructName].Port);
            constructs.Remove(constructName);
			MarkZippedConstructInfoDataAsDirty ();
		}

		static void SetupAvailablePorts()
		{
			// Pushed from last to first so the first port pops first. For example, a range of 7000
			// to 7002 hands out 7000, then 7001, then 7002.
			for (int i = Config.ConfigFile.LastAssignedConstructPort;i >= Config.ConfigFile.FirstAssignedConstructPort; i--)
				availablePorts.Push(i);
		}

		static bool TryGetAvailablePort(out int port)
		{
			if (availablePorts.Count == 0)
			{
				// -1 is returned when the pool is empty, and StartConstruct turns that into code
				// 3.
				port = -1;
				return false;
			}

			port = availablePorts.Pop();
			return true;
		}

		static bool TryGetAssignedConstructPort(string constructName, out int port)
		{
			ConstructInfo info;
			if (!constructs.TryGetValue (constructName, out info))
			{
				port = 0;
				return false;
			}

			port = info.Port;
			return true;
		}
	}
}
