// Stand-in for the Sharkbite.Irc client library that IrcChat.cs was written against; no registry
// serves it. A small IRC client over TCP (RFC 2812) with the members IrcChat calls.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Sharkbite.Irc
{
	public delegate void RegisteredEventHandler();
	public delegate void JoinEventHandler(UserInfo user, string channel);
	public delegate void PartEventHandler(UserInfo user, string channel, string reason);
	public delegate void PublicMessageEventHandler(UserInfo user, string channel, string message);
	public delegate void PrivateMessageEventHandler(UserInfo user, string message);
	public delegate void QuitEventHandler(UserInfo user, string reason);
	public delegate void ErrorMessageEventHandler(ReplyCode code, string message);
	public delegate void DisconnectedEventHandler();

	public class ConnectionArgs
	{
		public string Nick;
		public string Hostname;
		public int Port = 6667;

		public ConnectionArgs(string nick, string hostname)
		{
			Nick = nick;
			Hostname = hostname;
		}
	}

	/// <summary>
	/// The sender of a line, from its prefix "nick!user@host".
	/// </summary>
	public class UserInfo
	{
		public string Nick { get; private set; }

		public UserInfo(string prefix)
		{
			int bang = prefix.IndexOf('!');
			Nick = bang < 0 ? prefix : prefix.Substring(0, bang);
		}
	}

	public class Listener
	{
		public event RegisteredEventHandler OnRegistered;
		public event JoinEventHandler OnJoin;
		public event PartEventHandler OnPart;
		public event PublicMessageEventHandler OnPublic;
		public event PrivateMessageEventHandler OnPrivate;
		public event QuitEventHandler OnQuit;
		public event ErrorMessageEventHandler OnError;
		public event DisconnectedEventHandler OnDisconnected;

		/// <summary>
		/// Splits a line into its prefix, command and parameters, the last of which may follow
		/// " :" and hold spaces, then raises the event for it.
		/// </summary>
		internal void Parse(string line, Sender sender)
		{
			string prefix = "";
			if (line.StartsWith(":"))
			{
				int space = line.IndexOf(' ');
				if (space < 0)
					return;
				prefix = line.Substring(1, space - 1);
				line = line.Substring(space + 1);
			}
			string trailing = null;
			int colon = line.IndexOf(" :");
			if (colon >= 0)
			{
				trailing = line.Substring(colon + 2);
				line = line.Substring(0, colon);
			}
			var parts = new System.Collections.Generic.List<string>(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
			if (parts.Count == 0)
				return;
			string command = parts[0].ToUpperInvariant();
			if (trailing != null)
				parts.Add(trailing);
			string Param(int i) => i < parts.Count ? parts[i] : "";
			var user = new UserInfo(prefix);

			int numeric;
			if (command == "PING")
				sender.Raw("PONG :" + Param(1));
			else if (command == "001")
				OnRegistered?.Invoke();
			else if (command == "JOIN")
				OnJoin?.Invoke(user, Param(1));
			else if (command == "PART")
				OnPart?.Invoke(user, Param(1), Param(2));
			else if (command == "QUIT")
				OnQuit?.Invoke(user, Param(1));
			else if (command == "PRIVMSG" && (Param(1).StartsWith("#") || Param(1).StartsWith("&")))
				OnPublic?.Invoke(user, Param(1), Param(2));
			else if (command == "PRIVMSG")
				OnPrivate?.Invoke(user, Param(2));
			else if (int.TryParse(command, out numeric) && numeric >= 400 && numeric < 600)
				OnError?.Invoke((ReplyCode)numeric, string.Join(" ", parts.GetRange(2, Math.Max(0, parts.Count - 2))));
		}

		internal void RaiseDisconnected()
		{
			OnDisconnected?.Invoke();
		}
	}

	public class Sender
	{
		private TextWriter writer;

		internal Sender(TextWriter writer)
		{
			this.writer = writer;
		}

		public void Join(string channel)
		{
			Raw("JOIN " + channel);
		}

		public void Part(string channel)
		{
			Raw("PART " + channel);
		}

		public void Part(string reason, string[] channels)
		{
			Raw("PART " + string.Join(",", channels) + " :" + reason);
		}

		public void PublicMessage(string channel, string message)
		{
			PrivateMessage(channel, message);
		}

		/// <summary>
		/// Text over several lines goes as one message a line.
		/// </summary>
		public void PrivateMessage(string target, string message)
		{
			string[] lines = (message ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
			if (lines.Length == 0)
				throw new ArgumentException("An IRC message cannot be empty.");
			foreach (var line in lines)
				Raw("PRIVMSG " + target + " :" + line);
		}

		/// <summary>
		/// Sends one line as it is.
		/// </summary>
		public void Raw(string line)
		{
			lock (this)
			{
				writer.Write(line + "\r\n");
				writer.Flush();
			}
		}
	}

	public class Connection
	{
		public Listener Listener { get; private set; }
		public Sender Sender { get; private set; }
		public bool Connected { get; private set; }

		private ConnectionArgs args;
		private TcpClient client;

		/// <param name="enableCtcp">Not offered by this stand-in.</param>
		/// <param name="enableDcc">Not offered by this stand-in.</param>
		public Connection(ConnectionArgs args, bool enableCtcp, bool enableDcc)
		{
			this.args = args;
			Listener = new Listener();
		}

		/// <summary>
		/// Opens the socket and registers; replies are read on a thread of their own.
		/// </summary>
		public void Connect()
		{
			client = new TcpClient(args.Hostname, args.Port);
			var stream = client.GetStream();
			Sender = new Sender(new StreamWriter(stream, new UTF8Encoding(false)));
			var reader = new StreamReader(stream, new UTF8Encoding(false));
			Connected = true;
			Sender.Raw("NICK " + args.Nick);
			Sender.Raw("USER " + args.Nick + " 0 * :" + args.Nick);
			new Thread(() => ReadLines(reader)).Start();
		}

		public void Disconnect(string reason)
		{
			try
			{
				Sender.Raw("QUIT :" + reason);
			}
			catch (IOException)
			{
			}
			client.Close();
		}

		private void ReadLines(StreamReader reader)
		{
			try
			{
				string line;
				while ((line = reader.ReadLine()) != null)
					Listener.Parse(line, Sender);
			}
			catch (Exception e) when (e is IOException || e is ObjectDisposedException)
			{
			}
			Connected = false;
			client.Close();
			Listener.RaiseDisconnected();
		}
	}
}
