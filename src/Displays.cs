/*
 * Lists the monitors on the desktop and chooses one to capture. A monitor counts as virtual when
 * the description of its display adapter contains a known hint. All joins each monitor to a
 * device-name to adapter-description map built first. Pick and MatchTablet both work from the
 * MonitorInfo values All returns.
 */
using System.Runtime.InteropServices;

namespace Sidekik;

internal static class Displays
{
    /// <summary>
    /// Matched case-insensitively as substrings of the adapter description.
    /// </summary>
    static readonly string[] VirtualHints = ["virtual", "idd", "vdd", "parsec", "usbmmidd", "spacedesk", "amyuni", "deskreen", "sidekik"];

    public static List<MonitorInfo> All()
    {
        var adapters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Adapters are enumerated by index until the call fails, and keyed by device name so
        // monitors can be joined to them through szDevice.
        for (uint i = 0; ; i++)
        {
            var dd = new Native.DISPLAY_DEVICE { cb = Marshal.SizeOf<Native.DISPLAY_DEVICE>() };
            if (!Native.EnumDisplayDevices(null, i, ref dd, 0)) break;
            adapters[dd.DeviceName] = dd.DeviceString;
        }

        var list = new List<MonitorInfo>();
        Native.EnumDisplayMonitors(nint.Zero, nint.Zero, (nint h, nint a, ref Native.RECT _, nint __) =>
        {
            var mi = new Native.MONITORINFOEX { cbSize = Marshal.SizeOf<Native.MONITORINFOEX>() };
            if (Native.GetMonitorInfo(h, ref mi))
            {
                adapters.TryGetValue(mi.szDevice, out var adapter);
                // A monitor with no adapter entry gets an empty description and so is never tagged
                // virtual.
                adapter ??= "";
                list.Add(new MonitorInfo
                {
                    HMonitor = h,
                    Device = mi.szDevice,
                    Adapter = adapter,
                    Bounds = mi.rcMonitor,
                    Primary = (mi.dwFlags & Native.MONITORINFOF_PRIMARY) != 0,
                    IsVirtual = VirtualHints.Any(k => adapter.Contains(k, StringComparison.OrdinalIgnoreCase)),
                });
            }
            return true;
        }, nint.Zero);
        return list;
    }

    /// <summary>"auto", a device name, or "virtual".</summary>
    public static MonitorInfo? Pick(string setting)
    {
        var all = All();
        foreach (var m in all) Log.Info($"display: {m}");

        // A setting that matches no device name, including "virtual" when no device has that name,
        // falls through to this order: the first virtual monitor, then the first non-primary one,
        // then the first of any kind. The result is null only when there are no monitors.
        if (setting != "auto")
        {
            var asked = all.FirstOrDefault(m => m.Device.Equals(setting, StringComparison.OrdinalIgnoreCase));
            if (asked != null) return asked;
        }

        return all.FirstOrDefault(m => m.IsVirtual)
            ?? all.FirstOrDefault(m => !m.Primary)
            ?? all.FirstOrDefault();
    }

    /// <summary>
    /// Set a virtual display to the resolution/refresh the tablet asked for.
    /// </summary>
    public static bool MatchTablet(MonitorInfo m, int panelW, int panelH, int refresh)
    {
        if (!m.IsVirtual) return false;

        var all = new List<Native.DEVMODE>();
        for (var n = 0; ; n++)
        {
            var d = new Native.DEVMODE { dmSize = (short)Marshal.SizeOf<Native.DEVMODE>() };
            if (!Native.EnumDisplaySettings(m.Device, n, ref d)) break;
            all.Add(d);
        }
        if (all.Count == 0) return false;

        // the mode the tablet will be shown with: never upscaled beyond its screen,
        // aspect ratio kept, as close to its refresh as the display offers
        double aspect = (double)panelW / panelH;
        // Modes larger than the panel in either dimension are dropped. The rest are ranked by
        // exact size, then aspect within 0.02, then largest area, then nearest refresh. For a
        // 2000x1250 panel (aspect 1.6) offered 1920x1200 and 1920x1080, 1920x1200 matches the
        // aspect and wins.
        var best = all.Where(d => d.dmPelsWidth <= panelW && d.dmPelsHeight <= panelH)
            .OrderByDescending(d => d.dmPelsWidth == panelW && d.dmPelsHeight == panelH)
            .ThenBy(d => Math.Abs((double)d.dmPelsWidth / d.dmPelsHeight - aspect) > 0.02)
            .ThenByDescending(d => (long)d.dmPelsWidth * d.dmPelsHeight)
            .ThenBy(d => Math.Abs(d.dmDisplayFrequency - refresh))
            .Cast<Native.DEVMODE?>().FirstOrDefault();
        if (best is not { } target) return false;

        // Only size is compared, so a display already at that size keeps its refresh untouched.
        if (target.dmPelsWidth == m.Bounds.Width && target.dmPelsHeight == m.Bounds.Height)
            return false;

        // Only these three fields are marked, so the other fields of the enumerated mode are not
        // applied.
        target.dmFields = Native.DM_PELSWIDTH | Native.DM_PELSHEIGHT | Native.DM_DISPLAYFREQUENCY;
        int r = Native.ChangeDisplaySettingsEx(m.Device, ref target, nint.Zero, Native.CDS_UPDATEREGISTRY, nint.Zero);
        Log.Info($"virtual display {m.Device} -> {target.dmPelsWidth}x{target.dmPelsHeight}@{target.dmDisplayFrequency} (result {r})");
        return r == Native.DISP_CHANGE_SUCCESSFUL;
    }
}
