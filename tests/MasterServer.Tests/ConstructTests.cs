/*
 * Drives the master server's construct handling from outside, over its player and construct ports
 * and by reading its log and the process table. Admit carries a player through login and the
 * resource check with a correct hash for the construct file, then leaves the client to read the
 * authorisation or the refusal. StandIn builds the pattern that finds or signals the construct
 * process the server launched. TakeOver kills that process and logs in on the construct port in
 * its place with the token from its command line, so that a test can play the construct itself.
 * Each test uses its own construct and player names, so one test's processes and log counts don't
 * disturb another's.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NetBase;
using Xunit;

/// <summary>
/// A server that checks its constructs every second and closes one silent for 20 seconds, a
/// little more than the stand-in's ping interval.
/// </summary>
public sealed class ConstructFixture : ServerFixture
{
    /// <summary>
    /// Checkups run every second and a construct is timed out after 20 seconds without a ping, so
    /// the timeout test ends in about 20 seconds; five constructs are written so that tests can use
    /// separate ones.
    /// </summary>
    public ConstructFixture() : base(new TestServer(c => TestServer.Set(TestServer.Set(c, "ConstructCheckupIntervalSeconds", 1), "ConstructPingTimeout", 20), root =>
        {
            foreach (var name in new[] { "Home", "Square", "Plaza", "Park", "Dock" })
                PlayerServer.WriteConstruct(root, name, "BackgroundMusicShuffle: false\n");
        }, rootPathArgument: false))
    {
    }
}

/// <summary>
/// A server with a single construct port, started while the construct server program is away.
/// </summary>
public sealed class SinglePortServer : ServerFixture
{
    /// <summary>
    /// Only the file name is kept, so it can be joined to any server root; moving that file away is
    /// what makes construct starts fail.
    /// </summary>
    public static readonly string Program = Path.GetFileName(typeof(ConstructServer).Assembly.Location);

    /// <summary>
    /// Setting the last assigned port equal to the first leaves exactly one construct port, so a
    /// port not given back after a failed start would block every later admission.
    /// </summary>
    public SinglePortServer() : base(new TestServer(c => TestServer.Set(c, "LastAssignedConstructPort", TestServer.Get(c, "FirstAssignedConstructPort")), root =>
        {
            PlayerServer.WriteConstruct(root, "Meadow", "BackgroundMusicShuffle: false\n");
            // Moved rather than deleted, so that the test can put the program back and show that
            // the one port is usable again.
            File.Move(root + Program, root + Program + ".away");
        }, rootPathArgument: false))
    {
    }
}

public abstract class ConstructTestBase<TFixture> : ServerTests<TFixture> where TFixture : ServerFixture
{
    protected ConstructTestBase(TFixture fixture) : base(fixture)
    {
    }

    /// <summary>
    /// Logs a player in with the construct's file already in hand, and asks to be let in.
    /// </summary>
    protected NetClient Admit(string player, string construct)
    {
        // The steps follow the order the server enforces: login request, resource challenge,
        // requirements reply, confirmation, then the web-resources notice.
        var client = new NetClient(server.PlayerPort);
        client.Send(MessageType.PlayerLoginRequest, new PlayerLoginRequestMsg(player, construct));
        // The hash is seeded, so the reply must use the seed from this very challenge or the file
        // counts as mismatched.
        uint seed = client.Receive<ResourceChallengeMsg>(MessageType.ResourceChallenge).HashSeed;
        byte[] file = File.ReadAllBytes($"{server.Root}Content/Constructs/Server/{construct}/{construct} - Construct.txt");
        // Only the construct file is reported, under its R:C: path, with empty asset lists; the
        // server confirms straight away because these constructs name no resource sets.
        client.Send(MessageType.ServerResourceRequirementsReply, new ServerResourceRequirementsReplyMsg(new[] { "R:C:" + construct }, new[] { new XXHash(seed).GetHash(file) }, new string[0], new uint[0]));
        client.Receive<ServerResourcesConfirmedMsg>(MessageType.ServerResourcesConfirmed);
        client.Send(MessageType.WebResourcesAcquired, new WebResourcesAcquiredMsg());
        // The client is returned before the authorisation arrives, so the caller reads
        // PlayerLoginAuthorised or a refusal itself.
        return client;
    }

    protected static string StandIn(string construct)
    {
        // The brackets make a regular expression that matches, for example, "-construct:park" in a
        // command line without matching its own text; the name is lowercased to match the form the
        // server passes.
        return "[-]construct:" + construct.ToLower();
    }

}

public class ConstructTests : ConstructTestBase<ConstructFixture>
{
    public ConstructTests(ConstructFixture fixture) : base(fixture)
    {
    }

    /// <summary>
    /// Ends the stand-in the server started and checks in in its place, with its token.
    /// </summary>
    NetClient TakeOver(string construct, out ulong token)
    {
        // Exactly one process must match; Values holds command lines, from which the connection
        // token the server generated is parsed.
        var standIn = TestServer.Pids(StandIn(construct)).Values.Single();
        token = ulong.Parse(Regex.Match(standIn, @"-connectiontoken:(\d+)").Groups[1].Value);
        // Counting the disconnect lines before the kill lets the wait below require one more,
        // instead of matching an older line from another test.
        int disconnected = server.Count("Construct Disconnected.");
        // SIGKILL cannot be caught, so the process ends without sending anything and the server
        // sees only the dropped connection.
        TestServer.Run("pkill", "-KILL -f " + StandIn(construct));
        // Logging in while the old connection is still open would be refused as a duplicate, so
        // the wait must come first.
        server.WaitFor("Construct Disconnected.", 30, disconnected + 1);
        var client = new NetClient(server.ConstructPort);
        // Logs in with the construct's name and the parsed token, which the server accepts once
        // the killed process's connection is gone.
        client.Send(MessageType.ConstructLoginRequest, new ConstructLoginRequestMsg(construct, token, 20));
        return client;
    }

    [Fact]
    public void AdmissionStartsTheConstructAndAuthorisesThePlayer()
    {
        using (var player = Admit("anna", "Home"))
        {
            var authorised = player.Receive<PlayerLoginAuthorisedMsg>(MessageType.PlayerLoginAuthorised);
            var standIn = TestServer.Pids(StandIn("Home")).Values.Single();
            // The trailing space makes the port match whole, so a port 3050 cannot pass for 30501.
            Assert.Contains($"-constructport:{authorised.Port} ", standIn);
            Assert.Contains($"-connectiontoken:", standIn);
            // Construct ports come from a range starting three above the player port in this
            // configuration.
            Assert.InRange(authorised.Port, server.PlayerPort + 3, server.PlayerPort + 50);
            Assert.NotEqual(0UL, authorised.ConnectionToken);
            // The ">home:" prefix shows the construct's own output is relayed into the master
            // server's log under its lowercased name.
            server.WaitFor($">home: Construct server started on port {authorised.Port}.");
        }
    }

    [Fact]
    public void CheckInNeedsTheTokenAndHandsOnWaitingPlayers()
    {
        using (var player = Admit("bert", "Square"))
        {
            // The stand-in has checked in with its token and been told of the waiting player.
            player.Receive<PlayerLoginAuthorisedMsg>(MessageType.PlayerLoginAuthorised);
            int disconnected;
            using (var construct = TakeOver("Square", out ulong token))
            {
                // Counted after TakeOver's own disconnect, so the wait after the block counts only
                // the close of this connection.
                disconnected = server.Count("Construct Disconnected.");
                // The first thing a checked-in construct is sent is its public listing state, here
                // not listed.
                Assert.False(construct.Receive<PublicListingUpdateMsg>(MessageType.PublicListingUpdate).ListPublicly);
                using (var duplicate = new NetClient(server.ConstructPort))
                {
                    // The same name and a valid token while the first connection is still open is
                    // refused as a duplicate, not as a failed check-in.
                    duplicate.Send(MessageType.ConstructLoginRequest, new ConstructLoginRequestMsg("Square", token, 20));
                    duplicate.ReceiveDeclined(ConnectionDeclinedMsg.Reason.DuplicateLoginConstruct);
                }
            }
            // Once the taken-over connection has closed, the slot is free again, so the refusals
            // below come from the token and the name alone.
            server.WaitFor("Construct Disconnected.", 30, disconnected + 1);
            using (var impostor = new NetClient(server.ConstructPort))
            {
                // A wrong token gets the same reason as the unknown construct name below.
                impostor.Send(MessageType.ConstructLoginRequest, new ConstructLoginRequestMsg("Square", 42, 20));
                impostor.ReceiveDeclined(ConnectionDeclinedMsg.Reason.ConstructFailedCheckIn);
            }
            using (var unknown = new NetClient(server.ConstructPort))
            {
                unknown.Send(MessageType.ConstructLoginRequest, new ConstructLoginRequestMsg("Nowhere", 42, 20));
                unknown.ReceiveDeclined(ConnectionDeclinedMsg.Reason.ConstructFailedCheckIn);
            }
        }
    }

    [Fact]
    public void ConstructReportsAreTakenIn()
    {
        using (var player = Admit("cleo", "Plaza"))
        {
            player.Receive<PlayerLoginAuthorisedMsg>(MessageType.PlayerLoginAuthorised);
            using (var construct = TakeOver("Plaza", out ulong token))
            {
                // Read and dropped so that the next message read from the construct is the
                // expected-login notice.
                construct.Receive<PublicListingUpdateMsg>(MessageType.PublicListingUpdate);
                using (var next = Admit("kurt", "Plaza"))
                {
                    // A further admission to a checked-in construct is first announced to the
                    // construct, and the player waits until the construct confirms.
                    Assert.Equal("kurt", construct.Receive<PlayerLoginExpectedMsg>(MessageType.PlayerLoginExpected).PlayerName);
                    // The server passes the confirmed port, token and creation ticks on unchanged,
                    // so 4321, 99 and 5 arrive exactly as sent.
                    construct.Send(MessageType.PlayerLoginExpectedConfirmed, new PlayerLoginExpectedConfirmedMsg("kurt", 4321, 99, 5));
                    var authorised = next.Receive<PlayerLoginAuthorisedMsg>(MessageType.PlayerLoginAuthorised);
                    Assert.Equal((4321, 99UL, 5L), (authorised.Port, authorised.ConnectionToken, authorised.ConstructDBCreateTimeUTCTicks));
                }

                construct.Send(MessageType.LogToMasterServer, new LogToMasterServerMsg("all quiet", Logger.LogType.Warning));
                // Construct log lines are prefixed with their level and the lowercased construct
                // name.
                server.WaitFor("WARNING: >plaza: all quiet");

                // Two reported players with a maximum of 1 puts the construct over its limit, so
                // the next login is refused at once, before any resource challenge.
                construct.Send(MessageType.ConnectedPlayersUpdate, new ConnectedPlayersUpdateMsg(new[] { "dora", "{kit}" }));
                construct.Send(MessageType.ConstructMaxPlayersUpdate, ConstructMaxPlayersUpdateMsg.I.WithValues(1));
                // Waiting for this line makes sure both updates are handled before the login that
                // depends on them.
                server.WaitFor("Received new max limit (1) update from construct plaza");
                using (var client = new NetClient(server.PlayerPort))
                {
                    client.Send(MessageType.PlayerLoginRequest, new PlayerLoginRequestMsg("eddy", "Plaza"));
                    client.ReceiveDeclined(ConnectionDeclinedMsg.Reason.MaxPlayersConstruct);
                }

                construct.Send(MessageType.PublicListingUpdate, new PublicListingUpdateMsg(true));
                // The listing file is polled for up to 10 seconds rather than read once.
                Assert.True(TestServer.Eventually(() => File.ReadAllText(server.Root + "ListedServerConstructs.txt").Contains("- Plaza"), 10));
                using (var client = new NetClient(server.PlayerPort))
                {
                    client.Send(MessageType.ServerConstructInfoRequest);
                    // A list this short comes in one reply: a zipped ConstructInfoData array
                    // written with the shared binary formatter.
                    var zipped = client.Receive<ServerConstructInfoMsg>(MessageType.ServerConstructInfoReply).ConstructDataBytes;
                    using (var stream = new MemoryStream(Compression.ZipDecodeByteArray(zipped)))
                    {
                        // Found by lowercased name, so the check does not depend on the case the
                        // listing keeps.
                        var plaza = ((ConstructInfoData[])CrossAssemblyBinaryFormatter.Get().Deserialize(stream)).Single(c => c.Name.ToLower() == "plaza");
                        // Player names come back exactly as the construct reported them, braces
                        // included.
                        Assert.Equal(new[] { "dora", "{kit}" }, plaza.Players);
                        Assert.Equal(1, plaza.MaxPlayers);
                    }
                }
            }
        }
    }
}

/// <summary>
/// On a server of their own, so that the constructs they leave running stay out of the way.
/// </summary>
public class ConstructUpkeepTests : ConstructTestBase<ConstructFixture>
{
    public ConstructUpkeepTests(ConstructFixture fixture) : base(fixture)
    {
    }

    [Fact]
    public void ShutDownFreesThePortAndDoesNotStartAgainWithNobodyWaiting()
    {
        using (var player = Admit("fred", "Park"))
        {
            // Kept to show later that the shutdown put this port back.
            int port = player.Receive<PlayerLoginAuthorisedMsg>(MessageType.PlayerLoginAuthorised).Port;
            // This pid lets the check below tell a newly started process from the old one.
            int standIn = TestServer.Pids(StandIn("Park")).Keys.Single();
            // The stand-in's expected login lapses after 15 seconds, and it shuts down 20 later.
            server.WaitFor("Construct \"park\" has shut down.", 60);
            // Eventually gives false only if for all 5 seconds no new process appeared and nothing
            // reached the player, so the construct stayed down.
            Assert.False(TestServer.Eventually(() => TestServer.Pids(StandIn("Park")).Keys.Any(p => p != standIn) || player.Available > 0, 5));
            // Another construct's port may have been freed since, and be handed out first.
            using (var again = Admit("ivan", "Park"))
            using (var other = Admit("jill", "Home"))
                Assert.Contains(port, new[] { again, other }.Select(c => c.Receive<PlayerLoginAuthorisedMsg>(MessageType.PlayerLoginAuthorised).Port));
        }
    }

    [Fact]
    public void SilentConstructIsKilledAndItsWaitingPlayersTold()
    {
        using (var player = Admit("gina", "Dock"))
        {
            // Stopped before it checks in, so the player is still waiting for it.
            Assert.True(TestServer.Eventually(() => TestServer.Pids(StandIn("Dock")).Count == 1, 10));
            TestServer.Run("pkill", "-STOP -f " + StandIn("Dock"));
            // With no ping for the 20-second timeout and checkups every second, the waiting player
            // is refused with ConstructTimedOut.
            player.ReceiveDeclined(ConnectionDeclinedMsg.Reason.ConstructTimedOut);
            server.WaitFor("No pings received recently from Constuct \"dock\"");
            // The frozen process must be gone within 10 seconds; SIGKILL ends even a stopped
            // process.
            Assert.True(TestServer.Eventually(() => TestServer.Pids(StandIn("Dock")).Count == 0, 10));
            // A new admission succeeds, so the timed-out construct no longer counts as running.
            using (var again = Admit("hugo", "Dock"))
                again.Receive<PlayerLoginAuthorisedMsg>(MessageType.PlayerLoginAuthorised);
        }
    }
}

public class ConstructStartFailureTests : ConstructTestBase<SinglePortServer>
{
    public ConstructStartFailureTests(SinglePortServer fixture) : base(fixture)
    {
    }

    [Fact]
    public void FailedStartGivesItsPortBack()
    {
        // Closed only at the end: a late disconnect of them could drop the next connection, given the same handle.
        using (var player = Admit("lena", "Meadow"))
        {
            // The program is absent, so the start fails and the player gets ServerError.
            player.ReceiveDeclined(ConnectionDeclinedMsg.Reason.ServerError);
            // A file under the program's name that is not a program makes the start fail in a
            // second way, after the file is found.
            File.WriteAllText(server.Root + SinglePortServer.Program, "not a program");
            using (var unrunnable = Admit("nora", "Meadow"))
            {
                unrunnable.ReceiveDeclined(ConnectionDeclinedMsg.Reason.ServerError);
                File.Delete(server.Root + SinglePortServer.Program);
                // The real program goes back; with one port in the range, the next admission
                // succeeds only if both failed starts returned it.
                File.Move(server.Root + SinglePortServer.Program + ".away", server.Root + SinglePortServer.Program);
                // PlayerPort + 3 is the first, and here the only, construct port.
                using (var next = Admit("mara", "Meadow"))
                    Assert.Equal(server.PlayerPort + 3, next.Receive<PlayerLoginAuthorisedMsg>(MessageType.PlayerLoginAuthorised).Port);
            }
        }
    }
}
