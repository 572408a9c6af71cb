using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Sidekik.Tests;

public class SessionTests
{
    [Fact]
    public void LoopbackTabletWithoutUsbDeviceIsToldToReconnect()
    {
        using var h = new Harness();
        using var t = new Tablet(h.Port, Tablet.Handshake());

        // A handshake is answered with Hello first and Link second.
        var hello = t.Read();
        Assert.Equal(PacketType.Hello, hello.Type);
        Assert.Equal(new byte[12], hello.Payload);   // no stream on this connection
        var link = t.Read();
        Assert.Equal(PacketType.Link, link.Type);
        var json = JsonDocument.Parse(link.Payload).RootElement;
        Assert.Equal("auto", json.GetProperty("link").GetString());
        Assert.Equal("127.0.0.1", json.GetProperty("host").GetString());
        Assert.Equal(h.Port, json.GetProperty("port").GetInt32());
        Assert.True(json.GetProperty("refusedUsb").GetBoolean());
    }

    /// <summary>
    /// This passes only if Settings.Shared was first read after the module initializer in Harness
    /// had pointed XDG_CONFIG_HOME at its own settings file.
    /// </summary>
    [Fact]
    public void SettingsFileIsReadBack() => Assert.Equal(30, Settings.Shared.Fps);   // written by the Harness

    [Fact]
    public void TrayActionsReachTheConnectedTabletAndAdb()
    {
        using var h = new Harness(LinkMode.Auto, AdbBridgeTests.UsbTablet);
        h.WaitForFirstPoll();
        using var t = new Tablet(h.Port, Tablet.Handshake());
        // The tablet's handshake is handled asynchronously, so the test waits until the link is
        // counted as USB before switching it.
        Harness.Eventually(() => h.Session.Stats.Link == "USB");

        // One call has three effects: a Link packet to the connected tablet, the saved setting,
        // and the adb reverse removed for the port.
        h.Session.SetLink(LinkMode.Wifi);
        Assert.Equal("wifi", JsonDocument.Parse(t.Next(PacketType.Link)).RootElement.GetProperty("link").GetString());
        Assert.Equal("wifi", Settings.Shared.Link);
        Harness.Eventually(() => h.Calls.Contains($"-s R52N0 reverse --remove tcp:{h.Port}"));

        // Reconnect closes the tablet's socket from the server side; the app is then started again
        // with the new link.
        h.Session.Reconnect();
        Assert.True(t.ClosedByServer());
        Harness.Eventually(() => h.Session.State == SessionState.Waiting);
        Harness.Eventually(() => h.Calls.Any(c => c.StartsWith("-s R52N0 shell am start") && c.Contains("--es link wifi")));
    }

    [Fact]
    public void ATakenPortIsReported()
    {
        using var h = new Harness();
        // This Session uses the same Settings.Shared.Port that the Harness session already listens
        // on, so its Start fails and it reports the busy port rather than throwing.
        var second = new Session();
        second.Start();
        Assert.Equal(SessionState.Failed, second.State);
        Assert.StartsWith($"Port {h.Port} busy", second.StateText);
    }

    [Fact]
    public void OnlyAnExplicitLinkChoiceIsAdopted()
    {
        using var h = new Harness();
        LinkMode? adopted = null;
        h.Session.LinkAdopted += m => adopted = m;

        // The tablet asks for wifi with linkExplicit set, so the choice is raised through
        // LinkAdopted and saved.
        using (var t = new Tablet(h.Port, Tablet.Handshake("wifi", linkExplicit: true))) t.Next(PacketType.Link);
        Assert.Equal(LinkMode.Wifi, adopted);
        Assert.Equal("wifi", Settings.Shared.Link);

        adopted = null;
        // Without linkExplicit, the usb request is neither adopted nor saved, and the earlier wifi
        // setting remains.
        using (var t = new Tablet(h.Port, Tablet.Handshake("usb"))) t.Next(PacketType.Link);
        Assert.Null(adopted);
        Assert.Equal("wifi", Settings.Shared.Link);
    }

