/*
 * Starts whole master server processes to check start-up and control: first-run defaults, IRC
 * logging, an external or a local IRC server, config version and port checks, admin commands over
 * IRC, and shutdown on Ctrl+C. Fixture classes bring up a server for their tests, while
 * ConfigTests, AdminCommandTests and ConsoleCloseTests start their own TestServer and dispose it
 * at the end of each test. Most checks read the server's log through WaitFor, whose results tests
 * also compare to prove the order of lines.
 */
using System;
using System.IO;
using System.Linq;
using NetBase;
using Xunit;

/// <summary>
/// A first run: no config, so the defaults, the local IRC server and the default ports.
/// </summary>
public sealed class FirstRunServer : ServerFixture
{
    public FirstRunServer() : base(new TestServer(rootPathArgument: false))
    {
    }
}

public class StartUpTests : ServerTests<FirstRunServer>
{
    public StartUpTests(FirstRunServer fixture) : base(fixture)
    {
    }

    [Fact]
    public void FirstRunWritesDefaultsAndContentFolders()
    {
        // The written config must equal the default text exactly.
        Assert.Equal(ResourceDefinition.ConfigMasterServer.DefaultConfig(), File.ReadAllText(server.Root + "ConfigMasterServer.txt"));
        Assert.True(File.Exists(server.Root + "ListedServerConstructs.txt"));
        Assert.True(Directory.Exists(server.Root + "Content/Constructs"));
        Assert.True(Directory.Exists(server.Root + "Content/Resources"));
    }

    [Fact]
    public void LogLinesReachBothChannels()
    {
        using (var user = new IrcUser(server.IrcPort, "reader"))
        {
            user.Send("JOIN #PlxsysServer,#PlxsysServerLog");
            // 366 ends a join's names list, so waiting for it on the log channel means both joins
            // are done before the message below.
            user.WaitFor(" 366 ", "#PlxsysServerLog");
            // A private message without a command is refused with a standard log line.
            user.Send("PRIVMSG PlxsysServer :hello");
            string first = user.WaitFor("PRIVMSG #PlxsysServer", "Invalid command received");
            string second = user.WaitFor("PRIVMSG #PlxsysServer", "Invalid command received");
            // The channel filter also matches #PlxsysServerLog, so the two lines are the message
            // in each channel; NotEqual shows two distinct lines arrived.
            Assert.NotEqual(first, second);
        }
    }

    [Fact]
    public void ExternalIrcServerIsUsedInsteadOfALocalOne()
    {
        using (var external = new TestServer(c =>
        {
            // Points the new server at the fixture's IRC server, with its own nick and channels so
            // the two servers don't collide there.
            c = TestServer.Set(c, "UseExternalIRCServer", "True");
            c = TestServer.Set(c, "ExternalIRCServerPort", server.IrcPort);
            c = TestServer.Set(c, "ServerNick", "OtherServer");
            c = TestServer.Set(c, "ServerChannel", "OtherChannel");
            return TestServer.Set(c, "ServerDetailedLogChannel", "OtherLog");
        }))
        {
            external.WaitFor("listening for players", 60);
            Assert.Contains(external.Output, l => l.Contains($"IRC connecting to server \"127.0.0.1:{server.IrcPort}\""));
            // No line containing "Running" and no IRC config file show the local IRC server was
            // never set up.
            Assert.DoesNotContain(external.Output, l => l.Contains("Running"));
            Assert.False(File.Exists(external.Root + "InspIRCd/conf/inspircd.conf"));
            using (var user = new IrcUser(server.IrcPort, "watcher3"))
            {
                user.Send("WHOIS OtherServer");
                // 319 lists the channels a nick is in, here the two configured ones.
                user.WaitFor(" 319 ", "#OtherChannel", "#OtherLog");
            }
        }
    }
}

/// <summary>
/// The local IRC server on a port of its own, with an admin of its own.
/// </summary>
public sealed class LocalIrcServer : ServerFixture
{
    public LocalIrcServer() : base(new TestServer(c =>
        {
            // The external port is set apart from the chat port, so the tests show the local
            // server uses IRCChatServerPort.
            c = TestServer.Set(c, "ExternalIRCServerPort", TestServer.Get(c, "IRCChatServerPort") + 50);
            c = TestServer.Set(c, "IRCAdminName", "Ada Lane");
            c = TestServer.Set(c, "IRCAdminNickName", "ada");
            return TestServer.Set(c, "IRCAdminEmail", "ada@example.org");
        }))
    {
    }
}

