/*
 * Wraps one IRC server connection and republishes its traffic as this class's events. Initialise
 * must run once first, since it creates the shared connections set and ignored error codes that
 * every instance uses. The constructor only builds the connection, and Connect or ConnectAsync
 * attaches listeners and connects. The server's registration callback then sets registered and
 * joins queued channels, and channels gains a name only when the server reports this nick joining
 * it. Commands starting with '/' travel through Messenger.Global to OnSendCommandHandler, which
 * writes its outcome into cmdResult for SendMessage to read.
 */
using System;
using System.Collections.Generic;
using Sharkbite.Irc;

public class IrcChat {
	/// <summary>
	/// Filled in by OnSendCommandHandler; it describes only the most recent command.
	/// </summary>
	public class CommandResult {
		public bool WasSuccessful;
		public string ErrorMsg;
	}

	#region public API
	public delegate void ConnectionEstablishedHandler(string server);
	public event ConnectionEstablishedHandler OnConnectionEstablished;

	public delegate void ThisClientJoinedChannelHandler(string server, string channel);
	public event ThisClientJoinedChannelHandler OnThisClientJoinedChannel;

	public delegate void ThisClientLeftChannelHandler(string server, string channel);
	public event ThisClientLeftChannelHandler OnThisClientLeftChannel;

	public delegate void OtherUserJoinedChannelHandler(string server, string channel, string nick);
	public event OtherUserJoinedChannelHandler OnOtherUserJoinedChannel;
	
	public delegate void OtherUserLeftChannelHandler(string server, string channel, string nick, string reason);
	public event OtherUserLeftChannelHandler OnOtherUserLeftChannel;

	public delegate void PlayerChannelQuitHandler(string server, string user, string channel, string reason);
	
	public delegate void PublicMessageHandler(string server, string user, string channel, string msg);
	public event PublicMessageHandler OnPublicMessage;

	public delegate void PrivateMessageHandler(string server, string user, string msg);
	public event PrivateMessageHandler OnPrivateMessage;
	/// <summary>
	/// Raised by SendPrivateMessage with the recipient nick in the user slot, after a /m message is
	/// handed to the connection.
	/// </summary>
	public event PrivateMessageHandler OnPrivateMessageOutbound;

	public delegate void PlayerServerQuitHandler(string server, string user, string reason);
	public event PlayerServerQuitHandler OnPlayerServerQuit;
	
	public delegate void ErrorHandler(string server, string errorMsg);
	public event ErrorHandler OnError;

	public delegate void ServerDisconnectHandler(string server);
	public event ServerDisconnectHandler OnServerDisconnect;
	#endregion
	
	/// <summary>
	/// Every instance whose Connect succeeded, shared across threads and guarded by locking the set
	/// itself. Connect adds to it, Disconnect removes from it and DisconnectAll snapshots it.
	/// </summary>
	private static HashSet<IrcChat> connections;
	/// <summary>
	/// Numeric reply codes taken from IrcIgnoredError, which OnErrorHandler drops.
	/// </summary>
	private static HashSet<int> ignoredErrorCodes;

	public string Address { get; private set; }
	public int Port { get; private set; }
	public string Nick { get; private set; }
	public bool IsConnected {
		get {
			return connection.Connected;
		}
	}
	public string ServerName { get; private set; }

	private Connection connection;
	private List<string> pendingChannels;
	private HashSet<string> channels;
	/// <summary>
	/// One result object is reused by every command that SendMessage posts, so each command
	/// overwrites the outcome of the previous one.
	/// </summary>
	private CommandResult cmdResult;

	public static void Initialise() {
		connections = new HashSet<IrcChat>();
		PrepareIgnoredErrors();
	}

	private static void PrepareIgnoredErrors() {
		ignoredErrorCodes = new HashSet<int>();
		foreach (IrcIgnoredError code in Enum.GetValues(typeof(IrcIgnoredError))) {
			ignoredErrorCodes.Add((int)code);
		}
	}

	public IrcChat(string server, int port, string nick) {
		this.pendingChannels = new List<string>();
		this.channels = new HashSet<string>();
		this.cmdResult = new CommandResult();

		Address = server;
		Port = port;
		Nick = nick;
		
		// ServerName, in the form host:port, is the first argument passed to every event.
		ServerName = string.Format("{0}:{1}", server, port);

		CreateConnection();
	}

	/// <summary>
	/// Set by the registration callback and cleared on disconnect; joining and leaving are refused
	/// while it is false.
	/// </summary>
	private bool registered = false;

