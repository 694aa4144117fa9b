using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using NetBase;
using Xunit;

// Each test starts its servers one after another: they share the machine's IRC server name.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The master server as the README starts it, in a root folder of its own holding a copy of the
/// built server, construct server stand-in and IRC launcher.
/// </summary>
public sealed class TestServer : IDisposable
{
    public const int DefaultPlayerPort = 19600;
    static int nextPort = 19700;

    public readonly string Root = Path.Combine(Path.GetTempPath(), "ms-" + Guid.NewGuid().ToString("N")) + "/";
    public readonly int PlayerPort, ConstructPort, IrcPort;
    readonly Process process;
    readonly List<string> output = new List<string>();

    /// <param name="config">Given the default config on ports of this server's own, returns the
    /// config to write; with none, the server writes its defaults.</param>
    /// <param name="terminal">Runs it in a terminal, where Ctrl+C reaches it.</param>
    /// <param name="rootPathArgument">Names the root with -rootpath; without it, the root is the
    /// program's own folder. It runs from another folder either way.</param>
    public TestServer(Func<string, string> config = null, Action<string> prepare = null, bool terminal = false, bool rootPathArgument = true)
    {
        foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*", SearchOption.AllDirectories))
        {
            string target = Root + file.Substring(AppDomain.CurrentDomain.BaseDirectory.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        if (config == null)
        {
            PlayerPort = DefaultPlayerPort;
            IrcPort = DefaultPlayerPort + 2;
        }
        else
        {
            PlayerPort = nextPort;
            nextPort += 100;
            string ports = ResourceDefinition.ConfigMasterServer.DefaultConfig();
            foreach (int port in new[] { 19600, 19601, 19602, 19603, 19650 })
                ports = ports.Replace(port + "", PlayerPort + port - 19600 + "");
            IrcPort = PlayerPort + 2;
            File.WriteAllText(Root + "ConfigMasterServer.txt", config(ports));
        }
        ConstructPort = PlayerPort + 1;
        prepare?.Invoke(Root);

        string command = $"mono {Root}MasterServer.exe" + (rootPathArgument ? $" -rootpath:{Root}" : "");
        var info = terminal ? new ProcessStartInfo("script", $"-qfec \"{command}\" /dev/null") : new ProcessStartInfo("mono", command.Substring(5));
        info.WorkingDirectory = Path.GetTempPath();
        info.UseShellExecute = false;
        info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = true;
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        process = Process.Start(info);
        process.OutputDataReceived += (s, e) => { lock (output) if (e.Data != null) output.Add(e.Data); };
        process.ErrorDataReceived += (s, e) => { lock (output) if (e.Data != null) output.Add(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string[] Output
    {
        get { lock (output) return output.ToArray(); }
    }

    /// <summary>
    /// Waits for a line of the server's output that holds the text, and returns its index.
    /// </summary>
    public int WaitFor(string text, int seconds = 30, int occurrence = 1)
    {
        int index = -1;
        Assert.True(Eventually(() => (index = Enumerable.Range(0, Output.Length).Where(i => Output[i].Contains(text)).Skip(occurrence - 1).DefaultIfEmpty(-1).First()) >= 0, seconds),
            $"No \"{text}\" in the server's output:\n" + string.Join("\n", Output));
        return index;
    }

    public int Count(string text)
    {
        return Output.Count(l => l.Contains(text));
    }

    public void CtrlC()
    {
        process.StandardInput.Write("\x03");
        process.StandardInput.Flush();
    }

    public bool WaitForExit(int seconds)
    {
        return process.WaitForExit(seconds * 1000);
    }

    /// <summary>
    /// Ends the IRC server first, so that each process is reaped by its parent, then the rest.
    /// </summary>
    public void Dispose()
    {
        foreach (string pattern in new[] { Root + "InspIRCd/conf", Root + "InspIRCd", Root })
        {
            var pids = Pids(pattern);
            Run("pkill", $"-KILL -f {pattern}");
            Eventually(() => pids.Keys.All(pid => CommandLine(pid) == null || CommandLine(pid) == ""), 10);
        }
        // The master server finds its IRC server by name, so none that has ended may be left unreaped.
        Assert.True(Eventually(() => Process.GetProcessesByName("inspircd").All(p => CommandLine(p.Id) != ""), 30), "An ended IRC server process is left.");
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    /// <summary>
    /// Sets a setting of a config, replacing its line.
    /// </summary>
    public static string Set(string config, string key, object value)
    {
        return Regex.Replace(config, $@"(?m)^{key}:.*$", $"{key}: {value}");
    }

    public static int Get(string config, string key)
    {
        return int.Parse(Regex.Match(config, $@"(?m)^{key}: *(\d+)").Groups[1].Value);
    }

    /// <summary>
    /// Empty for a process that has ended and is not yet reaped, null for none.
    /// </summary>
    static string CommandLine(int pid)
    {
        try { return File.ReadAllText($"/proc/{pid}/cmdline"); } catch (IOException) { return null; }
    }

    public static bool Eventually(Func<bool> condition, int seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
                return false;
            Thread.Sleep(100);
        }
        return true;
    }

    /// <summary>
    /// The processes whose command line matches the pattern, with those lines.
    /// </summary>
    public static Dictionary<int, string> Pids(string pattern)
    {
        return Run("pgrep", $"-af {pattern}").Split('\n').Where(l => l.Length > 0)
            .ToDictionary(l => int.Parse(l.Split(' ')[0]), l => l);
    }

    public static string Run(string file, string args)
    {
        var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
        string text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return text;
    }
}

/// <summary>
/// A server that the tests of a class share, started once and ready for players.
/// </summary>
public abstract class ServerFixture : IDisposable
{
    public readonly TestServer Server;

    protected ServerFixture(TestServer server)
    {
        Server = server;
        Server.WaitFor("listening for players", 60);
    }

    public void Dispose()
    {
        Server.Dispose();
    }
}

/// <summary>
/// The tests of a class, on their fixture's server.
/// </summary>
public abstract class ServerTests<TFixture> : IClassFixture<TFixture> where TFixture : ServerFixture
{
    protected readonly TestServer server;

    protected ServerTests(TFixture fixture)
    {
        server = fixture.Server;
    }
}

/// <summary>
/// A player or construct connection: messages framed with their length first, as ServerTerminal
/// frames them.
/// </summary>
public sealed class NetClient : IDisposable
{
    readonly TcpClient client;
    readonly NetworkStream stream;

    public NetClient(int port)
    {
        client = new TcpClient("localhost", port);
        stream = client.GetStream();
        stream.ReadTimeout = 60000;
    }

    public int Available => client.Available;

    public void Send(MessageType type, MessageBase msg = null)
    {
        SendBody(msg == null ? MessageComposer.Serialize((short)type) : MessageComposer.Serialize((short)type, msg));
    }

    public void SendBody(byte[] body)
    {
        stream.Write(BitConverter.GetBytes(body.Length), 0, 4);
        stream.Write(body, 0, body.Length);
    }

    public T Receive<T>(MessageType expected) where T : MessageBase
    {
        var (type, msg) = Receive();
        Assert.True(type == expected, $"Expected {expected}, got {type}" + (msg is ConnectionDeclinedMsg d ? ": " + d.ReasonFeedback : ""));
        return (T)msg;
    }

    public void ReceiveDeclined(ConnectionDeclinedMsg.Reason reason)
    {
        Assert.Equal((short)reason, Receive<ConnectionDeclinedMsg>(MessageType.ConnectionDeclined).ReasonCode);
    }

    public (MessageType, MessageBase) Receive()
    {
        byte[] size = Read(4);
        Assert.True(size != null, "The connection was closed.");
        MessageComposer.Deserialize(Read(BitConverter.ToInt32(size, 0)), out short type, out MessageBase msg);
        return ((MessageType)type, msg);
    }

    /// <summary>
    /// Null when the server closes the connection.
    /// </summary>
    public byte[] Read(int count)
    {
        var buffer = new byte[count];
        for (int read = 0, n; read < count; read += n)
            if ((n = stream.Read(buffer, read, count - read)) == 0)
                return null;
        return buffer;
    }

    public void Dispose()
    {
        client.Close();
    }
}

/// <summary>
/// A person in the IRC channels.
/// </summary>
public sealed class IrcUser : IDisposable
{
    readonly TcpClient client;
    readonly StreamReader reader;
    readonly StreamWriter writer;

    public IrcUser(int port, string nick)
    {
        client = new TcpClient("localhost", port);
        reader = new StreamReader(client.GetStream());
        writer = new StreamWriter(client.GetStream()) { NewLine = "\r\n", AutoFlush = true };
        client.ReceiveTimeout = 30000;
        Send("NICK " + nick);
        Send("USER " + nick + " 0 * :" + nick);
        WaitFor(" 001 ");
    }

    public void Send(string line)
    {
        writer.WriteLine(line);
    }

    /// <summary>
    /// Reads lines until one holds each of the texts, and returns it.
    /// </summary>
    public string WaitFor(params string[] texts)
    {
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            if (line.StartsWith("PING"))
                Send("PONG" + line.Substring(4));
            if (texts.All(line.Contains))
                return line;
        }
        throw new IOException("IRC connection closed before: " + string.Join(" ", texts));
    }

    public void Dispose()
    {
        client.Close();
    }
}