public class LocalIrcTests : ServerTests<LocalIrcServer>
{
    public LocalIrcTests(LocalIrcServer fixture) : base(fixture)
    {
    }

    [Fact]
    public void LocalIrcServerIsStartedFromTheTemplateAndBothChannelsAreJoinedBeforeThePortsOpen()
    {
        string ircConfig = File.ReadAllText(server.Root + "InspIRCd/conf/inspircd.conf");
        Assert.Contains($"port=\"{server.IrcPort}\"", ircConfig);
        // The admin values from the config are filled into the IRC server's config.
        Assert.Contains("<admin name=\"Ada Lane\" nick=\"ada\" email=\"ada@example.org\">", ircConfig);
        Assert.Contains("network=\"PlxsysServer\"", ircConfig);
        // Exactly one IRC daemon runs with this server's config.
        Assert.Single(TestServer.Pids(server.Root + "InspIRCd/conf/inspircd.conf").Values, l => l.Contains("/usr/sbin/inspircd"));

        using (var user = new IrcUser(server.IrcPort, "watcher"))
        {
            user.Send("WHOIS PlxsysServer");
            string channels = user.WaitFor(" 319 ");
            // A space is appended so "#PlxsysServer " matches that channel alone, not the start of
            // the log channel.
            Assert.Contains("#PlxsysServer ", channels + " ");
            Assert.Contains("#PlxsysServerLog", channels);
        }
        // Comparing WaitFor results shows the IRC connection came before either listening port
        // opened.
        Assert.True(server.WaitFor("IRC connection to server") < server.WaitFor("listening for constructs"));
        Assert.True(server.WaitFor("IRC connection to server") < server.WaitFor("listening for players"));
    }

    [Fact]
    public void LeavingAChannelWithAReasonLeavesIt()
    {
        IrcChat.Initialise();
        var irc = new IrcChat("127.0.0.1", server.IrcPort, "leaver");
        // The join is requested before connecting and happens once the connection is ready, hence
        // the polling below.
        irc.JoinChannelWhenReady("Lobby");
        Assert.True(irc.Connect());
        Assert.True(TestServer.Eventually(() => irc.IsInChannel("Lobby"), 30));
        Assert.True(irc.LeaveChannel("Lobby", "done"));
        // Membership is checked right after leaving, with no wait.
        Assert.False(irc.IsInChannel("Lobby"));
        irc.Disconnect("done");
    }

    [Fact]
    public void OnConnectCommandReachesTheIrcServer()
    {
        // The default command is "oper Server Server"; the external IRC server's port is not this one.
        using (var user = new IrcUser(server.IrcPort, "watcher2"))
        {
            user.Send("WHOIS PlxsysServer");
            // 313 marks an operator in a WHOIS reply, which the server becomes through its
            // on-connect command.
            user.WaitFor(" 313 ", "PlxsysServer");
        }
    }
}

public class ConfigTests
{
    [Fact]
    public void ConfigOfAnotherVersionIsBackedUpAndReplaced()
    {
        using (var server = new TestServer(c => c.Replace("ConfigVersion: 0.1", "ConfigVersion: 0.0")))
        {
            Assert.True(TestServer.Eventually(() => Directory.GetFiles(server.Root, "ConfigMasterServer Backup (v0.0) *.txt").Length == 1, 30));
            // 33 is the length of "ConfigMasterServer Backup (v0.0) ", so what remains is the
            // timestamp.
            string made = Path.GetFileNameWithoutExtension(Directory.GetFiles(server.Root, "ConfigMasterServer Backup *").Single()).Substring(33);
            // The backup time must lie within the minute before now.
            Assert.InRange(DateTime.Now - DateTime.ParseExact(made, "yyyy-MM-dd_HH-mm-ss", null), TimeSpan.Zero, TimeSpan.FromMinutes(1));
            // An IRC line means the server has got past loading its config.
            server.WaitFor("IRC");
            Assert.Equal(ResourceDefinition.ConfigMasterServer.DefaultConfig(), File.ReadAllText(server.Root + "ConfigMasterServer.txt"));
        }
    }