	private void RegisterListeners() {
		connection.Listener.OnRegistered += OnRegisteredHandler;
		connection.Listener.OnJoin += OnJoinHandler;
		connection.Listener.OnPublic += OnPublicHandler;
		connection.Listener.OnPrivate += OnPrivateHandler;
		connection.Listener.OnPart += OnPartHandler;
		connection.Listener.OnQuit += OnQuitHandler;
		connection.Listener.OnError += OnErrorHandler;
		connection.Listener.OnDisconnected += OnDisconnectedHandler;
		// This global command listener is added and removed alongside the connection listeners, so
		// the two lists must stay matched.
		Messenger.Global.AddListener<string, CommandResult>(Msg.SendCommand, OnSendCommandHandler);
	}

	private void UnregisterListeners() {
		connection.Listener.OnRegistered -= OnRegisteredHandler;
		connection.Listener.OnJoin -= OnJoinHandler;
		connection.Listener.OnPublic -= OnPublicHandler;
		connection.Listener.OnPrivate -= OnPrivateHandler;
		connection.Listener.OnPart -= OnPartHandler;
		connection.Listener.OnQuit -= OnQuitHandler;
		connection.Listener.OnError -= OnErrorHandler;
		connection.Listener.OnDisconnected -= OnDisconnectedHandler;
		Messenger.Global.RemoveListener<string, CommandResult>(Msg.SendCommand, OnSendCommandHandler);
	}

	private void CreateConnection() {
		ConnectionArgs args = new ConnectionArgs(Nick, Address);
		args.Port = Port;
		connection = new Connection(args, false, false);
	}

	// Begin connecting to the IRC server on a different thread.
	// We are trying to attempt to connect to IRC as soon as possible
	// without lagging the game up when the user first presses play.
	public void ConnectAsync() {
		// Returns at once; the result shows only through OnConnectionEstablished or
		// OnServerDisconnect, because Connect's return value is discarded on the new thread.
		new System.Threading.Thread(() => Connect()).Start();
	}

	// Connect to the IRC network. The connection process is likely to take
	// a few seconds and needs to be finished before we can join channels.
	public bool Connect() {
		try {
			// Listeners go on before connecting so that the registration and join callbacks are
			// caught. On failure, Disconnect finds the connection closed and takes them off again.
			RegisterListeners();
			connection.Connect();
			// Locked because DisconnectAll may read the set from another thread while ConnectAsync
			// runs this.
			lock (connections) connections.Add(this);
			Logger.LogVerbose(string.Format("IRC connection to server \"{0}\" established.", Address), true);
		}
		catch (Exception e) {
			Logger.LogVerbose(string.Format("Error during connection process to server \"{0}:{1}\".", Address, Port), true);
			Logger.LogVerbose(e.Message, true);
			Disconnect("Error connecting");
			if (OnServerDisconnect != null) OnServerDisconnect(ServerName);
			return false;
		}
		return true;
	}

	public void JoinChannelWhenReady(string channel) {
		string validChannel;
		if (!TryValidateChannelName(channel, out validChannel)) {
			Logger.LogWarningPrivate(string.Format("Cannot join channel because channel name {0} is invalid.", channel));
			return;
		}

		// The queue holds normalised names, so "lobby" and "#lobby" count as one entry.
		if (pendingChannels.Contains(validChannel)) {
			return;
		}

		pendingChannels.Add(validChannel);

		// If we've already connected, start joining the channel right now.
		if (registered) {
			JoinChannelNow(validChannel);
		}
	}

	// Joins an irc channel and returns whether successful.
	public bool JoinChannelNow(string channel) {
		// Only sends the JOIN. channels is updated later by OnJoinHandler, so true means the
		// request was sent, not that the channel was joined.
		if (!registered) return false;
		
		string validChannel;
		if (!TryValidateChannelName(channel, out validChannel)) {
			Logger.LogVerbosePrivate(string.Format("Cannot join channel because channel name {0} is invalid.", channel));
			return false;
		}

		try {
			connection.Sender.Join(validChannel);	
		}
		catch (Exception) {
			Logger.LogVerbosePrivate(string.Format("Cannot join channel because channel name {0} is invalid.", channel));
			return false;
		}
		return true;
	}

	// Leaves an irc channel and returns whether successful.
	public bool LeaveChannel(string channel, string reason) {
		if (!registered) return false;
		
		string validChannel;
		if (!TryValidateChannelName(channel, out validChannel)) {
			Logger.LogWarningPrivate(string.Format("Cannot leave channel because channel name {0} is invalid.", channel));
			return false;
		}
		try {
			// Removal happens here, not in OnPartHandler, so channels changes as soon as the PART
			// is sent.
			connection.Sender.Part(reason, new string[]{ validChannel });
		} catch (Exception e) {
			Logger.LogError(string.Format("Error leaving channel \"{0}\" on server \"{1}\": {2}", validChannel, Address, e.Message), true);
			return false;
		}
		channels.Remove(validChannel);

		return true;
	}
	// Leaves an irc channel and returns whether successful.
	public bool LeaveChannel(string channel) {
		if (!registered) return false;
		
		string validChannel;
		if (!TryValidateChannelName(channel, out validChannel)) {
			Logger.LogWarningPrivate(string.Format("Cannot leave channel because channel name {0} is invalid.", channel));
			return false;
		}
		
		try {
			connection.Sender.Part(validChannel);
		}
		catch (Exception e) {
			Logger.LogError(string.Format("Error leaving channel \"{0}\" on server \"{1}\": {2}", validChannel, Address, e.Message), true);
			return false;
		}
		channels.Remove(validChannel);
		
		return true;
	}

