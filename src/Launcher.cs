/*
 * Holds the list of dock items that the tablet shows and acts on. Items are stored in Settings,
 * built from installed Start Menu shortcuts when none are set, and replaced through SetItems.
 * DockJson and AppsJson serialize the dock and the installed apps, with icons and a running flag.
 * Launch and AppAction find an item's processes by executable name; Launch also moves the window
 * onto DisplayBounds. Shortcut targets and rendered icons are cached per path under locks, because
 * Launch runs on pool threads.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace Sidekik;

/// <summary>
/// The dock widget for Windows: up to six items, replaced via the tablet's SetDock
/// and persisted in the settings. Launching moves the app's window to the
/// captured display.
/// </summary>
internal class Launcher
{
    public static Launcher Shared { get; } = new();

    private const uint SWP_SHOWWINDOW = 0x0040;

    public Native.RECT DisplayBounds; // the captured display rect, for placement
    private readonly Dictionary<string, string> _iconCache = new();
    private readonly Dictionary<string, string> _targetCache = new();

    public List<DockItem> Items
    {
        // The first read fills Settings with the defaults but does not save them; only the setter
        // persists.
        get => Settings.Shared.Dock ?? (Settings.Shared.Dock = Defaults());
        // Any list longer than six items is cut to its first six before it is saved.
        set { Settings.Shared.Dock = value.Take(6).ToList(); Settings.Shared.Save(); }
    }

    private static IEnumerable<string> StartMenuDirs() =>
        new[] { Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) }
        .Where(Directory.Exists);

    private static List<(string name, string path)> Shortcuts()
    {
        var found = new List<(string name, string path)>();
        foreach (var dir in StartMenuDirs())
            try { found.AddRange(Directory.EnumerateFiles(dir, "*.lnk", SearchOption.AllDirectories)
                    .Select(p => (Path.GetFileNameWithoutExtension(p), p))); } catch { }
        // Files under both Start Menus are found recursively, and a folder that fails to enumerate
        // is skipped whole. Names with "uninstall" or "readme" are dropped. Duplicates are matched
        // without regard to case and the first one kept, which is the all-users copy because that
        // folder is listed first.
        return found.Where(s => !s.name.Contains("uninstall", StringComparison.OrdinalIgnoreCase)
                             && !s.name.Contains("readme", StringComparison.OrdinalIgnoreCase))
            .GroupBy(s => s.name, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
            .OrderBy(s => s.name).ToList();
    }

    private List<DockItem> Defaults()
    {
        // What's installed of: browser, explorer, notepad, VS Code.
        var candidates = new[] { "Google Chrome", "Microsoft Edge", "File Explorer", "Notepad", "Visual Studio Code" };
        var shortcuts = Shortcuts();
        // Candidates keep their listed order, and missing ones fall out. At most four are taken,
        // and a plain explorer.exe entry is added when File Explorer was not among them, so there
        // are at most five defaults.
        var items = candidates.Select(w => shortcuts.FirstOrDefault(s => s.name.Equals(w, StringComparison.OrdinalIgnoreCase)))
            .Where(s => s.path is not null)
            .Select(s => new DockItem { Kind = "app", Target = s.path!, Title = s.name })
            .Take(4).ToList();
        if (!items.Any(i => i.Title == "File Explorer"))
            items.Add(new DockItem { Kind = "app", Target = "explorer.exe", Title = "File Explorer" });
        return items;
    }

    /// <summary>
    /// A url item shows Chrome's icon, or an empty string when Chrome is not found.
    /// </summary>
    public string DockJson() => JsonSerializer.Serialize(Items.Select(i => new Dictionary<string, object?>
    {
        ["id"] = i.Id, ["kind"] = i.Kind, ["target"] = i.Target, ["title"] = i.Title,
        ["icon"] = Icon(i.Kind == "app" ? i.Target : (ChromePath() ?? ""), 96),
        ["running"] = Processes(i).Any(),
    }));

    public string AppsJson()
    {
        // An app counts as running when a process has the same name as its shortcut target's file
        // name without extension; a shortcut that cannot be resolved is never running.
        var running = new HashSet<string>(Process.GetProcesses().Select(p => p.ProcessName), StringComparer.OrdinalIgnoreCase);
        // bundleId carries the shortcut path. The stable descending sort puts running apps first
        // and keeps the alphabetical order within each group.
        var apps = Shortcuts().Select(s =>
        {
            var target = Target(s.path);
            return new Dictionary<string, object?>
            {
                ["title"] = s.name, ["bundleId"] = s.path, ["icon"] = Icon(s.path, 64),
                ["running"] = target is not null && running.Contains(Path.GetFileNameWithoutExtension(target)),
            };
        }).OrderByDescending(a => (bool)a["running"]!).ToList();
        // tabs is always an empty list here.
        return JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["apps"] = apps,
            ["tabs"] = Array.Empty<object>(),
        });
    }

    /// SetDock: the tablet sends its list of apps and URLs.
    public void SetItems(string json)
    {
        try
        {
            var items = JsonSerializer.Deserialize<List<DockItem>>(json) ?? new();
            // Only app and url items with a target are kept. Going through the Items setter
            // truncates to six and saves; bad JSON is logged and leaves the dock unchanged.
            Items = items.Where(i => i.Kind is "app" or "url" && !string.IsNullOrEmpty(i.Target)).ToList();
            Log.Info("dock set: " + string.Join(", ", Items.Select(i => i.Title)));
        }
        catch (Exception e) { Log.Warn("dock set: " + e.Message); }
    }

    public void Launch(string id)
    {
        var item = Items.FirstOrDefault(i => i.Id == id);
        if (item is null) return;
        Log.Info($"dock: launch {item.Title}");
        // The work runs on the thread pool because it sleeps and polls while waiting for windows.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                if (item.Kind == "url")
                {
                    var chrome = ChromePath();
                    // When Chrome is installed, the URL is passed to it as an argument; otherwise
                    // the URL itself is opened through the shell.
                    var psi = new ProcessStartInfo(chrome ?? item.Target) { UseShellExecute = chrome is null };
                    if (chrome is not null) psi.ArgumentList.Add(item.Target);
                    Process.Start(psi);
                    // After a fixed 600 ms wait, the first Chrome process with a main window is
                    // placed; if none has one yet, nothing is moved.
                    Thread.Sleep(600);
                    var win = Processes(item).Select(p => p.MainWindowHandle).FirstOrDefault(h => h != nint.Zero);
                    if (win != nint.Zero) Place(win);
                    return;
                }
                // When the app already has a main window, it is brought forward and moved instead
                // of being started again.
                var hwnd = Processes(item).Select(p => p.MainWindowHandle).FirstOrDefault(h => h != nint.Zero);
                if (hwnd != nint.Zero)
                {
                    Native.ForceForeground(hwnd);
                    Place(hwnd);
                }
                else
                {
                    Process.Start(new ProcessStartInfo(item.Target) { UseShellExecute = true });
                    // Polls up to 25 times at 200 ms, about 5 seconds, and stops at the first
                    // process with a main window.
                    for (int i = 0; i < 25; i++) // wait for a main window, then place it
                    {
                        Thread.Sleep(200);
                        var h = Processes(item).Select(p => p.MainWindowHandle).FirstOrDefault(x => x != nint.Zero);
                        if (h != nint.Zero) { Native.ForceForeground(h); Place(h); break; }
                    }
                }
            }
            catch (Exception e) { Log.Warn($"dock: launch {item.Title}: {e.Message}"); }
        });
    }

    public void AppAction(string action, string id)
    {
        var item = Items.FirstOrDefault(i => i.Id == id);
        if (item is null) return;
        Log.Info($"dock: {action} {item.Title}");
        foreach (var p in Processes(item))
        {
            try
            {
                // quit asks each process to close its main window; minimize minimizes every
                // visible, titled top-level window of the process. Any other action does nothing,
                // and errors from one process do not stop the others.
                if (action == "quit") p.CloseMainWindow();
                else if (action == "minimize") foreach (var h in TopWindows((uint)p.Id)) Native.ShowWindow(h, Native.SW_MINIMIZE);
            }
            catch { }
        }
    }

    /// If the window ended up on a different screen (an existing browser window
    /// usually opens where it last was), move it onto the captured display.
    private void Place(nint hwnd)
    {
        var d = DisplayBounds;
        if (d.Width <= 0 || !Native.GetWindowRect(hwnd, out var w)) return;
        int cx = (w.Left + w.Right) / 2, cy = (w.Top + w.Bottom) / 2;
        // The test uses the window's center, so a window mostly on the captured display is left
        // alone.
        if (cx >= d.Left && cx < d.Right && cy >= d.Top && cy < d.Bottom) return; // already there
        if (Native.IsIconic(hwnd)) Native.ShowWindow(hwnd, Native.SW_RESTORE);
        // Each side is capped at the display size. For example, a 2560x1440 window on a 1920x1080
        // display becomes 1920x1080 at the display's corner.
        int sw = Math.Min(w.Width, d.Width), sh = Math.Min(w.Height, d.Height);
        // For example, a 200x150 window on a 1920x1080 display becomes 1536x864, centered with
        // offsets of 192 and 108.
        if (sw < 300 || sh < 200) { sw = d.Width * 4 / 5; sh = d.Height * 4 / 5; } // tiny/odd geometry: 80% of the screen
        Native.SetWindowPos(hwnd, nint.Zero, d.Left + (d.Width - sw) / 2, d.Top + (d.Height - sh) / 2, sw, sh,
            Native.SWP_NOZORDER | SWP_SHOWWINDOW);
        Log.Info("dock: moved window to the tablet display");
    }

    private static List<nint> TopWindows(uint pid)
    {
        var found = new List<nint>();
        // Keeps only visible, unowned windows with a title that belong to the given process id,
        // and returning true continues the enumeration through every window.
        Native.EnumWindows((h, _) =>
        {
            Native.GetWindowThreadProcessId(h, out uint p);
            if (p == pid && Native.IsWindowVisible(h) && Native.GetWindow(h, Native.GW_OWNER) == nint.Zero
                && Native.GetWindowTextLength(h) > 0) found.Add(h);
            return true;
        }, nint.Zero);
        return found;
    }

    /// Running processes of the item's app; URLs belong to Chrome.
    private IEnumerable<Process> Processes(DockItem item)
    {
        // The lookup uses the executable file name without extension, so every process with that
        // name matches, including ones started elsewhere.
        var path = item.Kind == "url" ? ChromePath() : Target(item.Target);
        if (path is null) return Enumerable.Empty<Process>();
        return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path));
    }

    private string? Target(string path)
    {
        // Paths that are not .lnk files are taken as the target itself.
        if (!path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) return path;
        lock (_targetCache)
        {
            if (_targetCache.TryGetValue(path, out var t)) return t;
            try
            {
                // Shortcuts are resolved through the WScript.Shell COM object. A missing target
                // and a failure are both stored as null, so a path is only tried once.
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
                t = (string?)shell.CreateShortcut(path).TargetPath;
                if (string.IsNullOrEmpty(t)) t = null;
            }
            catch { t = null; }
            _targetCache[path] = t;
            return t;
        }
    }

    private static string? ChromePath()
    {
        // The machine-wide App Paths entry is checked before the per-user one, and a path is
        // returned only if that file exists.
        foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            var p = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe")?.GetValue(null) as string;
            if (p is not null && File.Exists(p)) return p;
        }
        return null;
    }

    /// Associated icon of the exe/shortcut as base64 PNG ("" if unavailable). Cached.
    private string Icon(string path, int size)
    {
        if (string.IsNullOrEmpty(path)) return "";
        // The same path is cached separately for each size, such as 96 for the dock and 64 for the
        // app list.
        var key = $"{path}@{size}";
        lock (_iconCache)
        {
            if (_iconCache.TryGetValue(key, out var cached)) return cached;
            string b64 = "";
            try
            {
                // When the path is not an existing file, its shortcut target is tried, then the
                // path itself as given.
                string icpath = File.Exists(path) ? path : (Target(path) ?? path);
                using var ico = System.Drawing.Icon.ExtractAssociatedIcon(icpath);
                if (ico is not null)
                {
                    using var bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawIcon(ico, new Rectangle(0, 0, size, size));
                    }
                    using var ms = new MemoryStream();
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    b64 = Convert.ToBase64String(ms.ToArray());
                }
            }
            catch { }
            // Empty results are cached too, so an icon that fails is not retried.
            _iconCache[key] = b64;
            return b64;
        }
    }
}
