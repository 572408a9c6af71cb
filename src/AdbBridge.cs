using System.Diagnostics;

namespace Sidekik;

record AdbDevice(string Serial, string Model, string Identity)
{
    /// <summary>
    /// Any serial with a colon, containing "_adb-tls-connect" or starting with "adb-" counts as
    /// wireless; every other serial is treated as USB.
    /// </summary>
    public bool IsUsb => !Serial.Contains(':') && !Serial.Contains("_adb-tls-connect") && !Serial.StartsWith("adb-");
}

/// Automatic USB setup via adb. Install the tablet app, plug the cable in, and
/// video appears a few seconds later: adb reverse forwards the tablet's
/// localhost:PORT to the PC, and the app is launched with the matching
/// --es link extra. Wireless adb shows up in the same device list and gets the
/// same treatment. If adb or the app is missing, the Wi-Fi link still works.
class AdbBridge
{
    const string Activity = "com.ralnotix.tablet/.MainActivity";

    readonly int _port;
    System.Threading.Timer? _timer;
    readonly object _gate = new();
    Dictionary<string, AdbDevice> _known = new();
    int _polling;

    public string? AdbPath { get; private set; }

    public AdbBridge(int port)
    {
        _port = port;
    }

    /// <summary>
    /// The candidates are checked in list order and the first file that exists wins, so SDK
    /// locations beat any adb.exe found on PATH. Returns null when none exists.
    /// </summary>
    public static string? Locate()
    {
        var candidates = new List<string>();
        foreach (var name in new[] { "ANDROID_HOME", "ANDROID_SDK_ROOT" })
        {
            var env = Environment.GetEnvironmentVariable(name);
            if (env != null) candidates.Add(Path.Combine(env, "platform-tools", "adb.exe"));
        }
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Android", "Sdk", "platform-tools", "adb.exe"));
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "platform-tools", "adb.exe"));
        candidates.Add(@"C:\platform-tools\adb.exe");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var p in path.Split(';', StringSplitOptions.RemoveEmptyEntries))
            candidates.Add(Path.Combine(p.Trim(), "adb.exe"));
        return candidates.FirstOrDefault(File.Exists);
    }

    public void Start()
    {
        AdbPath = Locate();
        if (AdbPath == null)
        {
            Log.Warn("adb.exe not found; USB auto-setup disabled (Wi-Fi still works)");
            return;
        }
        Log.Info($"adb at {AdbPath}");

        // A due time of 0 polls at once, then every 2000 ms on the thread pool, so Poll can run
        // while an earlier Poll is still going.
        _timer = new System.Threading.Timer(_ => Poll(), null, 0, 2000);
    }

    public void Stop() => _timer?.Dispose();

    /// <summary>
    /// Returns a copy, so callers can enumerate it while Poll replaces _known.
    /// </summary>
    public List<AdbDevice> Devices { get { lock (_gate) return _known.Values.ToList(); } }
    public bool HasUsbDevice => Devices.Any(d => d.IsUsb);

    /// Relaunch the tablet app with the current mode and re-point its reverse
    /// tunnel even when the device was already attached.
    public void Relaunch()
    {
        ThreadPool.QueueUserWorkItem(_ =>
        {
            foreach (var d in Devices) Setup(d, launch: true);
        });
    }

    /// Re-apply only the adb reverse tunnel, without relaunching the app.
    /// Needed when the port changes: the forward is bound to the port it was
    /// set up with, so a fresh listen on a new port stays unreachable from the
    /// tablet until its tunnel is repointed.
    public void ApplyTunnels()
    {
        ThreadPool.QueueUserWorkItem(_ =>
        {
            foreach (var d in Devices) Setup(d, launch: false);
        });
    }

    void Poll()
    {
        // The 2 s timer can outlive a slow `adb devices -l`, and two overlapping
        // polls would each report every device as newly attached, relaunching
        // twice. Coalesce into whichever poll is already in flight.
        if (Interlocked.Exchange(ref _polling, 1) == 1) return;
        try
        {
            var (output, timedOut) = Run("devices -l");
            if (timedOut)
            {
                Log.Warn("adb devices timed out; keeping the current device list");
                return;
            }

            var current = new Dictionary<string, AdbDevice>();
            // Skip(1) drops the header line. Devices in any state other than "device", such as
            // unauthorized or offline, are left out.
            foreach (var line in output.Split('\n').Skip(1))
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2 || parts[1] != "device") continue;
                if (parts[0].StartsWith("emulator-")) continue;
                // Underscores become spaces ("model:SM_X200" gives "SM X200"). When no model field
                // is present, the serial is used.
                var model = parts.FirstOrDefault(p => p.StartsWith("model:"))?.Substring(6).Replace('_', ' ') ?? parts[0];
                var identity = string.Join(" ", parts.Where(p => p.StartsWith("model:") || p.StartsWith("device:") || p.StartsWith("product:")));
                // Identity links the USB and wireless transports of one tablet. With no model,
                // device or product field it falls back to the serial, so it never matches another
                // transport.
                current[parts[0]] = new AdbDevice(parts[0], model, identity.Length > 0 ? identity : parts[0]);
            }

            List<AdbDevice> added;
            lock (_gate)
            {
                added = current.Values.Where(d => !_known.ContainsKey(d.Serial)).ToList();
                foreach (var gone in _known.Keys.Where(k => !current.ContainsKey(k)))
                    Log.Info($"device detached: {gone}");
                // _known is swapped for a new dictionary rather than edited, so copies already
                // handed out are unaffected.
                _known = current;
            }

            // USB devices first.
            foreach (var d in added.OrderByDescending(d => d.IsUsb))
            {
                var kind = d.IsUsb ? "USB" : "wireless adb";
                Log.Info($"device attached: {d.Model} ({d.Serial}, {kind})");
                Setup(d, launch: true);
            }
        }
        finally
        {
            Interlocked.Exchange(ref _polling, 0);
        }
    }

    void Setup(AdbDevice d, bool launch)
    {
        var mode = Settings.Shared.LinkMode;

        // A wireless transport of a tablet that is also attached over USB is skipped.
        if (!d.IsUsb && Devices.Any(u => u.IsUsb && u.Identity == d.Identity))
        {
            Log.Info($"ignoring wireless transport {d.Serial}: same tablet is on USB");
            return;
        }

        // In any other case, a reverse left from an earlier mode or port setup is removed, so the
        // tablet's localhost:port no longer leads to the PC.
        if (d.IsUsb && mode != LinkMode.Wifi)
        {
            var output = Run($"-s {d.Serial} reverse tcp:{_port} tcp:{_port}").Output;
            // Output that starts with the port number is taken as success. Any other non-empty
            // text is logged.
            if (output.Length > 0 && !output.Trim().StartsWith(_port.ToString()))
                Log.Warn($"adb reverse: {output.Trim()}");
        }
        else
        {
            Run($"-s {d.Serial} reverse --remove tcp:{_port}");
        }

        if (!launch || !Settings.Shared.AutoLaunchTablet) return;

        // The host extra is added only when a LAN IPv4 address is found.
        var host = Lan.PrimaryIPv4();
        var cmd = $"-s {d.Serial} shell am start -n {Activity} --es link {LinkModes.Key(mode)} --ei port {_port}"
                + (host != null ? $" --es host {host}" : "");
        var result = Run(cmd).Output;
        // Any "Error" in the am start output is reported as a missing app.
        if (result.Contains("Error"))
            Log.Warn($"tablet app not installed on {d.Model}: {result.Trim()}");
    }

    /// `timedOut` lets callers tell "no output" apart from "adb is hung". This
    /// is the difference between Poll() keeping a good device list and wiping
    /// it on a single slow `adb devices`.
    (string Output, bool timedOut) Run(string args, int timeoutMs = 10000)
    {
        // Without adb every call returns empty output with timedOut false.
        if (AdbPath == null) return ("", false);
        try
        {
            var psi = new ProcessStartInfo(AdbPath, args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi)!;

            // Reading both streams has to overlap with WaitForExit: adb fills
            // the pipe buffer and blocks on write if nothing is draining it.
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            // On timeout the whole process tree is killed and any partial output is discarded.
            if (!p.WaitForExit(timeoutMs))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                return ("", true);
            }
            // stderr follows stdout. Result waits for each stream to reach its end.
            return (stdout.Result + stderr.Result, false);
        }
        catch (Exception e)
        {
            // A failure to start reports empty output, not a timeout, so Poll treats it as "no
            // devices" and detaches everything.
            Log.Warn($"adb {args}: {e.Message}");
            return ("", false);
        }
    }
}