	// Sends a message to a channel, or the server if cmd starts with "/"
	public IrcMsgStatus SendMessage(string channel, string msg, out string error) {
		// A leading '/' skips all channel checks: the command is posted to Msg.SendCommand and its
		// outcome is read from cmdResult right after Post.
		if (msg.StartsWith("/")) {
			// messages starting with a / are commands
			Messenger.Global.Post(Msg.SendCommand, msg, cmdResult);
			error = cmdResult.WasSuccessful ? null : cmdResult.ErrorMsg;
			return cmdResult.WasSuccessful ? IrcMsgStatus.SuccessfulCommand : IrcMsgStatus.Error;
		}
		
		string validChannel;
		if (!TryValidateChannelName(channel, out validChannel)) {
			error = string.Format("Cannot send IRC message because channel name {0} is invalid.", channel);
			Logger.LogWarningPrivate(error);
			return IrcMsgStatus.Error;
		}

		// Refused until the server has confirmed the join, since channels fills only from
		// OnJoinHandler.
		if (!channels.Contains(validChannel)) {
			error = string.Format("Cannot send message to channel {0} because server is not in that channel.", validChannel);
			Logger.LogVerbosePrivate(error);
			return IrcMsgStatus.Error;
		}

		try {
			connection.Sender.PublicMessage(validChannel, msg);
		}
		catch (ArgumentException e) {
			error = "Cannot send IRC message: " + e.Message;
			Logger.LogWarningPrivate(error);
			return IrcMsgStatus.Error;
		}

		error = null;
		return IrcMsgStatus.SuccessfulMessage;
	}

	public static void DisconnectAll(string reason) {
		List<IrcChat> connectionsToDisconect = new List<IrcChat>();
		// Copies the set under the lock and disconnects outside it, because Disconnect removes
		// from connections and a HashSet cannot change while it is being enumerated.
		lock (connections) {
			foreach (var connection in connections) {
				connectionsToDisconect.Add(connection);
			}
		}

		foreach (var irc in connectionsToDisconect) {
			irc.Disconnect(reason);	
		}
	}

	// Disconnects from the network
	public void Disconnect(string reason) {
		if (connection.Connected) {
			Logger.LogVerbose("Disconnect Called with reason: " + reason, true);
			// Iterates over a copy because each successful LeaveChannel removes from channels.
			foreach (var channel in new List<string>(channels)) {
				LeaveChannel(channel, "quit");
			}
			connection.Disconnect(reason);
			lock (connections) connections.Remove(this);
		} else {
			// Reached when the connection never opened, as after a failed Connect; on a live
			// connection, OnDisconnectedHandler removes the listeners instead.
			UnregisterListeners();
		}
	}

	private void JoinPendingChannels() {
		foreach (string channel in pendingChannels) {
			JoinChannelNow(channel);
		}
	}

	// Sends a private message.
	// Expects command as a single string of the command: example "m PlayerName Hello World"
	private bool SendPrivateMessage(string cmd, out string error) {
		// Receives the command without its '/'. The word between the first two spaces is the nick
		// and the rest is the text, so "m Player2 hi there" gives nick "Player2" and message "hi
		// there".
		cmd = cmd.Trim();

		int spaces = 0;
		for (int i = 0; i < cmd.Length; i++) {
			if (cmd[i] == ' ') spaces++;
		}
		if (spaces < 2) {
			error = "Invalid command. It is used like this: /m PlayerName Hello";
			return false;
		}

		int indexOfFirstSpace = cmd.IndexOf(' ');
		int indexOfSecondSpace = cmd.IndexOf(' ', indexOfFirstSpace+1);

		string toNick = cmd.Substring(indexOfFirstSpace+1, indexOfSecondSpace-indexOfFirstSpace-1);
		string msg = cmd.Substring(indexOfSecondSpace+1);

		connection.Sender.PrivateMessage(toNick, msg);
		if (OnPrivateMessageOutbound != null) OnPrivateMessageOutbound(ServerName, toNick, msg);
		error = null;
		return true;
	}

