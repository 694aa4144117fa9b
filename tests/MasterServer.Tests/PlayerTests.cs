/*
 * Exercises the master server's player port: basic info, the chunked construct list, login
 * refusals, the resource check and download exchange, and creating new constructs. PlayerServer
 * writes a construct Town whose resource set names local files and a web file, writes those local
 * files, and writes a listing of 10001 constructs. LogIn only sends the login request; Hashes and
 * Download are the client's side of the resource exchange, where the client reports file paths
 * with seeded hashes and the server answers with the files it still needs, sent as zipped resource
 * packs. HashTests pins the hash that both sides must agree on.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using MasterServer;
using NetBase;
using ResourceDefinition;
using Xunit;

/// <summary>
/// A server with the construct Town, whose resource set uses local files and a web file, a
/// public listing too large to send in one piece, and no stickied constructs.
/// </summary>
public sealed class PlayerServer : ServerFixture
{
    /// <summary>
    /// Grass is a web file named by URL; the block face, the audio file and the background refer to
    /// local paths or to Grass by name, so three local files are needed along with one web file.
    /// </summary>
    public const string TownSet = "Id: Blocks\nFiles:\n- Name: Grass\n  Url: http://example.invalid/grass.png\n"
        + "BlockSet:\n  Blocks:\n  - Id: Stone\n    Name: Stone\n    Faces:\n    - Tex1: Textures/stone.png\n      Tex2: Grass\n"
        + "AudioSet:\n  AudioFiles:\n  - File: Audio/wind.ogg\n"
        + "BackgroundSet:\n  Backgrounds:\n  - RightTex: Sky/right.png\n    LeftTex: Grass\n";
    /// <summary>
    /// Paths in the form the server reports them, a backslash after the resources folder and
    /// forward slashes after it, so tests compare these strings as they stand.
    /// </summary>
    public static readonly string[] TownAssets = { "Content\\Resources\\Textures/stone.png", "Content\\Resources\\Audio/wind.ogg", "Content\\Resources\\Sky/right.png" };

    /// <summary>
    /// Empties the stickied list, so no construct is set to be kept up on this server.
    /// </summary>
    public PlayerServer() : base(new TestServer(c => c.Replace("StickiedConstructs:\n- home:1", "StickiedConstructs:"), root =>
        {
            WriteConstruct(root, "Town", "ResourceSetNames:\n- Blocks\n", "Blocks", TownSet);
            foreach (var asset in TownAssets)
            {
                // Each file is written at the slash form of its path, but its text holds the path
                // as listed, which the download test checks against.
                string path = root + asset.Replace('\\', '/');
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "bytes of " + asset);
            }
            // A fixed seed gives the same 10000 names of 24 letters on every run; with Town that
            // is 10001 entries, too large for one chunk.
            var random = new Random(1);
            File.WriteAllText(root + "ListedServerConstructs.txt", "Servers:\n- Town\n" + string.Concat(Enumerable.Range(0, 10000)
                .Select(i => "- " + string.Concat(Enumerable.Range(0, 24).Select(j => (char)('a' + random.Next(26)))) + "\n")));
        }))
    {
    }

    public static void WriteConstruct(string root, string name, string constructFile, string setName = null, string setFile = null)
    {
        // The layout the server reads: Server/<name>/<name> - Construct.txt, with sets under
        // Resource Sets/<set>.txt.
        string folder = $"{root}Content/Constructs/Server/{name}/";
        // Resource Sets is created even when no set is given, so every construct has the full
        // folder layout.
        Directory.CreateDirectory(folder + "Resource Sets");
        File.WriteAllText($"{folder}{name} - Construct.txt", constructFile);
        // Without a set name no set file is written, and setFile is used only alongside it.
        if (setName != null)
            File.WriteAllText($"{folder}Resource Sets/{setName}.txt", setFile);
    }
}

public class PlayerTests : ServerTests<PlayerServer>
{
    public PlayerTests(PlayerServer fixture) : base(fixture)
    {
    }

    /// <summary>
    /// Sends only the request; the test reads the challenge or a refusal itself.
    /// </summary>
    NetClient LogIn(string player, string construct = "Town")
    {
        var client = new NetClient(server.PlayerPort);
        client.Send(MessageType.PlayerLoginRequest, new PlayerLoginRequestMsg(player, construct));
        return client;
    }

    static uint[] Hashes(uint seed, byte[][] files)
    {
        // A new XXHash per file with the same seed, in the order given, so the hashes line up with
        // the path list sent beside them.
        return files.Select(f => new XXHash(seed).GetHash(f)).ToArray();
    }

    static ResourceManager.ResourcePack Download(NetClient client)
    {
        // Asks from byte 0 and expects the whole pack in that one chunk: for 1000 bytes,
        // LastByteIndex is 999.
        client.Send(MessageType.ServerResourcesRequest, new ServerResourcesRequestMsg(0));
        var chunk = client.Receive<ServerDataPackMsg>(MessageType.ServerResourcePack);
        Assert.Equal(chunk.TotalBytes - 1, chunk.LastByteIndex);
        return ResourceManager.ResourcePack.DecodeFromZippedBytes(chunk.ZippedData);
    }

    [Fact]
    public void BasicInfoGivesNameCountsAndMaxPlayers()
    {
        using (var client = new NetClient(server.PlayerPort))
        {
            client.Send(MessageType.ServerBasicInfoRequest);
            var info = client.Receive<ServerBasicInfoMsg>(MessageType.ServerBasicInfoReply);
            // The name and the 50-player maximum are the defaults, since the fixture changes only
            // the stickied list.
            Assert.Equal("PlxsysServer", info.Name);
            Assert.Equal(0, info.ActiveConstructsCount);
            Assert.Equal(0, info.OnlinePlayersCount);
            Assert.Equal(50, info.MaxPlayers);
        }
    }

    [Fact]
    public void ConstructListTooLargeForOnePieceComesInChunksWithATimestamp()
    {
        using (var client = new NetClient(server.PlayerPort))
        {
            client.Send(MessageType.ServerConstructInfoRequest);
            // The list does not fit, so the reply is a chunk rather than ServerConstructInfoReply,
            // and the first chunk is full, ending at MaxResourcePackChunkBytes - 1.
            var first = client.Receive<ConstructInfoChunkReplyMsg>(MessageType.ServerConstructInfoChunkReply);
            Assert.Equal(Network.MaxResourcePackChunkBytes - 1, first.LastByteIndex);
            var zipped = first.ZippedData;
            // Each request asks from the number of bytes held so far, with the first chunk's
            // timestamp; with chunk size N and 2.5N bytes, requests go out at N and 2N.
            while (zipped.Length < first.TotalBytes)
            {
                client.Send(MessageType.ServerConstructInfoChunkRequest, ConstructInfoChunkRequestMsg.I.WithValues(zipped.Length, first.LastKnownUpdate));
                var next = client.Receive<ConstructInfoChunkReplyMsg>(MessageType.ServerConstructInfoChunkReply);
                // An unchanged timestamp shows the list stayed the same between chunks.
                Assert.Equal(first.LastKnownUpdate, next.LastKnownUpdate);
                zipped = zipped.Concat(next.ZippedData).ToArray();
            }
            using (var stream = new MemoryStream(Compression.ZipDecodeByteArray(zipped)))
            {
                var list = (ConstructInfoData[])CrossAssemblyBinaryFormatter.Get().Deserialize(stream);
                Assert.Equal(10001, list.Length);
                // Town is listed but not running, so it has no player list at all rather than an
                // empty one.
                Assert.Contains(list, c => c.Name == "Town" && c.Players == null);
            }

            // A client holding an older list is sent the current one from its start.
            client.Send(MessageType.ServerConstructInfoChunkRequest, ConstructInfoChunkRequestMsg.I.WithValues(Network.MaxResourcePackChunkBytes, first.LastKnownUpdate - 1));
            // Equal bytes show the reply starts at offset 0 and not at the offset asked for.
            Assert.Equal(first.ZippedData, client.Receive<ConstructInfoChunkReplyMsg>(MessageType.ServerConstructInfoChunkReply).ZippedData);
        }
    }

    [Fact]
    public void LoginIsChallengedWithTheConstructsExactName()
    {
        using (var client = LogIn("alice"))
        {
            var challenge = client.Receive<ResourceChallengeMsg>(MessageType.ResourceChallenge);
            // The challenge carries the construct's name as the server stores it.
            Assert.Equal("Town", challenge.CorrectConstructName);
        }
    }

    [Fact]
    public void LoginIsDeclinedForAnotherVersionAMissingConstructADuplicateNameOrASecondLogin()
    {
        using (var client = new NetClient(server.PlayerPort))
        {
            // Every other field matches, so only the version string causes this refusal.
            client.Send(MessageType.PlayerLoginRequest, new PlayerLoginRequestMsg("bob", "Town") { CalmerioVersion = "0.11.0" });
            client.ReceiveDeclined(ConnectionDeclinedMsg.Reason.CalmerioVersionMismatch);
        }
        using (var client = LogIn("bob", "Nowhere"))
            client.ReceiveDeclined(ConnectionDeclinedMsg.Reason.ConstructDoesNotExist);
        using (var first = LogIn("bob"))
        {
            // Reading the challenge shows the first login is in progress before the second one
            // arrives.
            first.Receive<ResourceChallengeMsg>(MessageType.ResourceChallenge);
            using (var second = LogIn("bob"))
                second.ReceiveDeclined(ConnectionDeclinedMsg.Reason.DuplicateLogin);
            // Another login request while the first awaits its resource reply is out of stage, so
            // the connection is refused with UnexpectedMessage.
            first.Send(MessageType.PlayerLoginRequest, new PlayerLoginRequestMsg("rob", "Town"));
            first.ReceiveDeclined(ConnectionDeclinedMsg.Reason.UnexpectedMessage);
        }
    }

    [Fact]
    public void ResourcesAreDownloadedUntilEveryHashMatches()
    {
        using (var client = LogIn("carol"))
        {
            client.Receive<ResourceChallengeMsg>(MessageType.ResourceChallenge);

            // Without the construct's files, those come first.
            client.Send(MessageType.ServerResourceRequirementsReply, ServerResourceRequirementsReplyMsg.ConstructResourcesNeededReply);
            var required = client.Receive<ServerResourcesDownloadRequiredMsg>(MessageType.ServerResourcesDownloadRequired);
            // Paths are a kind plus a name: R:C: for a construct file, R:RS: for a resource set.
            Assert.Equal(new[] { "R:C:Town", "R:RS:Blocks" }, required.NewFilePaths);
            var definitions = Download(client);
            Assert.Equal(required.NewFilePaths, definitions.FilePath);

            // Then the local files they name; the web file is left to the client.
            client.Send(MessageType.ServerResourceRequirementsReply, new ServerResourceRequirementsReplyMsg(definitions.FilePath, Hashes(required.HashSeed, definitions.FileBytes), new string[0], new uint[0]));
            required = client.Receive<ServerResourcesDownloadRequiredMsg>(MessageType.ServerResourcesDownloadRequired);
            // Sorted before comparing, since the order is not fixed; Grass is absent because web
            // files are left to the client.
            Assert.Equal(PlayerServer.TownAssets.OrderBy(a => a), required.NewFilePaths.OrderBy(a => a));
            Assert.Empty(required.UpdatedFilePaths);
            var assets = Download(client);
            // The first file holds the text the fixture wrote for its listed path, so paths and
            // bytes are paired correctly.
            Assert.Equal(Encoding.UTF8.GetBytes("bytes of " + assets.FilePath[0]), assets.FileBytes[0]);

            var paths = definitions.FilePath.Concat(assets.FilePath).ToArray();
            var files = definitions.FileBytes.Concat(assets.FileBytes).ToArray();
            // All five files reported in the first list with matching hashes end the check.
            client.Send(MessageType.ServerResourceRequirementsReply, new ServerResourceRequirementsReplyMsg(paths, Hashes(required.HashSeed, files), new string[0], new uint[0]));
            client.Receive<ServerResourcesConfirmedMsg>(MessageType.ServerResourcesConfirmed);

            // The local files may come as assets instead.
            using (var next = LogIn("carl"))
            {
                uint seed = next.Receive<ResourceChallengeMsg>(MessageType.ResourceChallenge).HashSeed;
                // This time the local files go in the second pair of arrays, as assets, and the
                // server accepts that too.
                next.Send(MessageType.ServerResourceRequirementsReply, new ServerResourceRequirementsReplyMsg(definitions.FilePath, Hashes(seed, definitions.FileBytes), assets.FilePath, Hashes(seed, assets.FileBytes)));
                next.Receive<ServerResourcesConfirmedMsg>(MessageType.ServerResourcesConfirmed);
            }
        }
    }

    [Fact]
    public void AHashMismatchAsksForThatFileAgain()
    {
        using (var client = LogIn("dave"))
        {
            var seed = client.Receive<ResourceChallengeMsg>(MessageType.ResourceChallenge).HashSeed;
            string setPath = server.Root + "Content/Constructs/Server/Town/Resource Sets/Blocks.txt";
            string constructPath = server.Root + "Content/Constructs/Server/Town/Town - Construct.txt";
            // The construct file matches but the set does not, so only the set should be sent
            // again.
            var files = new[] { File.ReadAllBytes(constructPath), Encoding.UTF8.GetBytes("an older set") };
            client.Send(MessageType.ServerResourceRequirementsReply, new ServerResourceRequirementsReplyMsg(new[] { "R:C:Town", "R:RS:Blocks" }, Hashes(seed, files), new string[0], new uint[0]));
            var required = client.Receive<ServerResourcesDownloadRequiredMsg>(MessageType.ServerResourcesDownloadRequired);
            // A mismatched file is listed among the new paths in this reply, not among the updated
            // ones.
            Assert.Equal(new[] { "R:RS:Blocks" }, required.NewFilePaths);
            // The download holds just the set, byte for byte as on disk.
            Assert.Equal(File.ReadAllBytes(setPath), Download(client).FileBytes.Single());
        }
    }

    [Fact]
    public void ResourceChecksPastTheLimitAreDeclined()
    {
        using (var client = LogIn("erin"))
        {
            client.Receive<ResourceChallengeMsg>(MessageType.ResourceChallenge);
            // Three replies needing files are each answered with a download list; the fourth
            // passes the limit and is refused.
            for (int i = 0; i < 3; i++)
            {
                client.Send(MessageType.ServerResourceRequirementsReply, ServerResourceRequirementsReplyMsg.ConstructResourcesNeededReply);
                client.Receive<ServerResourcesDownloadRequiredMsg>(MessageType.ServerResourcesDownloadRequired);
            }
            client.Send(MessageType.ServerResourceRequirementsReply, ServerResourceRequirementsReplyMsg.ConstructResourcesNeededReply);
            client.ReceiveDeclined(ConnectionDeclinedMsg.Reason.PassedResourceCheckLimit);
        }
    }

    [Fact]
    public void AMessageOfAnotherTypeIsDroppedAndOneOutOfStageDeclined()
    {
        using (var client = new NetClient(server.PlayerPort))
        {
            using (var stream = new MemoryStream())
            {
                // Built by hand as a message type followed by a body object, so the body can be a
                // type no message class uses.
                CrossAssemblyBinaryFormatter.Get().Serialize(stream, (short)MessageType.PlayerLoginRequest);
                CrossAssemblyBinaryFormatter.Get().Serialize(stream, new StringBuilder("alice"));
                client.SendBody(stream.ToArray());
            }
            // The server logs the refused type but keeps the connection, as the message sent below
            // still gets an answer.
            server.WaitFor("Type \"System.Text.StringBuilder\" is not allowed in a message.");
            using (var stream = new MemoryStream())
            {
                CrossAssemblyBinaryFormatter.Get().Serialize(stream, (short)MessageType.PlayerLoginRequest);
                CrossAssemblyBinaryFormatter.Get().Serialize(stream, "alice");
                client.SendBody(stream.ToArray());
            }
            // Sent with no login accepted before it, so it arrives out of stage.
            client.Send(MessageType.WebResourcesAcquired, new WebResourcesAcquiredMsg());
            client.ReceiveDeclined(ConnectionDeclinedMsg.Reason.UnexpectedMessage);
        }
    }

    static PlayerCreateNewConstructRequestMsg CreateRequest(string name, string setName = "Blocks")
    {
        // The construct file names the set, and the set's text is sent beside it; the reply is
        // expected to echo the timestamp 7.
        var file = new ConstructResourceFile { ResourceSetNames = new[] { setName } };
        return new PlayerCreateNewConstructRequestMsg("frank", name, file, new[] { setName }, new[] { PlayerServer.TownSet }, 7);
    }

    [Fact]
    public void NewConstructIsWrittenUnderTheServerConstructsFolder()
    {
        using (var client = new NetClient(server.PlayerPort))
        {
            client.Send(MessageType.PlayerCreateNewConstructRequest, CreateRequest("Village"));
            var reply = client.Receive<ServerAcceptNewConstructReplyMsg>(MessageType.ServerAcceptNewConstructReply);
            Assert.Equal("Village", reply.ConstructName);
            Assert.Equal(7, reply.TimeStamp);
            string folder = server.Root + "Content/Constructs/Server/Village/";
            // The set text is written unchanged.
            Assert.Equal(PlayerServer.TownSet, File.ReadAllText(folder + "Resource Sets/Blocks.txt"));
            // The construct file is saved as YAML that reads back with the same set list.
            Assert.True(YamlUtils.TryLoadYAMLFileFromPath(folder + "Village - Construct.txt", out ConstructResourceFile saved));
            Assert.Equal(new[] { "Blocks" }, saved.ResourceSetNames);
        }
    }

    [Theory]
    [InlineData("Town", "Blocks", ServerRejectNewConstructReplyMsg.Reason.ConstructAlreadyExists)]
    [InlineData("Up/Town", "Blocks", ServerRejectNewConstructReplyMsg.Reason.InvalidFilename)]
    [InlineData("..", "Blocks", ServerRejectNewConstructReplyMsg.Reason.ErrorCreatingConstruct)]
    [InlineData("Hamlet", "../../Escaped", ServerRejectNewConstructReplyMsg.Reason.ErrorCreatingConstruct)]
    public void NewConstructIsRejectedWhenItExistsHasABadNameOrLeavesTheFolder(string name, string setName, ServerRejectNewConstructReplyMsg.Reason reason)
    {
        using (var client = new NetClient(server.PlayerPort))
        {
            client.Send(MessageType.PlayerCreateNewConstructRequest, CreateRequest(name, setName));
            // Compared as an int because the reply carries the reason as a code.
            Assert.Equal((int)reason, client.Receive<ServerRejectNewConstructReplyMsg>(MessageType.ServerRejectNewConstructReply).ReasonCode);
            // Nothing may be left behind: "../../Escaped" from Hamlet's Resource Sets folder would
            // resolve to Content/Constructs/Server/Escaped.txt, inside the tree searched below.
            Assert.False(Directory.Exists(server.Root + "Content/Constructs/Server/Hamlet"));
            Assert.Empty(Directory.GetFiles(server.Root + "Content/Constructs", "Escaped.txt", SearchOption.AllDirectories));
        }
    }
}

public class HashTests
{
    // The game client hashes its files with the standard 32-bit xxHash, so the server must too.
    [Fact]
    public void XXHashIsTheStandard32BitXxHashOfTheBytesOrTheIntsLittleEndianBytes()
    {
        // Two fixed values with seed 0, for the empty input and for "abc".
        Assert.Equal(0x02CC5D05u, new XXHash(0).GetHash(new byte[0]));
        Assert.Equal(0x32D153FFu, new XXHash(0).GetHash(Encoding.ASCII.GetBytes("abc")));
        // GetHash(1, 256) must equal the hash of 01 00 00 00 00 01 00 00, each int taken as four
        // little-endian bytes.
        Assert.Equal(new XXHash(7).GetHash(new byte[] { 1, 0, 0, 0, 0, 1, 0, 0 }), new XXHash(7).GetHash(1, 256));
    }
}
