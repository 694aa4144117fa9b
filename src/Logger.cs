/*
 * Writes messages to the console, colour-coded by severity, and optionally mirrors them to IRC
 * channels through Server.Irc. Standard, warning and error messages go to both the main channel
 * and the detailed log channel, while verbose ones go only to the detailed channel. IRC mirroring
 * stays off until SetIRCLoggingEnabled(true) is called. Initialise reads the channel names from
 * Config.ConfigFile, so the config must be loaded before it. The Private variants write to the
 * console only.
 */
using System;
using MasterServer;

public static class Logger {
	public enum LogType : short {
		Standard = 1,
		Verbose = 2,
		Warning = 3,
		Error = 4
	}


	static bool ircLoggingEnabled = false;
	static string ircLogChannel = null;
	static string ircLogVerboseChannel = null;

	/// <summary>
	/// Compile-time switch; while it is true, verbose messages are always printed.
	/// </summary>
	const bool VERBOSE_LOG = true;

	const string IRC_SEND_FAILED = "Failed to send message via IRC.";

	public static void Initialise() {
		ircLogChannel = Config.ConfigFile.ServerChannel;
		ircLogVerboseChannel = Config.ConfigFile.ServerDetailedLogChannel;
	}

	public static void SetIRCLoggingEnabled(bool enabled) {
		Logger.ircLoggingEnabled = enabled;
	}

	public static void LogPrivate(string msg) {
		Log(msg, false);
	}
	public static void LogVerbosePrivate(string msg) {
		LogVerbose(msg, false);
	}
	public static void LogWarningPrivate(string msg) {
		LogWarning(msg, false);
	}
	public static void LogErrorPrivate(string msg) {
		LogError(msg, false);
	}

	public static void Log(string msg, bool logToIRC = true) {
		Console.ForegroundColor = ConsoleColor.White;
		Console.WriteLine(msg);
		Console.ResetColor();

		if (ircLoggingEnabled && logToIRC) {
			// A failed send is reported with LogPrivate, which never goes to IRC, so an IRC
			// failure cannot trigger another send.
			if(Server.Irc.SendMessage(ircLogChannel, msg, out var status) == IrcMsgStatus.Error) { LogPrivate(IRC_SEND_FAILED); }
			if(Server.Irc.SendMessage(ircLogVerboseChannel, msg, out var status2) == IrcMsgStatus.Error) { LogPrivate(IRC_SEND_FAILED); }
		}
	}

	public static void LogVerbose(string msg, string tag, bool logToIRC = true) {
		if (!VERBOSE_LOG) { return; }

		Console.WriteLine(msg);
		if (ircLoggingEnabled && logToIRC) {
			if(Server.Irc.SendMessage(ircLogVerboseChannel, msg, out var status) == IrcMsgStatus.Error) { LogPrivate(IRC_SEND_FAILED); };
		}
	}

	public static void LogVerbose(string msg, bool logToIRC = true) {
		if (!VERBOSE_LOG) { return; }

		Console.WriteLine(msg);
		if (ircLoggingEnabled && logToIRC) {
			if(Server.Irc.SendMessage(ircLogVerboseChannel, msg, out var status) == IrcMsgStatus.Error) { LogPrivate(IRC_SEND_FAILED); };
		}
	}

	/// <summary>
	/// Always console-only, even when IRC logging is on.
	/// </summary>
	public static void LogVerboseIf(bool condition, string msg) {
		if(condition) {
			LogVerbose(msg, false);
		}
	}

	public static void LogWarning(string msg, bool logToIRC = true) {
		// The prefix is added before both the console write and the IRC sends, so both outputs
		// show it.
		msg = "WARNING: " + msg;

		Console.ForegroundColor = ConsoleColor.Yellow;
		Console.WriteLine(msg);
		Console.ResetColor();

		if (ircLoggingEnabled && logToIRC) {
			if(Server.Irc.SendMessage(ircLogChannel, msg, out var status) == IrcMsgStatus.Error) { LogPrivate(IRC_SEND_FAILED); };
			if(Server.Irc.SendMessage(ircLogVerboseChannel, msg, out var status2) == IrcMsgStatus.Error) { LogPrivate(IRC_SEND_FAILED); };
		}
	}

	public static void LogError(string msg, bool logToIRC = true) {
		msg = "ERROR: " + msg;

		Console.ForegroundColor = ConsoleColor.Red;
		Console.WriteLine(msg);
		Console.ResetColor();

		if (ircLoggingEnabled && logToIRC) {
			if(Server.Irc.SendMessage(ircLogChannel, msg, out var status) == IrcMsgStatus.Error) { LogPrivate(IRC_SEND_FAILED); }
			if(Server.Irc.SendMessage(ircLogVerboseChannel, msg, out var status2) == IrcMsgStatus.Error) { LogPrivate(IRC_SEND_FAILED); }
		}
	}

	
}
