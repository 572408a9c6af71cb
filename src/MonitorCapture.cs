/*
 * Wraps Windows.Graphics.Capture for a single monitor, which MonitorCapture reaches through an
 * HMONITOR handed to its constructor. The constructor builds the GraphicsCaptureItem through the
 * COM interop factory and records its size. Start then creates a free-threaded frame pool on the
 * shared WinRT device and begins the session. Each arriving frame is unwrapped to its underlying
 * ID3D11Texture2D and raised through Frame along with Clock.NowMicros. A change in the captured
 * size rebuilds the pool and drops that frame, and Dispose closes the session before the pool.
 */
using System.Runtime.InteropServices;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Vortice.Direct3D11;
using WinRT;

namespace Sidekik;

/// Captures a whole monitor with GraphicsCaptureItem; the captured
/// textures stay on the GPU. Frames are handed to subscribers together
/// with a timestamp taken when they arrive.
sealed class MonitorCapture : IDisposable
{
    /// <summary>
    /// Interface ID requested from CreateForMonitor, so the returned pointer can be wrapped
    /// directly as a GraphicsCaptureItem.
    /// </summary>
    static readonly Guid IID_IGraphicsCaptureItem = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    static readonly Guid IID_ID3D11Texture2D = typeof(ID3D11Texture2D).GUID;

    readonly Gpu _gpu;
    readonly GraphicsCaptureItem _item;
    Direct3D11CaptureFramePool? _pool;
    GraphicsCaptureSession? _session;
    /// <summary>
    /// Last known content size; starts as the item's size and is updated whenever a frame arrives
    /// at a different size, so Width and Height follow it.
    /// </summary>
    SizeInt32 _size;

    /// <summary>
    /// The texture is disposed as soon as the handlers return, so a subscriber must finish its GPU
    /// work on it inside the callback.
    /// </summary>
    public event Action<ID3D11Texture2D, ulong>? Frame;

    public int Width => _size.Width;
    public int Height => _size.Height;

    public MonitorCapture(Gpu gpu, nint hmonitor)
    {
        _gpu = gpu;
        _item = CreateItem(hmonitor);
        _size = _item.Size;
    }

    /// <summary>
    /// The interop factory is fetched by activation class name, so the class name is first turned
    /// into an HSTRING whose length is the character count of that name.
    /// </summary>
    static GraphicsCaptureItem CreateItem(nint hmonitor)
    {
        Marshal.ThrowExceptionForHR(
            Native.WindowsCreateString("Windows.Graphics.Capture.GraphicsCaptureItem",
                "Windows.Graphics.Capture.GraphicsCaptureItem".Length, out var hstr));
        try
        {
            var interopGuid = typeof(IGraphicsCaptureItemInterop).GUID;
            Marshal.ThrowExceptionForHR(Native.RoGetActivationFactory(hstr, ref interopGuid, out var factoryPtr));
            var interop = (IGraphicsCaptureItemInterop)Marshal.GetObjectForIUnknown(factoryPtr);
            Marshal.Release(factoryPtr);
            var itemGuid = IID_IGraphicsCaptureItem;
            Marshal.ThrowExceptionForHR(interop.CreateForMonitor(hmonitor, ref itemGuid, out var itemPtr));
            var item = GraphicsCaptureItem.FromAbi(itemPtr);
            Marshal.Release(itemPtr);
            return item;
        }
        finally
        {
            // Freed here so the HSTRING is released even when the factory lookup or
            // CreateForMonitor throws.
            Native.WindowsDeleteString(hstr);
        }
    }

    public void Start()
    {
        // Free-threaded means FrameArrived runs on a worker thread rather than a dispatcher; two
        // buffers hold at most two frames in flight.
        _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(
            _gpu.WinRTDevice,
            DirectXPixelFormat.B8G8R8A8UIntNormalized,
            2,
            _size);
        _pool.FrameArrived += OnFrameArrived;
        _session = _pool.CreateCaptureSession(_item);
        // Failures in these optional settings are swallowed so capture still starts without them.
        try { _session.IsCursorCaptureEnabled = true; } catch { }
        try
        {
            if (Windows.Foundation.Metadata.ApiInformation.IsPropertyPresent(
                    "Windows.Graphics.Capture.GraphicsCaptureSession", "IsBorderRequired"))
                _session.IsBorderRequired = false;
        }
        catch { }
        _session.StartCapture();
        Log.Info($"capture started {_size.Width}x{_size.Height}");
    }

    void OnFrameArrived(Direct3D11CaptureFramePool pool, object _)
    {
        using var frame = pool.TryGetNextFrame();
        if (frame == null) return;
        // On a resize, for example from 1920x1080 to 2560x1440, the pool is recreated at the new
        // size and this frame is dropped; the next frame arrives at 2560x1440 and passes this
        // check.
        if (frame.ContentSize.Width != _size.Width || frame.ContentSize.Height != _size.Height)
        {
            _size = frame.ContentSize;
            pool.Recreate(_gpu.WinRTDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _size);
            Log.Info($"capture size changed to {_size.Width}x{_size.Height}");
            return;
        }

        var access = frame.Surface.As<IDirect3DDxgiInterfaceAccess>();
        var iid = IID_ID3D11Texture2D;
        // A nonzero HRESULT skips the frame without raising Frame.
        if (access.GetInterface(ref iid, out var texPtr) != 0) return;
        using var tex = new ID3D11Texture2D(texPtr);
        // The timestamp is taken on arrival in the handler, not from the frame's own capture time.
        Frame?.Invoke(tex, Clock.NowMicros);
    }

    public void Dispose()
    {
        // The session is closed before the pool so that no new frames are queued while the handler
        // is being detached.
        try { _session?.Dispose(); } catch { }
        try
        {
            if (_pool != null)
            {
                _pool.FrameArrived -= OnFrameArrived;
                _pool.Dispose();
            }
        }
        catch { }
    }
}