	public bool IsInChannel(string channel) {
		string validChannel;
		if (!TryValidateChannelName(channel, out validChannel)) {
			return false;
		}

		return channels.Contains(validChannel);
	}

	private bool TryValidateChannelName(string channel, out string validChannel) {
		if (channel.Length == 0) {
			validChannel = null;
			return false;
		}
		
		// Hashes are required for channel names
		if (channel[0] != '#') {
			// For example, "lobby" becomes "#lobby", and a name that already starts with '#' is
			// kept as it is.
			channel = "#" + channel;
		}
		validChannel = channel;
		return true;
	}

	private void OnRegisteredHandler() {
		// Set before joining, because JoinChannelNow refuses while registered is false. If a
		// subscriber or a join throws, the exception is logged and the remaining joins are
		// skipped.
		registered = true;
		try {
			if (OnConnectionEstablished != null) {
				OnConnectionEstablished(ServerName);
			}

			JoinPendingChannels();
		}
		catch (Exception e) {
			Logger.LogError(string.Format("Error in OnRegistered() for server \"{0}\". Disconnecting. ErrorMsg: {1}", Address, e.Message), true);
		}
	}

	private void OnJoinHandler(UserInfo user, string channel) {
		// Only this client's own joins add to channels, and the name is stored as the server sent
		// it.
		if (user.Nick == this.Nick) {
			this.channels.Add(channel);
			if (OnThisClientJoinedChannel != null)
				OnThisClientJoinedChannel(ServerName, channel);
		}
		else {
			if (OnOtherUserJoinedChannel != null) {
				OnOtherUserJoinedChannel(ServerName, channel, user.Nick);
			}
		}
	}

	private void OnPartHandler(UserInfo user, string channel, string reason) {
		if (user.Nick == this.Nick) {
			if (OnThisClientLeftChannel != null)
				OnThisClientLeftChannel(ServerName, channel);
		}
		else {
			if (OnOtherUserLeftChannel != null) {
				OnOtherUserLeftChannel(ServerName, channel, user.Nick, reason);
			}
		}
	}

	private void OnPublicHandler(UserInfo user, string channel, string message) {
		if (OnPublicMessage != null) {
			OnPublicMessage(ServerName, user.Nick, channel, message);
		}
	}

	private void OnPrivateHandler(UserInfo user, string message) {
		if (OnPrivateMessage != null) {
			OnPrivateMessage(ServerName, user.Nick, message);
		}
	}

	private void OnQuitHandler(UserInfo user, string reason) {
		if (OnPlayerServerQuit != null) {
			OnPlayerServerQuit(ServerName, user.Nick, reason);
		}
	}

	private void OnErrorHandler(ReplyCode code, string message) {
		if (ignoredErrorCodes.Contains((int)code)) {
			return;
		}

		Logger.LogVerbose(string.Format("IRC received on \"{0}\": {1}: {2}.", this.Address, code, message), true);
		if (OnError != null) {
			OnError(ServerName, 
							string.Format("{0}: {1}.", code, message));
		}
	}

	// Handles a command posted by SendMessage: "/m NICK TEXT" is a private message, anything else
	// goes to the IRC server as it is, without its '/'.
	private void OnSendCommandHandler(string cmd, CommandResult result) {
		string error = null;
		// Strips the '/' kept by SendMessage, so "/m Player2 hi" becomes a private message and
		// "/nick Other" is sent raw as "nick Other".
		cmd = cmd.Substring(1);
		try {
			if (cmd.StartsWith("m ")) {
				result.WasSuccessful = SendPrivateMessage(cmd, out error);
			} else {
				connection.Sender.Raw(cmd);
				result.WasSuccessful = true;
			}
		}
		catch (Exception e) {
			error = e.Message;
			result.WasSuccessful = false;
		}
		result.ErrorMsg = error;
	}

	private void OnDisconnectedHandler() {
		// Clearing registered makes later join and leave calls return false until the next
		// registration.
		registered = false;
		UnregisterListeners();
		Logger.LogPrivate(string.Format("IRC: Connection to server \"{0}\" has been closed.", Address));
		if (OnServerDisconnect != null) OnServerDisconnect(ServerName);
	}
}

/// <summary>
/// Returned by SendMessage: SuccessfulCommand for a '/' command that worked, SuccessfulMessage for
/// a sent channel message, and Error otherwise, with the reason in its out parameter.
/// </summary>
public enum IrcMsgStatus {
	SuccessfulCommand,
	SuccessfulMessage,
	Error
}

/// <summary>
/// IRC error numerics (RFC 2812) that an ordinary start on the local IRC server raises and that
/// mean nothing to the server.
/// </summary>
public enum IrcIgnoredError {
	ERR_NOMOTD = 422
}
