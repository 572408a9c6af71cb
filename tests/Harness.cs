using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Xunit;

// Settings.Shared, Launcher.Shared and the environment are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sidekik.Tests;

/// <summary>A real Session on a free port, with adb's stand-in answering from a folder of its own.</summary>
sealed class Harness : IDisposable
{
    static readonly string Root = Directory.CreateTempSubdirectory("sidekik-tests").FullName;

    // Settings and the log go to a temporary folder, set before either is first read.
    [ModuleInitializer]
    internal static void KeepOutOfUserFolders()
    {
        // The folders must exist, or GetFolderPath answers "" and both land in the working folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
        // A value other than its default, for the test that the file is read back.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Root, "config", "Sidekik")).FullName, "settings.json"), "{\"Fps\": 30}");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
    }

    public readonly Session Session;
    public readonly string Dir = Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;
    public readonly int Port;

    public Harness(LinkMode mode = LinkMode.Auto, params string[] devices)
    {
        File.WriteAllLines(Path.Combine(Dir, "devices"), devices);
        File.WriteAllText(Path.Combine(Dir, "installed"), "com.ralnotix.tablet\n");
        Environment.SetEnvironmentVariable("ADB_STUB_DIR", Dir);
        Environment.SetEnvironmentVariable("ANDROID_HOME", Path.Combine(RepoRoot(), "stubs", "android-sdk"));

        var listener = new TcpListener(IPAddress.Any, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Settings.Shared.Port = Port;
        Settings.Shared.RouteProbe = "127.0.0.1";
        Settings.Shared.LinkMode = mode;

        Session = new Session();
        Session.Start();
    }

    /// <summary>What adb's stand-in was asked, one call a line.</summary>
    public string[] Calls
    {
        get
        {
            var path = Path.Combine(Dir, "calls");
            return File.Exists(path) ? File.ReadAllLines(path) : [];
        }
    }

    /// <summary>A second `devices -l` starts only once the first poll has set every device up.</summary>
    public void WaitForFirstPoll() => Eventually(() => Calls.Count(c => c == "devices -l") >= 2);

    public static void Eventually(Func<bool> condition)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(sw.ElapsedMilliseconds < 10_000, "condition not met within 10 s");
            Thread.Sleep(20);
        }
    }

    static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return dir.FullName;
    }

    public void Dispose() => Session.Stop();
}

/// <summary>Plays the tablet by the wire format: type, u32 big-endian length, payload.</summary>
sealed class Tablet : IDisposable
{
    readonly TcpClient _tcp = new();
    readonly NetworkStream _stream;

    public Tablet(int port, string handshakeJson) : this(port, 0, Encoding.UTF8.GetBytes(handshakeJson)) { }

    public Tablet(int port, byte firstType, byte[] firstPayload)
    {
        _tcp.Connect(IPAddress.Loopback, port);
        _stream = _tcp.GetStream();
        _stream.ReadTimeout = 10_000;
        Send(firstType, firstPayload);
    }

    public static string Handshake(string link = "auto", bool linkExplicit = false) => JsonSerializer.Serialize(
        new { model = "SM X200", width = 2560, height = 1600, refresh = 120, link, linkExplicit });

    public void Send(ControlType type, byte[] payload) => Send((byte)type, payload);

    void Send(byte type, byte[] payload)
    {
        var head = new byte[5];
        head[0] = type;
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(1), (uint)payload.Length);
        _stream.Write([.. head, .. payload]);
    }

    public (PacketType Type, byte[] Payload) Read()
    {
        var head = new byte[5];
        _stream.ReadExactly(head);
        var payload = new byte[BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(1))];
        _stream.ReadExactly(payload);
        return ((PacketType)head[0], payload);
    }

    /// <summary>The payload of the next packet of this type; others are passed over.</summary>
    public byte[] Next(PacketType type)
    {
        while (true)
        {
            var (t, payload) = Read();
            if (t == type) return payload;
        }
    }

    public bool ClosedByServer()
    {
        try { return _stream.Read(new byte[1]) == 0; }
        catch (IOException e) { return e.InnerException is SocketException { SocketErrorCode: SocketError.ConnectionReset }; }
    }

    public void Dispose() => _tcp.Dispose();
}
