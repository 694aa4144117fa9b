/*
 * Holds the master server's record of one running construct process: its port, lifecycle state,
 * player list, connection token and last ping time.
 */
using System;
using System.Diagnostics;

namespace MasterServer {
	public class ConstructInfo {

		public string Name;
		public int Port;
		public ConstructState State;
		public string[] Players { get; private set; }
		public int PlayerCount { get; private set; }
		public Process Process;
		public UInt64 ConnectionToken;
		public int MaxPlayers;
		public long LastPingTicks;

		public ConstructInfo(string name, int port, Process process, UInt64 connectionToken) {
			this.Name = name;
			this.Port = port;
			// New records start in Starting and change state only through SetReady and SetClosing.
			State = ConstructState.Starting;
			this.Process = process;
			this.ConnectionToken = connectionToken;
			// The ping clock starts at creation, measured in local-time DateTime ticks.
			LastPingTicks = DateTime.Now.Ticks;
		}

		public void SetReady() {
			State = ConstructState.Ready;
		}

		public void SetClosing() {
			State = ConstructState.Closing;
		}

		public void SetPlayers(string[] players) {
			this.Players = players;
			PlayerCount = players.Length;
		}

		public bool IsFull() {
			// A MaxPlayers of zero or less means no limit; with 8, eight players counts as full.
			// Players stays null until SetPlayers is called.
			return MaxPlayers > 0 && Players.Length >= MaxPlayers;
		}
	}
}
