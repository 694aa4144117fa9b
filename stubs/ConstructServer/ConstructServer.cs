// Stand-in for the game's construct server, which is not rebuilt here. The master server starts it
// as it starts the real one; it checks in with its token, keeps pinging, confirms each expected
// player and shuts itself down when nobody is coming. No game client can reach it here, so an
// expected login lapses. Its timings are ConfigConstructServer's defaults.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MasterServer;
using NetBase;
using ResourceDefinition;

public static class ConstructServer
{
    // The stand-in's own player limit, reported to the master server.
    const ushort MaxPlayers = 20;

    static string name;
    static int constructPort;
    static ulong connectionToken;
    static ConfigConstructServer config;
    static NetworkStream master;
    static readonly object sendLock = new object();
    // Expected players and when their logins lapse.
    static readonly Dictionary<string, DateTime> expected = new Dictionary<string, DateTime>();
    static DateTime idleSince = DateTime.UtcNow;
    // It has no database, so its start time stands for the database's creation time.
    static readonly long dbCreateTimeUtcTicks = DateTime.UtcNow.Ticks;
    static volatile bool connected = true;

    public static int Main(string[] args)
    {
        name = Arg(args, ConstructServerManager.ConstructArg);
        int masterPort = int.Parse(Arg(args, ConstructServerManager.MasterPortArg));
        constructPort = int.Parse(Arg(args, ConstructServerManager.ConstructPortArg));
        connectionToken = ulong.Parse(Arg(args, ConstructServerManager.ConnectionTokenArg));
        YamlUtils.TryLoadYAMLFileFromText(ConfigConstructServer.DefaultConfig(), out config);

        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, masterPort);
        master = client.GetStream();
        new Thread(ReceiveMessages) { IsBackground = true }.Start();
        Send(MessageType.ConstructLoginRequest, new ConstructLoginRequestMsg(name, connectionToken, MaxPlayers));

        DateTime nextPing = DateTime.UtcNow.AddSeconds(config.MasterServerPingIntervalSeconds);
        while (connected)
        {
            Thread.Sleep(100);
            DateTime now = DateTime.UtcNow;
            if (now >= nextPing)
            {
                Send(MessageType.ConstructPing, null);
                nextPing = now.AddSeconds(config.MasterServerPingIntervalSeconds);
            }
            lock (expected)
            {
                foreach (var player in expected.Where(p => p.Value <= now).Select(p => p.Key).ToList())
                {
                    expected.Remove(player);
                    idleSince = now;
                    Console.WriteLine($"[{name}] Expected login of \"{player}\" has lapsed.");
                }
                if (expected.Count == 0 && (now - idleSince).TotalSeconds >= config.ShutdownWaitSeconds)
                {
                    Send(MessageType.HasShutDown, new HasShutDownMsg(name));
                    Console.WriteLine($"[{name}] No players. Shutting down.");
                    client.Close();
                    return 0;
                }
            }
        }
        Console.WriteLine($"[{name}] Lost the master server. Shutting down.");
        return 1;
    }

    static string Arg(string[] args, string prefix)
    {
        return args.First(a => a.StartsWith(prefix)).Substring(prefix.Length);
    }

    // Each message goes with its length first, as ServerTerminal frames them.
    static void Send(MessageType type, MessageBase msg)
    {
        byte[] body = msg == null ? MessageComposer.Serialize((short)type) : MessageComposer.Serialize((short)type, msg);
        lock (sendLock)
        {
            master.Write(BitConverter.GetBytes(body.Length), 0, 4);
            master.Write(body, 0, body.Length);
        }
    }

    static void ReceiveMessages()
    {
        try
        {
            var sizeBytes = new byte[4];
            while (ReadFully(sizeBytes))
            {
                var body = new byte[BitConverter.ToInt32(sizeBytes, 0)];
                if (!ReadFully(body))
                    break;
                MessageComposer.Deserialize(body, out short type, out MessageBase msg);
                OnMessage((MessageType)type, msg);
            }
        }
        catch (IOException)
        {
        }
        connected = false;
    }

    static bool ReadFully(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = master.Read(buffer, read, buffer.Length - read);
            if (n == 0)
                return false;
            read += n;
        }
        return true;
    }

    static void OnMessage(MessageType type, MessageBase msg)
    {
        switch (type)
        {
            // The listing state is the master server's answer to a successful check-in.
            case MessageType.PublicListingUpdate:
                Send(MessageType.ConnectedPlayersUpdate, new ConnectedPlayersUpdateMsg(new string[0]));
                Send(MessageType.ConstructMaxPlayersUpdate, ConstructMaxPlayersUpdateMsg.I.WithValues(MaxPlayers));
                Send(MessageType.LogToMasterServer, new LogToMasterServerMsg($"Construct server started on port {constructPort}.", Logger.LogType.Standard));
                break;
            case MessageType.PlayerLoginExpected:
                var login = (PlayerLoginExpectedMsg)msg;
                lock (expected)
                {
                    expected[login.PlayerName] = DateTime.UtcNow.AddSeconds(config.WaitForExpectedPlayerLoginSeconds);
                }
                Send(MessageType.PlayerLoginExpectedConfirmed, new PlayerLoginExpectedConfirmedMsg(login.PlayerName, constructPort, login.ConnectionToken, dbCreateTimeUtcTicks));
                break;
            case MessageType.ConnectionDeclined:
                Console.WriteLine($"[{name}] Declined by the master server: {((ConnectionDeclinedMsg)msg).ReasonFeedback}");
                connected = false;
                break;
        }
    }
}
