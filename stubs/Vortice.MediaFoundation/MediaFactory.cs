// Stand-in for the Media Foundation binding (no registry here serves one): mfplat.dll's
// functions, and the enums and structs that Sidekik's H.264 encoder uses. Windows only.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    const int MF_VERSION = 0x00020070;

    public static Result MFStartup(bool lite) => MFStartup(MF_VERSION, lite ? 1 : 0);

    public static void MFTEnumEx(Guid category, uint flags, RegisterTypeInfo input, RegisterTypeInfo output,
        out nint activates, out uint count) =>
        ((Result)MFTEnumEx(category, flags, in input, in output, out activates, out count)).CheckError();

    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager()
    {
        ((Result)MFCreateDXGIDeviceManager(out uint token, out nint manager)).CheckError();
        return new IMFDXGIDeviceManager(manager) { ResetToken = token };
    }

    public static IMFMediaType MFCreateMediaType()
    {
        ((Result)MFCreateMediaType(out nint p)).CheckError();
        return new IMFMediaType(p);
    }

    public static IMFMediaBuffer MFCreateDXGISurfaceBuffer(Guid riid, ComObject surface, int subresource, bool bottomUp)
    {
        ((Result)MFCreateDXGISurfaceBuffer(ref riid, surface.NativePointer, (uint)subresource, bottomUp ? 1 : 0, out nint p)).CheckError();
        return new IMFMediaBuffer(p);
    }

    public static IMFSample MFCreateSample()
    {
        ((Result)MFCreateSample(out nint p)).CheckError();
        return new IMFSample(p);
    }

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength)
    {
        ((Result)MFCreateMemoryBuffer((uint)maxLength, out nint p)).CheckError();
        return new IMFMediaBuffer(p);
    }

    [DllImport("mfplat.dll")]
    static extern int MFStartup(int version, int flags);

    [DllImport("mfplat.dll")]
    static extern int MFTEnumEx(Guid category, uint flags, in RegisterTypeInfo input, in RegisterTypeInfo output,
        out nint activates, out uint count);

    [DllImport("mfplat.dll")]
    static extern int MFCreateDXGIDeviceManager(out uint resetToken, out nint manager);

    [DllImport("mfplat.dll")]
    static extern int MFCreateMediaType(out nint mediaType);

    [DllImport("mfplat.dll")]
    static extern int MFCreateDXGISurfaceBuffer(ref Guid riid, nint surface, uint subresource, int bottomUp, out nint buffer);

    [DllImport("mfplat.dll")]
    static extern int MFCreateSample(out nint sample);

    [DllImport("mfplat.dll")]
    static extern int MFCreateMemoryBuffer(uint maxLength, out nint buffer);
}

public static class TransformCategoryGuids
{
    public static readonly Guid VideoEncoder = new("F79EAC7D-E545-4387-BDEE-D647D7BDE42A");
}

/// <summary>MFT_REGISTER_TYPE_INFO.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

/// <summary>MFT_OUTPUT_DATA_BUFFER, as the caller sees it.</summary>
public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
    public int Status;
    public ComObject? Events;
}

/// <summary>MFT_OUTPUT_STREAM_INFO.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct OutputStreamInfo
{
    public int Flags;
    public int Size;
    public int Alignment;
}

/// <summary>
/// Windows' MFT_MESSAGE_TYPE has more messages, such as the flush and drain commands; this stub
/// declares only these four, with the Windows values.
/// </summary>
public enum TMessageType
{
    SetD3DManager = 2,
    NotifyBeginStreaming = 0x10000000,
    NotifyEndOfStream = 0x10000002,
    NotifyStartOfStream = 0x10000003,
}

/// <summary>
/// This stub declares only the two transform events; the Media Foundation event enum has many more.
/// </summary>
public enum MediaEventTypes
{
    TransformNeedInput = 601,
    TransformHaveOutput = 602,
}

[Flags]
public enum ProcessOutputFlags
{
    None = 0,
}

public enum VideoInterlaceMode
{
    Progressive = 2,
}
