using System;
using System.Buffers.Binary;
using System.Text;
using System.Threading;
using Vortice.Direct3D11;

namespace Sidekik;

/// <summary>
/// Whole-app orchestration: TCP server → handshake → capture → convert → encode → send → back-pressure.
/// One tablet session at a time.
/// </summary>
class Session
{
    public readonly AdbBridge Adb;
    public readonly Stats Stats = new Stats();
    readonly StreamServer _server = new StreamServer(Settings.Shared.Port);
    readonly Settings _s = Settings.Shared;
    readonly MdnsAdvertiser _mdns = new MdnsAdvertiser();
    readonly InputInjector _input = new InputInjector();
    readonly FlowControl _flow = new FlowControl();
    readonly object _pipelineLock = new object();
    Gpu _gpu;
    StreamClient _client;
    MonitorCapture _capture;
    Nv12Converter _converter;
    H264Encoder _encoder;
    Timer _ping;
    byte[] _lastConfig;

    public SessionState State { get; private set; }
    public string StateText { get; private set; } = "Waiting for tablet";
    /// <summary>The monitor currently being streamed.</summary>
    public MonitorInfo Monitor { get; private set; }
    public event Action Changed;
    /// <summary>Fired (off the UI thread) when the tablet's mode switch was adopted on Windows.</summary>
    public event Action<LinkMode> LinkAdopted;

    public Session()
    {
        Adb = new AdbBridge(_s.Port);
    }

    void SetState(SessionState st, string text)
    {
        State = st;
        StateText = text;
        Log.Info($"state: {st} {text}");
        Changed?.Invoke();
    }

