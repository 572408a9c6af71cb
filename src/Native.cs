/*
 * Declares the user32, kernel32, combase and d3d11 calls and struct layouts that the display,
 * input, window, capture and GPU code pass to Windows, plus three COM interfaces reached by raw
 * pointer. The structs are passed by reference, so their field order, types and fixed string sizes
 * must match the Win32 layouts exactly, and those with a size field need it set before the call.
 * ForceForeground is the only method with a body; it works around the foreground lock by briefly
 * sharing input state with the foreground thread. The COM interfaces use PreserveSig, so each call
 * returns its HRESULT as an int instead of throwing.
 */
using System.Runtime.InteropServices;

namespace Sidekik;

/// <summary>The Win32 calls of the display, input, dock, capture and GPU code (Unicode layouts).</summary>
internal static class Native
{
    /// <summary>
    /// Right and Bottom are the exclusive edges, so a monitor at Left 1920 and Right 4480 has Width
    /// 2560.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
        public int Width => Right - Left;
        public int Height => Bottom - Top;
    }

    // Displays.cs

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DISPLAY_DEVICE
    {
        /// <summary>
        /// Set cb to Marshal.SizeOf&lt;DISPLAY_DEVICE&gt;() before EnumDisplayDevices, or Windows
        /// rejects the call; the string sizes are the WCHAR array lengths of the Win32 struct.
        /// </summary>
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public uint StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFOEX
    {
        /// <summary>
        /// Windows reads cbSize to tell MONITORINFO from MONITORINFOEX, so it must be the size of
        /// this struct, or szDevice is left unfilled.
        /// </summary>
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
    }

    /// <summary>
    /// Set in dwFlags when the monitor is the primary one.
    /// </summary>
    public const uint MONITORINFOF_PRIMARY = 1;

    /// <summary>DEVMODEW, 220 bytes; the printer and display unions are laid out as the display fields.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DEVMODE
    {
        /// <summary>
        /// dmSize must hold the struct size before EnumDisplaySettings, and dmFields tells Windows
        /// which of the later fields carry values.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields;
        /// <summary>
        /// These four ints are the display branch of the union that printers use for paper fields.
        /// </summary>
        public int dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    /// <summary>
    /// OR these into dmFields to choose what ChangeDisplaySettingsEx applies: DM_PELSWIDTH |
    /// DM_PELSHEIGHT is 0x180000 and changes only the resolution.
    /// </summary>
    public const int DM_PELSWIDTH = 0x80000;
    public const int DM_PELSHEIGHT = 0x100000;
    public const int DM_DISPLAYFREQUENCY = 0x400000;
    /// <summary>
    /// Applies the mode now and also records it in the registry.
    /// </summary>
    public const uint CDS_UPDATEREGISTRY = 0x1;
    /// <summary>
    /// Any other return from ChangeDisplaySettingsEx is a failure code or a request to restart.
    /// </summary>
    public const int DISP_CHANGE_SUCCESSFUL = 0;

    /// <summary>
    /// Return true to continue with the next monitor, false to stop the enumeration.
    /// </summary>
    public delegate bool MonitorEnumProc(nint hMonitor, nint hdc, ref RECT rect, nint data);

    /// <summary>
    /// A null device lists the adapters and an adapter name lists its monitors; the call returns
    /// false once devNum is past the last one.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool EnumDisplayDevices(string? device, uint devNum, ref DISPLAY_DEVICE dd, uint flags);

    [DllImport("user32.dll")]
    public static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFOEX info);

    /// <summary>
    /// modeNum -1 reads the current mode; 0 and up walk the supported modes until the call returns
    /// false.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool EnumDisplaySettings(string device, int modeNum, ref DEVMODE mode);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int ChangeDisplaySettingsEx(string device, ref DEVMODE mode, nint hwnd, uint flags, nint param);

    // InputInjector.cs

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        /// <summary>
        /// With MOUSEEVENTF_ABSOLUTE, dx and dy are normalized to 0..65535 across the screen
        /// (across the whole virtual desktop with VIRTUALDESK), so pixel 960 of a 1920-wide desktop
        /// is about 32767; mouseData carries the wheel delta, 120 per notch.
        /// </summary>
        public int dx, dy;
        public int mouseData;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    /// <summary>MOUSEINPUT is the union's largest member, so this is INPUT's full size (40 bytes on x64).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        /// <summary>
        /// The type field is followed by 4 bytes of padding, because mi holds a pointer-sized
        /// field; that gives 4 + 4 + 32.
        /// </summary>
        public uint type;
        public MOUSEINPUT mi;
    }

    public const uint INPUT_MOUSE = 0;
    public const uint MOUSEEVENTF_MOVE = 0x0001;
    public const uint MOUSEEVENTF_LEFTDOWN = 0x0002;
    public const uint MOUSEEVENTF_LEFTUP = 0x0004;
    public const uint MOUSEEVENTF_RIGHTDOWN = 0x0008;
    public const uint MOUSEEVENTF_RIGHTUP = 0x0010;
    public const uint MOUSEEVENTF_WHEEL = 0x0800;
    public const uint MOUSEEVENTF_HWHEEL = 0x1000;
    /// <summary>
    /// Only has an effect together with ABSOLUTE.
    /// </summary>
    public const uint MOUSEEVENTF_VIRTUALDESK = 0x4000;
    public const uint MOUSEEVENTF_ABSOLUTE = 0x8000;

    /// <summary>
    /// The origin can be negative when a monitor lies left of or above the primary; origin and size
    /// together map a pixel onto the 0..65535 range.
    /// </summary>
    public const int SM_XVIRTUALSCREEN = 76;
    public const int SM_YVIRTUALSCREEN = 77;
    public const int SM_CXVIRTUALSCREEN = 78;
    public const int SM_CYVIRTUALSCREEN = 79;

    /// <summary>
    /// size must be Marshal.SizeOf&lt;INPUT&gt;(); the result is the number of events inserted, and
    /// 0 means none went in.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint SendInput(uint count, INPUT[] inputs, int size);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int index);

    // Launcher.cs

    public const int SW_MINIMIZE = 6;
    /// <summary>
    /// Returns a minimized window to its earlier size and place.
    /// </summary>
    public const int SW_RESTORE = 9;
    /// <summary>
    /// Keeps the z-order, so SetWindowPos ignores its after argument.
    /// </summary>
    public const uint SWP_NOZORDER = 0x0004;
    /// <summary>
    /// With this command, GetWindow returns the owner window, or 0 for an unowned window.
    /// </summary>
    public const uint GW_OWNER = 4;

    public delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(nint hwnd, int cmd);

    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    /// <summary>
    /// Returns the thread id and writes the process id; gives 0 for an invalid window.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    public static extern nint GetWindow(nint hwnd, uint cmd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowTextLength(nint hwnd);

    [DllImport("user32.dll")]
    static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    static extern bool AttachThreadInput(uint attach, uint attachTo, bool on);

    [DllImport("kernel32.dll")]
    static extern uint GetCurrentThreadId();

    /// <summary>Windows refuses SetForegroundWindow to a process that isn't in the foreground,
    /// unless its thread shares input with the foreground window's for the call.</summary>
    public static void ForceForeground(nint hwnd)
    {
        // The window is restored first, because a minimized window stays minimized when it is
        // brought forward.
        if (IsIconic(hwnd)) ShowWindow(hwnd, SW_RESTORE);
        // fg is 0 when there is no foreground window, and then no attach is tried.
        uint fg = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        uint me = GetCurrentThreadId();
        // Attaching a thread to itself fails, so our own thread is skipped; attached records
        // success, so the detach only undoes an attach that took place.
        bool attached = fg != 0 && fg != me && AttachThreadInput(me, fg, true);
        SetForegroundWindow(hwnd);
        // The detach ends the shared input state, so later focus and key state on our thread stay
        // separate from the other thread.
        if (attached) AttachThreadInput(me, fg, false);
    }

    // MonitorCapture.cs

    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    public static extern int WindowsCreateString(string source, int length, out nint hstring);

    /// <summary>
    /// classId is an HSTRING from WindowsCreateString; on success the factory pointer is owned by
    /// the caller and must be released.
    /// </summary>
    [DllImport("combase.dll")]
    public static extern int RoGetActivationFactory(nint classId, ref Guid iid, out nint factory);

    /// <summary>
    /// Frees the HSTRING once the factory call has used it.
    /// </summary>
    [DllImport("combase.dll")]
    public static extern int WindowsDeleteString(nint hstring);

    // Gpu.cs

    [DllImport("d3d11.dll")]
    public static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);
}

