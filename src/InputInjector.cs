/*
 * Turns 20-byte pointer events into Windows mouse input on the captured display. Handle decodes
 * each event, maps its normalized point into Bounds, and sends moves, button presses, releases or
 * wheel turns through Mouse, which uses SendInput with absolute virtual-desktop coordinates.
 * Handle records which buttons are down and the last position, so Reset can release any button
 * still held. Bounds must be set to a non-empty rect before events have any effect.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace Sidekik;

/// <summary>
/// Injects the bridge's pointer-over-stream protocol into Windows as mouse
/// input. Coordinates arrive normalized (0..1) over the capture surface; they
/// are mapped into the captured display's rect. Events are 20 bytes on the
/// 'input' stream: [eventType, isSecond, x:Float32BE, y:Float32BE,
/// arg1:Float32BE, arg2:Float32BE].
/// </summary>
internal class InputInjector
{
    public Native.RECT Bounds; // screen rect of the captured display
    /// <summary>
    /// Set on press and cleared on release, so Reset knows which buttons the remote side left held
    /// down.
    /// </summary>
    private bool _left, _right;
    /// <summary>
    /// Last mapped screen point, used by Reset because it has no event coordinates of its own.
    /// </summary>
    private int _lastX, _lastY;
    /// <summary>
    /// Counts events only so the first one can be logged.
    /// </summary>
    private int _count;

    public void Handle(byte[] d)
    {
        // Short packets are dropped, and so is everything until Bounds has a positive width; this
        // also keeps the mapping below from using an empty rect.
        if (d.Length < 20 || Bounds.Width <= 0) return;
        var evt = d[0]; var sec = d[1];
        // Bytes 2 and 3 are skipped; the four floats sit at offsets 4, 8, 12 and 16, each read as
        // a big-endian int and reinterpreted as its IEEE bits.
        float nx = BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(4)));
        float ny = BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(8)));
        float a1 = BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(12)));
        float a2 = BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(16)));

        // Out-of-range values are clamped, and scaling by Width - 1 keeps the point inside the
        // rect: with Left 1920, Width 1920 and nx 0.5 this gives 1920 + (int)(0.5 * 1919) = 2879,
        // and nx 1 gives the last column, 3839.
        int x = Bounds.Left + (int)(Math.Clamp(nx, 0f, 1f) * (Bounds.Width - 1));
        int y = Bounds.Top + (int)(Math.Clamp(ny, 0f, 1f) * (Bounds.Height - 1));
        if (++_count == 1) Log.Info("touch input active (first event from tablet)");

        switch (evt)
        {
            case 0: // hover
                Mouse(x, y, Native.MOUSEEVENTF_MOVE);
                break;
            case 1: // press (isSecond 1 = secondary)
                // The cursor is moved first, so the button goes down at the touched point and not
                // wherever the cursor was before.
                Mouse(x, y, Native.MOUSEEVENTF_MOVE);
                if (sec == 1) { _right = true; Mouse(x, y, Native.MOUSEEVENTF_RIGHTDOWN); }
                else { _left = true; Mouse(x, y, Native.MOUSEEVENTF_LEFTDOWN); }
                break;
            case 2: // release
                // The release also carries a move flag, so the button comes up at the lifted
                // point.
                if (sec == 1) { _right = false; Mouse(x, y, Native.MOUSEEVENTF_RIGHTUP | Native.MOUSEEVENTF_MOVE); }
                else { _left = false; Mouse(x, y, Native.MOUSEEVENTF_LEFTUP | Native.MOUSEEVENTF_MOVE); }
                break;
            case 3: // scroll (deltas normalized by view size)
                Mouse(x, y, Native.MOUSEEVENTF_MOVE);
                int m = Settings.Shared.ScrollInvert ? -1 : 1;
                // Deltas are fractions of the view, scaled to the display with a factor of 1.2: a2
                // = 0.1 on a 1080-pixel-high display gives (int)129.6 = 129 wheel units. The
                // horizontal delta has its sign flipped, and ScrollInvert flips both. A zero
                // result sends no wheel event.
                int v = (int)(a2 * Bounds.Height * 1.2f) * m;
                int h = (int)(-a1 * Bounds.Width * 1.2f) * m;
                if (v != 0) Mouse(x, y, Native.MOUSEEVENTF_WHEEL, v);
                if (h != 0) Mouse(x, y, Native.MOUSEEVENTF_HWHEEL, h);
                break;
        }
        _lastX = x; _lastY = y;
    }

    /// <summary>
    /// Call this when the stream ends. It sends an up event for each button still marked down, at
    /// the last known point, so no button stays stuck.
    /// </summary>
    public void Reset()
    {
        if (_left) Mouse(_lastX, _lastY, Native.MOUSEEVENTF_LEFTUP);
        if (_right) Mouse(_lastX, _lastY, Native.MOUSEEVENTF_RIGHTUP);
        _left = _right = false;
    }

    private static void Mouse(int x, int y, uint flags, int data = 0)
    {
        int vx = Native.GetSystemMetrics(Native.SM_XVIRTUALSCREEN);
        int vy = Native.GetSystemMetrics(Native.SM_YVIRTUALSCREEN);
        // Absolute input with VIRTUALDESK maps 0..65535 over the whole virtual screen. Dividing by
        // size - 1 sends the last pixel to 65535: with origin 0 and width 1920, x = 1919 gives
        // 65535. Max(1, …) avoids dividing by zero.
        int vw = Math.Max(1, Native.GetSystemMetrics(Native.SM_CXVIRTUALSCREEN) - 1);
        int vh = Math.Max(1, Native.GetSystemMetrics(Native.SM_CYVIRTUALSCREEN) - 1);
        var input = new Native.INPUT
        {
            type = Native.INPUT_MOUSE,
            mi = new Native.MOUSEINPUT
            {
                dx = (int)Math.Round((x - vx) * 65535.0 / vw),
                dy = (int)Math.Round((y - vy) * 65535.0 / vh),
                mouseData = data,
                dwFlags = flags | Native.MOUSEEVENTF_ABSOLUTE | Native.MOUSEEVENTF_VIRTUALDESK,
            },
        };
        Native.SendInput(1, new[] { input }, Marshal.SizeOf<Native.INPUT>());
    }
}