    public void Start()
    {
        try
        {
            _server.Start();
        }
        catch (Exception e)
        {
            SetState(SessionState.Failed, $"Port {_s.Port} busy: {e.Message}");
            return;
        }

        // Attach takes the pipeline lock and can sleep inside StartPipeline, so it runs on a pool
        // thread rather than on the thread that raised ClientConnected.
        _server.ClientConnected += c => ThreadPool.QueueUserWorkItem(_ => Attach(c));
        Adb.Start();
        _mdns.Start(_s.Port);
        try
        {
            _gpu = new Gpu();
        }
        catch (Exception e)
        {
            SetState(SessionState.Failed, "No Direct3D 11 GPU: " + e.Message);
            return;
        }

        SetState(SessionState.Waiting, "Waiting for tablet");

        // Capture dies across lock / sleep; refresh the picture when the machine
        // comes back rather than leaving a frozen image on the tablet until the next reconnect.
        Microsoft.Win32.SystemEvents.SessionSwitch += (_, e) =>
        {
            if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionUnlock)
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    // Give the desktop time to come back before a new capture is built. Restart
                    // does nothing if no tablet is attached by then.
                    Thread.Sleep(1500);
                    Log.Info("refreshing picture: unlocked");
                    Restart();
                });
        };
        Microsoft.Win32.SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode == Microsoft.Win32.PowerModes.Resume)
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    Thread.Sleep(2500);
                    Log.Info("refreshing picture: resumed");
                    Restart();
                });
        };
    }

    public void Stop()
    {
        // The pipeline is torn down under the lock so that OnFrame cannot be using the converter
        // or encoder while they are disposed.
        lock (_pipelineLock)
        {
            Teardown();
            _client?.Close();
            _client = null;
        }
        _server.Stop();
        Adb.Stop();
        _mdns.Stop();
    }

    /// <summary>Rebuild the pipeline without the tablet reconnecting (refresh button etc.).</summary>
    public void Restart()
    {
        ThreadPool.QueueUserWorkItem(_ =>
        {
            lock (_pipelineLock)
            {
                // With no tablet attached there is nothing to rebuild. The next Attach starts the
                // pipeline itself.
                if (_client == null) return;
                Teardown();
                StartPipeline(_client);
            }
        });
    }

    /// <summary>
    /// Close the current connection and relaunch the tablet app so it connects again.
    /// </summary>
    public void Reconnect()
    {
        ThreadPool.QueueUserWorkItem(_ =>
        {
            lock (_pipelineLock)
            {
                _client?.Close();
            }
            // The relaunch runs outside the pipeline lock, so frames and acks are not blocked
            // while adb works.
            Adb.Relaunch();
        });
    }

    public void SetLink(LinkMode m)
    {
        _s.LinkMode = m;
        Log.Info("link mode -> " + LinkModes.Key(m));
        Adb.ApplyTunnels();
        lock (_pipelineLock)
        {
            if (_client != null)
            {
                // Tell the connected tablet the new mode and let it switch its own route.
                _client.Send(Packets.Link(m, Lan.PrimaryIPv4(), Settings.Shared.Port, false));
                return;
            }
            // With no tablet connected, relaunching the app makes it connect using the new mode.
            Adb.Relaunch();
        }
    }

    /// <summary>What the transport actually is. Wireless adb communicates through loopback
    /// too, so its arrival must be named apart from USB.</summary>
    string LinkLabel(StreamClient c)
    {
        if (!c.IsLoopback) return "Wi-Fi " + c.Peer;
        return Adb.HasUsbDevice ? "USB" : "wireless adb";
    }

    void Attach(StreamClient c)
    {
        lock (_pipelineLock)
        {
            var hs = c.Handshake;
            Stats.Link = LinkLabel(c);
            Log.Info($"link: {Stats.Link}, tablet mode {LinkModes.Key(hs.LinkMode)}"
                     + (hs.LinkExplicit ? " (chosen on tablet)" : ""));

            // An explicit choice made on the tablet wins over our own preference, written
            // through so it outlives this connection. A peer that did not declare its choice
            // must not rewrite the host setting.
            if (hs.LinkExplicit && hs.LinkMode != _s.LinkMode)
            {
                _s.LinkMode = hs.LinkMode;
                Adb.ApplyTunnels();
                LinkAdopted?.Invoke(hs.LinkMode);
            }

            // The field is cleared before Close so that the old client's Closed handler sees it
            // was superseded. Otherwise it would tear down the pipeline built for the new client.
            if (_client != null)
            {
                var old = _client;
                _client = null;
                old.Close();
            }
            Teardown();
            _client = c;

            c.Control += (t, d) => OnControl(c, t, d);
            c.Closed += () =>
            {
                lock (_pipelineLock)
                {
                    if (!ReferenceEquals(_client, c)) return; // superseded
                    Log.Info("tablet disconnected");
                    _input.Reset();
                    Teardown();
                    _client = null;
                    Stats.Link = "";
                    SetState(SessionState.Waiting, "Waiting for tablet");
                }
            };
            // Started only after the Control and Closed handlers are attached, so no event is
            // raised before they exist.
            c.Start();

            // Already on the wanted transport → stream straight away. Otherwise ask the tablet to
            // change route instead of streaming on the wrong one: the link type contradicts the
            // mode, or the connection is loopback without an adb USB device.
            bool refusedUsb = c.IsLoopback && !Adb.HasUsbDevice;
            var wantsTransportSwitch =
                (_s.LinkMode == LinkMode.Usb && !c.IsLoopback)
                || (_s.LinkMode == LinkMode.Wifi && c.IsLoopback);
            if (wantsTransportSwitch || refusedUsb)
            {
                Log.Info($"link {Stats.Link} contradicts mode {LinkModes.Key(_s.LinkMode)}; asking the tablet to reconnect");
                // No pipeline is started on this connection. The tablet is told the wanted mode
                // and is expected to reconnect.
                c.Send(Packets.Hello(0, 0, 0));
                c.Send(Packets.Link(_s.LinkMode, Lan.PrimaryIPv4(), _s.Port, refusedUsb));
                return;
            }
            StartPipeline(c);
        }
    }

    // Called with _pipelineLock held (Attach, Restart).
    void StartPipeline(StreamClient c)
    {
        // _gpu stays null when Start could not create the Direct3D 11 device.
        if (_gpu == null)
        {
            SetState(SessionState.Failed, "No Direct3D 11 GPU");
            return;
        }
        var hs = c.Handshake;
        SetState(SessionState.Starting, "Starting stream to " + hs.Model);
        try
        {
            var mon = Displays.Pick(_s.Display);
            if (mon == null) throw new Exception("no monitor found");

            // The tablet's own panel matches this monitor: give it a moment to settle, then pick it again.
            if (Displays.MatchTablet(mon, hs.PanelWidth, hs.PanelHeight, hs.MaxRefresh))
            {
                Thread.Sleep(700);
                mon = Displays.Pick(mon.Device) ?? mon;   // the re-pick may find it gone or rotated
            }
            Monitor = mon;
            // The rate is the tablet's refresh, floored at 30 and capped by the setting. With the
            // setting at 60: a tablet at 120 gets 60, and one at 0 gets 30.
            int fps = Math.Min(_s.Fps, Math.Max(30, hs.MaxRefresh));

            _capture = new MonitorCapture(_gpu, mon.HMonitor);
            double scale = ResolutionModes.Scale(_s.ResolutionMode);
            // Rounded down to an even size, because NV12 halves chroma in both directions. For
            // example, 1366×768 at 0.5 gives 683×384, which becomes 682×384.
            int encW = (int)(_capture.Width * scale) & ~1;
            int encH = (int)(_capture.Height * scale) & ~1;

            // The setting is in Mbps, so 20 becomes 20,000,000 bit/s. Zero picks a bitrate from
            // the size and frame rate.
            int bitrate = _s.BitrateMbps > 0 ? _s.BitrateMbps * 1_000_000 : H264Encoder.AutoBitrate(encW, encH, fps);
            _converter = new Nv12Converter(_gpu, encW, encH);
            _encoder = new H264Encoder(_gpu, encW, encH, fps, bitrate);
            _encoder.Encoded += (data, key, micros) => Deliver(c, data, key, micros);
            _encoder.EncodeTime += ms => Stats.OnEncodeTime(ms);

            _flow.Reset();
            // Cleared so that the new encoder's first output is sent only with fresh parameter
            // sets.
            _lastConfig = null;
            _input.Bounds = mon.Bounds;
            Launcher.Shared.DisplayBounds = mon.Bounds;

            c.Send(Packets.Hello(encW, encH, fps));
            // Echo the current mode and transport explicitly.
            c.Send(Packets.Link(_s.LinkMode, Lan.PrimaryIPv4(), _s.Port, false));
            c.Send(Packets.Json(PacketType.Dock, Launcher.Shared.DockJson()));
            // hook the capture instance directly so frames from a replaced capture are recognised as stale
            var cap = _capture;
            cap.Frame += (tex, micros) => OnFrame(cap, tex, micros);
            cap.Start();
            // The first frame the tablet gets must be a keyframe that carries SPS/PPS.
            _encoder.RequestKeyframe();
            StartPing(c);

            string target = mon.IsVirtual ? "virtual display" : (mon.Primary ? "main display (mirror)" : "monitor " + mon.Device.Replace(@"\\.\", ""));
            SetState(SessionState.Streaming, $"{hs.Model} over {Stats.Link} · {target} · {encW}×{encH} @{fps} · H.264 {(_encoder.Hardware ? "GPU" : "CPU")}");
        }
        catch (Exception e)
        {
            Log.Error($"pipeline start failed: {e}");
            Teardown();
            SetState(SessionState.Failed, e.Message);
        }
    }

    void OnFrame(MonitorCapture source, ID3D11Texture2D bgra, ulong micros)
    {
        Stats.OnCaptured();
        // Under the pipeline lock, so Teardown cannot dispose the converter or encoder mid-frame.
        lock (_pipelineLock)
        {
            var conv = _converter;
            var encoder = _encoder;
            // These are frames from a disposed or replaced capture, or frames that arrive after
            // Teardown.
            if (conv == null || encoder == null || !ReferenceEquals(source, _capture)) return;   // stale
            ID3D11Texture2D nv12;
            try { nv12 = conv.Convert(bgra); }
            catch (Exception e) { Log.Warn("convert: " + e.Message); return; }

            // Flow control decides whether this frame goes to the encoder now.
            var submit = _flow.Offer(nv12, micros, out bool deferred);
            if (deferred) Stats.OnDeferred();
            if (submit.HasValue) encoder.Encode(submit.Value.Texture, submit.Value.Micros);
        }
    }

    void Deliver(StreamClient c, byte[] data, bool key, ulong micros)
    {
        // Deliver runs without the pipeline lock, so the encoder is read once. Teardown may clear
        // the field at any moment.
        var encoder = _encoder;
        if (encoder == null) return;
        // Parameter sets go out ahead of every keyframe, so the tablet can start decoding at any
        // keyframe.
        if (key && encoder.ParameterSets != null)
        {
            c.Send(Packets.Config(encoder.Width, encoder.Height, encoder.ParameterSets, micros));
            _lastConfig = encoder.ParameterSets;
        }
        else if (_lastConfig == null)
        {
            // No SPS/PPS sent yet: a delta frame would arrive config-less, so ask for a keyframe
            encoder.RequestKeyframe();
            return;
        }
        c.Send(Packets.Frame(data, key, micros));
        Stats.OnEncoded(data.Length);
    }

    void OnControl(StreamClient c, ControlType t, byte[] d)
    {
        // Messages from a superseded connection are ignored.
        if (!ReferenceEquals(c, _client)) return;
        switch (t)
        {
            case ControlType.Input:
                _input.Handle(d);
                break;
            case ControlType.RequestKeyframe:
                _encoder?.RequestKeyframe();
                break;
            case ControlType.FrameAck:
                if (d.Length >= 8)
                    lock (_pipelineLock)
                    {
                        // An ack frees a window slot and may release a frame that Offer held back.
                        var next = _flow.Ack(BinaryPrimitives.ReadUInt64BigEndian(d));
                        if (next.HasValue) _encoder?.Encode(next.Value.Texture, next.Value.Micros);
                    }
                break;
            case ControlType.Pong:
                if (d.Length >= 8)
                {
                    ulong sent = BinaryPrimitives.ReadUInt64BigEndian(d);
                    // The pong echoes the ping's own timestamp, so this is the round trip in whole
                    // milliseconds.
                    int rtt = (int)((Clock.NowMicros - sent) / 1000);
                    Stats.RttMs = rtt;
                    // The window grows one slot per 12 ms of round trip. Integer steps: 0 ms gives
                    // 3, 4 ms gives 4, and 40 ms gives 7.
                    _flow.Window = 3 + (rtt + 8) / 12;   // deeper pipeline only where the wire needs it
                    Stats.Window = _flow.Window;
                }
                break;
            case ControlType.Stats:
                var rep = StatsReport.Parse(d);
                if (rep.HasValue) Stats.Tablet = rep.Value;
                break;
            case ControlType.Launch:
                Launcher.Shared.Launch(Encoding.UTF8.GetString(d));
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    // Wait before resending the dock so that it reflects the program that was just
                    // launched.
                    Thread.Sleep(2000);
                    c.Send(Packets.Json(PacketType.Dock, Launcher.Shared.DockJson()));
                });
                break;
            case ControlType.Refresh:
                Log.Info("refreshing picture: requested by the tablet");
                Restart();
                break;
            case ControlType.ListApps:
                ThreadPool.QueueUserWorkItem(_ => c.Send(Packets.Json(PacketType.Apps, Launcher.Shared.AppsJson())));
                break;
            case ControlType.SetDock:
                Launcher.Shared.SetItems(Encoding.UTF8.GetString(d));
                c.Send(Packets.Json(PacketType.Dock, Launcher.Shared.DockJson()));
                break;
            case ControlType.AppAction:
                // The payload is split at the first newline only. Without a newline nothing runs,
                // but the dock is still resent.
                string[] parts = Encoding.UTF8.GetString(d).Split('\n', 2);
                if (parts.Length == 2) Launcher.Shared.AppAction(parts[0], parts[1]);
                ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(1500); c.Send(Packets.Json(PacketType.Dock, Launcher.Shared.DockJson())); });
                break;
        }
    }

    void StartPing(StreamClient c)
    {
        // Only one ping timer may run. A restart replaces the old one.
        _ping?.Dispose();
        int tick = 0;
        _ping = new Timer(_ =>
        {
            c.Send(Packets.Ping(Clock.NowMicros));
            Stats.Tick();
            // The timer fires every second, so stats are logged about every 5 seconds.
            if (++tick % 5 == 0) Log.Info("stats: " + Stats.Summary);
        }, null, 1000, 1000);
    }

    void Teardown()
    {
        // Callers hold the pipeline lock. The capture is disposed before the encoder and converter
        // that its frames feed.
        _ping?.Dispose(); _ping = null;
        _flow.Reset();
        _capture?.Dispose(); _capture = null;
        _encoder?.Dispose(); _encoder = null;
        _converter?.Dispose(); _converter = null;
    }
}
