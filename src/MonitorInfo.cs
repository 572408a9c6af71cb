namespace Sidekik;

/// EnumDisplayMonitors snapshot. HMONITOR goes stale the moment the
/// attached set changes, so it's refreshed here and then handed straight
/// to MonitorCapture, which consumes it synchronously.
class MonitorInfo
{
    public nint HMonitor;
    public string Device = "";
    public string Adapter = "";
    public Native.RECT Bounds;
    public bool Primary;
    public bool IsVirtual;

    public override string ToString() =>
        $"{Device} {Bounds.Width}x{Bounds.Height} at {Bounds.Left},{Bounds.Top}{(Primary ? " primary" : "")}{(IsVirtual ? " virtual" : "")} ({Adapter})";

    /// <summary>
    /// Virtual wins over Primary. Example: \\.\DISPLAY2 at 1920x1080 gives "Monitor DISPLAY2 ·
    /// 1920×1080".
    /// </summary>
    public string MenuTitle =>
        $"{(IsVirtual ? "Virtual display" : Primary ? "Main display (mirror)" : "Monitor")} {Device.Replace(@"\\.\", "")} · {Bounds.Width}×{Bounds.Height}";
}