    [Theory]
    [InlineData("LastAssignedConstructPort", "FirstAssignedConstructPort", -1, "last construct port is lower")]
    [InlineData("MasterServerPlayerPort", "MasterServerConstructPort", 0, "player port and master server construct port are the same")]
    [InlineData("MasterServerPlayerPort", "FirstAssignedConstructPort", 1, "player port is within the range")]
    [InlineData("MasterServerConstructPort", "FirstAssignedConstructPort", 1, "construct port is within the range")]
    public void BadPortSettingsFallBackToTheDefaults(string key, string otherKey, int offset, string error)
    {
        // Each case sets one port from another: last = first - 1, player = construct port, or
        // player or construct port = first + 1, inside the range.
        using (var server = new TestServer(c => TestServer.Set(c, key, TestServer.Get(c, otherKey) + offset)))
        {
            // The error must be logged before the server listens, and it then listens on the
            // default player port.
            Assert.True(server.WaitFor(error) < server.WaitFor($"listening for players on port {TestServer.DefaultPlayerPort}.", 60));
            // The default construct port is one above the default player port.
            server.WaitFor($"listening for constructs on port {TestServer.DefaultPlayerPort + 1}.");
        }
    }
}

public class AdminCommandTests
{
    static TestServer StartWithAdmins()
    {
        // The second entry has an extra colon, which makes it an invalid admin setting.
        var server = new TestServer(c => c.Replace("Admins:", "Admins:\n- tester:secret\n- broken:a:b"));
        server.WaitFor("listening for players", 60);
        return server;
    }

    [Fact]
    public void RestartStartsTheProcessAgainWithItsArguments()
    {
        using (var server = StartWithAdmins())
        using (var admin = new IrcUser(server.IrcPort, "tester"))
        {
            admin.Send("PRIVMSG PlxsysServer :secret restart");
            // A count of 2 means the version line was logged again by the restarted process.
            server.WaitFor($"Server v{VersionConfig.CalmerioVersion}", 60, 2);
            // The restarted process finds the IRC server still running and uses it.
            server.WaitFor("Process \"InspIRCd\" already running.");
            server.WaitFor($"listening for players on port {server.PlayerPort}", 60, 2);
        }
    }

    [Fact]
    public void CommandsFromUnknownUsersWithWrongPasswordsOrBadEntriesAreRefused()
    {
        using (var server = StartWithAdmins())
        {
            using (var admin = new IrcUser(server.IrcPort, "tester"))
            {
                admin.Send("PRIVMSG PlxsysServer :wrong restart");
                server.WaitFor("Invalid password provided by user: tester");
                admin.Send("PRIVMSG PlxsysServer :secret dance");
                server.WaitFor("Unknown command from user: tester");
            }
            using (var stranger = new IrcUser(server.IrcPort, "stranger"))
            {
                stranger.Send("PRIVMSG PlxsysServer :secret restart");
                server.WaitFor("Invalid auth attempt from unknown user: stranger");
            }
            using (var broken = new IrcUser(server.IrcPort, "broken"))
            {
                broken.Send("PRIVMSG PlxsysServer :a restart");
                server.WaitFor("Invalid admin settings in config for user: broken");
            }
            // A single version line shows that none of the refused commands restarted the server.
            Assert.Single(server.Output, l => l.Contains($"Server v{VersionConfig.CalmerioVersion}"));
        }
    }
}

public class ConsoleCloseTests
{
    [Fact]
    public void CtrlCEndsTheIrcServerAndClosesAllConnections()
    {
        using (var server = new TestServer(c => c, terminal: true))
        {
            server.WaitFor("listening for players", 60);
            // The IRC server's pid, found by its config path, is kept to check that it ends too.
            var ircServer = TestServer.Pids(server.Root + "InspIRCd/conf").Keys.Single();
            using (var player = new NetClient(server.PlayerPort))
            {
                server.CtrlC();
                server.WaitFor("Closing.");
                try
                {
                    // A closed connection reads as null; a reset raises the IOException filtered
                    // below, which counts as closed as well.
                    Assert.Null(player.Read(1));
                }
                catch (IOException e) when ((e.InnerException as System.Net.Sockets.SocketException)?.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionReset)
                {
                }
            }
            Assert.True(server.WaitForExit(10));
            // /proc/<pid> disappears once the process has exited.
            Assert.True(TestServer.Eventually(() => !Directory.Exists("/proc/" + ircServer), 10));
        }
    }
}