    [Fact, UnsupportedOSPlatform("windows")]
    public void DockIsSetListedAndLaunched()
    {
        using var h = new Harness();
        // The script touches a file named after itself with ".ran" added, which is how the launch
        // is detected below.
        string script = Path.Combine(h.Dir, "launch.sh");
        File.WriteAllText(script, "#!/bin/sh\ntouch \"$0.ran\"\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using var t = new Tablet(h.Port, Tablet.Handshake());

        // Of three entries, only the two apps come back in the Dock reply and in the saved dock;
        // the folder entry is dropped.
        t.Send(ControlType.SetDock, JsonSerializer.SerializeToUtf8Bytes(new[]
        {
            new { kind = "app", target = script, title = "Script" },
            new { kind = "app", target = "/bin/true", title = "True" },
            new { kind = "folder", target = h.Dir, title = "Folder" },
        }));
        var dock = JsonDocument.Parse(t.Next(PacketType.Dock)).RootElement;
        Assert.Equal(["Script", "True"], dock.EnumerateArray().Select(i => i.GetProperty("title").GetString()));
        Assert.Equal(["Script", "True"], Settings.Shared.Dock.Select(i => i.Title));

        t.Send(ControlType.ListApps, []);
        Assert.Equal(JsonValueKind.Array, JsonDocument.Parse(t.Next(PacketType.Apps)).RootElement.GetProperty("apps").ValueKind);

        // The Launch payload is the kind and the target joined by a colon, matching the "app"
        // entries set above.
        t.Send(ControlType.Launch, Encoding.UTF8.GetBytes("app:" + script));
        Harness.Eventually(() => File.Exists(script + ".ran"));
    }

    [Fact]
    public void PongSetsRoundTripAndWindowAndStatsSetTheTabletFigures()
    {
        using var h = new Harness();
        using var t = new Tablet(h.Port, Tablet.Handshake());
        t.Next(PacketType.Link);

        t.Send((ControlType)42, [1, 2, 3]);   // an unknown type is skipped
        var pong = new byte[8];
        // The Pong echoes a timestamp 150 ms in the past, so the measured round trip is at least
        // 150 ms.
        BinaryPrimitives.WriteUInt64BigEndian(pong, Clock.NowMicros - 150_000);
        t.Send(ControlType.Pong, pong);
        // Integer division makes this 3 + 13, so the wait ends once the window has grown to at
        // least 16.
        Harness.Eventually(() => h.Session.Stats.Window >= 3 + 158 / 12);
        Assert.InRange(h.Session.Stats.RttMs, 150, 1000);

        t.Send(ControlType.Stats, new byte[4]);   // too short: no report
        // A Stats report is two big-endian floats, the frames shown per second and then the decode
        // time in milliseconds, which together make up the StatsReport.
        var report = new byte[8];
        BinaryPrimitives.WriteSingleBigEndian(report, 59.5f);
        BinaryPrimitives.WriteSingleBigEndian(report.AsSpan(4), 8.25f);
        t.Send(ControlType.Stats, report);
        Harness.Eventually(() => h.Session.Stats.Tablet != null);
        Assert.Equal(new StatsReport(59.5f, 8.25f), h.Session.Stats.Tablet);
    }

    [Fact]
    public void ClosingTheTabletBringsTheStateBackToWaiting()
    {
        using var h = new Harness();
        Assert.Equal(SessionState.Failed, h.Session.State);   // this machine has no Direct3D 11 GPU
        // Disposing the Tablet at the end of the using block closes the connection, which should
        // return the state to Waiting.
        using (var t = new Tablet(h.Port, Tablet.Handshake())) t.Next(PacketType.Link);
        Harness.Eventually(() => h.Session.State == SessionState.Waiting);
    }

    [Fact]
    public void ABadFirstPacketIsClosedAndTheNextTabletConnects()
    {
        using var h = new Harness();
        // An Input packet of 20 bytes is not a handshake, so the server closes the connection.
        using (var t = new Tablet(h.Port, (byte)ControlType.Input, new byte[20])) Assert.True(t.ClosedByServer());
        // The right packet type, but the JSON is cut short, so the handshake cannot be parsed and
        // the connection is closed.
        using (var t = new Tablet(h.Port, 0, "{\"model\":"u8.ToArray())) Assert.True(t.ClosedByServer());
        // After two rejected connections, the listener still accepts a tablet and answers it with
        // Hello.
        using (var t = new Tablet(h.Port, Tablet.Handshake())) Assert.Equal(new byte[12], t.Next(PacketType.Hello));
    }

    [Fact]
    public void ATabletThatSaysNothingIsClosedAfterFiveSeconds()
    {
        using var h = new Harness();
        using var silent = new TcpClient();
        silent.Connect(IPAddress.Loopback, h.Port);
        silent.ReceiveTimeout = 10_000;
        var sw = Stopwatch.StartNew();
        // A read of 0 bytes means the server closed the connection; the 10 s receive timeout would
        // throw instead. The range brackets five seconds.
        Assert.Equal(0, silent.GetStream().Read(new byte[1]));
        Assert.InRange(sw.ElapsedMilliseconds, 4_500, 7_000);
    }
}
