using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using WinRT;
using WinRT.Interop;

namespace Sidekik;

/// Shared GPU state: one D3D11 device, one context, plus the video
/// device and context used to convert captured BGRA to NV12. All access to the
/// context is serialized through Lock (the capture thread and the
/// encoder thread both submit work).
sealed class Gpu : IDisposable
{
    public readonly ID3D11Device Device;
    public readonly ID3D11DeviceContext Context;
    public readonly ID3D11VideoDevice VideoDevice;
    public readonly ID3D11VideoContext VideoContext;
    public readonly Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice WinRTDevice;
    public readonly object Lock = new();

    public Gpu()
    {
        // Only 11.1 and 11.0 are accepted. Device creation throws on older hardware.
        var levels = new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 };
        D3D11.D3D11CreateDevice(
            IntPtr.Zero,
            DriverType.Hardware,
            DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
            levels,
            out Device,
            out Context).CheckError();

        // This makes the runtime serialize individual calls on the shared context. Lock is still
        // needed to keep multi-call sequences together.
        using (var mt = Device.QueryInterface<ID3D11Multithread>())
            mt.SetMultithreadProtected(true);

        VideoDevice = Device.QueryInterface<ID3D11VideoDevice>();
        VideoContext = Context.QueryInterface<ID3D11VideoContext>();

        using var dxgi = Device.QueryInterface<IDXGIDevice>();
        // The capture frame pool takes this WinRT device. FromAbi takes its own reference, so the
        // raw pointer is released.
        Marshal.ThrowExceptionForHR(Native.CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var winrtPtr));
        WinRTDevice = MarshalInterface<Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice>.FromAbi(winrtPtr);
        Marshal.Release(winrtPtr);
    }

    public void Dispose()
    {
        WinRTDevice?.Dispose();   // it holds its own reference to Device
        VideoContext?.Dispose();
        VideoDevice?.Dispose();
        Context?.Dispose();
        Device?.Dispose();
    }
}
