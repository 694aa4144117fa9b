/*
 * Runs shared library pieces in process, with no server: integer encoding, the player config YAML,
 * the threading queue under concurrent use, and the socket listener's handling of a failing
 * message handler.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NetBase;
using ResourceDefinition;
using Xunit;

/// <summary>
/// Code the server shares with the game client and the construct server, run on its own.
/// </summary>
public class SharedCodeTests
{
    [Fact]
    public void SevenBitIntegersDecodeToWhatWasEncoded()
    {
        foreach (int value in new[] { 0, 127, 128, 300, int.MaxValue })
        {
            // The leading 9 makes decoding start at offset 1, and length must count only the
            // encoded bytes; 127 and 128 sit either side of one 7-bit group.
            byte[] bytes = new byte[] { 9 }.Concat(Compression.SevenBitEncodeInteger(value)).ToArray();
            Assert.Equal(value, Compression.SevenBitDecodeInteger(bytes, 1, out int length));
            Assert.Equal(bytes.Length - 1, length);
        }
    }

    [Fact]
    public void DefaultPlayerConfigReadsBack()
    {
        Assert.True(YamlUtils.TryDeserializeYAML(ConfigPlayerClient.DefaultConfig(), out ConfigPlayerClient config, out string error), error);
        Assert.Equal("Max", config.FullscreenResolution);
    }

    [Fact]
    public void QueueCanBeEnumeratedWhileAnotherThreadUsesIt()
    {
        var queue = new ThreadingQueue<int>();
        bool done = false;
        // The other thread keeps the queue near 100 items by dequeuing once it passes 100, so
        // enumeration races real changes.
        var user = new Thread(() => { for (int i = 0; !done; i++) { queue.Enqueue(i); if (queue.Count > 100) queue.TryDequeueNow(out _); } });
        user.Start();
        try
        {
            while (queue.Count < 100)
                Thread.Sleep(1);
            // Sum enumerates the queue, so the test fails if enumerating throws while the queue
            // changes.
            for (int i = 0; i < 2000; i++)
                queue.Sum();
        }
        finally
        {
            // Stopping and joining in finally ends the thread even when an assertion fails.
            done = true;
            user.Join();
        }
    }

    [Fact]
    public void AMessageHandlerThatFailsDropsTheConnection()
    {
        // Port 0 lets the system pick a free port.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        using (var client = new TcpClient("127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port))
        {
            var listener = new SocketListener(server.AcceptSocket());
            var dropped = new ManualResetEventSlim();
            listener.MessageReceived += (socket, message) => throw new InvalidOperationException("handler failed");
            listener.Disconnected += socket => dropped.Set();
            listener.StartReceiving();
            client.GetStream().Write(new byte[] { 1, 0, 0, 0, 7 }, 0, 5);
            Assert.True(dropped.Wait(10000));
            // A read of 0 bytes is the end of the stream, so the listener closed the socket.
            Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
        }
        server.Stop();
    }
}