/// <summary>
/// The methods are called by vtable slot, so their order must follow the native interface.
/// CreateForMonitor takes an HMONITOR and the IID of the capture item interface.
/// </summary>
[ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IGraphicsCaptureItemInterop
{
    [PreserveSig] int CreateForWindow(nint window, ref Guid iid, out nint item);
    [PreserveSig] int CreateForMonitor(nint monitor, ref Guid iid, out nint item);
}

/// <summary>
/// GetInterface returns the DXGI object behind a WinRT Direct3D surface or device, such as its
/// texture, under the IID asked for.
/// </summary>
[ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IDirect3DDxgiInterfaceAccess
{
    [PreserveSig] int GetInterface(ref Guid iid, out nint p);
}

/// <summary>
/// The declaration order is the vtable order and must not change; the object parameters marshal as
/// VARIANTs.
/// </summary>
[ComImport, Guid("901DB4C7-31CE-41A2-85DC-8FA0BF41B8DA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface ICodecAPI
{
    [PreserveSig] int IsSupported(ref Guid api);
    [PreserveSig] int IsModifiable(ref Guid api);
    [PreserveSig] int GetParameterRange(ref Guid api, out object min, out object max, out object step);
    [PreserveSig] int GetParameterValues(ref Guid api, out nint values, out uint count);
    [PreserveSig] int GetDefaultValue(ref Guid api, out object value);
    [PreserveSig] int GetValue(ref Guid api, out object value);
    [PreserveSig] int SetValue(ref Guid api, ref object value);
}
