// Stand-in for the Media Foundation binding (no registry here serves one): the COM interfaces
// that Sidekik's H.264 encoder calls, each method through its slot in the object's vtable
// (slots as in the Windows SDK headers). Windows only.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

[Guid("2CD2D921-C447-44A7-A13C-4ADABFC247E3")]
public unsafe class IMFAttributes : ComObject
{
    public IMFAttributes(nint p) : base(p) { }

    public T Get<T>(Guid key)
    {
        // Only Guid values can be read in this stub: any other T throws NotSupportedException,
        // whereas the Vortice Get<T> also reads integer, string and other attribute types.
        if (typeof(T) != typeof(Guid)) throw new NotSupportedException("IMFAttributes.Get<" + typeof(T).Name + ">");
        Guid value;
        ((Result)((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)this[10])(NativePointer, &key, &value)).CheckError();
        return (T)(object)value;
    }

    public string GetString(Guid key)
    {
        char* text;
        uint length;
        ((Result)((delegate* unmanaged[Stdcall]<nint, Guid*, char**, uint*, int>)this[13])(NativePointer, &key, &text, &length)).CheckError();
        try { return new string(text, 0, (int)length); }
        finally { Marshal.FreeCoTaskMem((nint)text); }
    }

    public void SetUInt32(Guid key, uint value) =>
        ((Result)((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)this[21])(NativePointer, &key, value)).CheckError();

    public void SetUInt64(Guid key, ulong value) =>
        ((Result)((delegate* unmanaged[Stdcall]<nint, Guid*, ulong, int>)this[22])(NativePointer, &key, value)).CheckError();

    public void Set(Guid key, Guid value) =>
        ((Result)((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)this[24])(NativePointer, &key, &value)).CheckError();
}

[Guid("7FEE9E9A-4A89-47A6-899C-B6A53A70FB67")]
public unsafe class IMFActivate : IMFAttributes
{
    public IMFActivate(nint p) : base(p) { }

    public T ActivateObject<T>() where T : ComObject
    {
        Guid iid = typeof(T).GUID;
        nint obj;
        ((Result)((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)this[33])(NativePointer, &iid, &obj)).CheckError();
        return MarshallingHelpers.FromPointer<T>(obj)!;
    }
}

[Guid("44AE0FA8-EA31-4109-8D2E-4CAE4997C555")]
public class IMFMediaType : IMFAttributes
{
    public IMFMediaType(nint p) : base(p) { }
}

[Guid("DF598932-F10C-4E39-BBA2-C308F101DAA3")]
public unsafe class IMFMediaEvent : IMFAttributes
{
    public IMFMediaEvent(nint p) : base(p) { }

    public MediaEventTypes Type
    {
        get
        {
            uint type;
            ((Result)((delegate* unmanaged[Stdcall]<nint, uint*, int>)this[33])(NativePointer, &type)).CheckError();
            return (MediaEventTypes)type;
        }
    }
}

[Guid("C40A00F2-B93A-4D80-AE8C-5A1C634F58E4")]
public unsafe class IMFSample : IMFAttributes
{
    public IMFSample(nint p) : base(p) { }

    /// <summary>In 100 ns units.</summary>
    public long SampleTime
    {
        get
        {
            long t;
            ((Result)((delegate* unmanaged[Stdcall]<nint, long*, int>)this[35])(NativePointer, &t)).CheckError();
            return t;
        }
        set => ((Result)((delegate* unmanaged[Stdcall]<nint, long, int>)this[36])(NativePointer, value)).CheckError();
    }

    /// <summary>
    /// Write-only in this stub, while the Vortice property can also read the duration back.
    /// </summary>
    public long SampleDuration
    {
        set => ((Result)((delegate* unmanaged[Stdcall]<nint, long, int>)this[38])(NativePointer, value)).CheckError();
    }

    public IMFMediaBuffer ConvertToContiguousBuffer()
    {
        nint buffer;
        ((Result)((delegate* unmanaged[Stdcall]<nint, nint*, int>)this[41])(NativePointer, &buffer)).CheckError();
        return new IMFMediaBuffer(buffer);
    }

    public void AddBuffer(IMFMediaBuffer buffer) =>
        ((Result)((delegate* unmanaged[Stdcall]<nint, nint, int>)this[42])(NativePointer, buffer.NativePointer)).CheckError();
}

[Guid("045FA593-8799-42B8-BC8D-8968C6453507")]
public unsafe class IMFMediaBuffer : ComObject
{
    public IMFMediaBuffer(nint p) : base(p) { }

    public void Lock(out nint data, out int maxLength, out int currentLength)
    {
        byte* d;
        uint max, current;
        ((Result)((delegate* unmanaged[Stdcall]<nint, byte**, uint*, uint*, int>)this[3])(NativePointer, &d, &max, &current)).CheckError();
        data = (nint)d;
        maxLength = (int)max;
        currentLength = (int)current;
    }

    public void Unlock() => ((Result)((delegate* unmanaged[Stdcall]<nint, int>)this[4])(NativePointer)).CheckError();

    /// <summary>
    /// Write-only in this stub, while in Vortice the current length can also be read.
    /// </summary>
    public int CurrentLength
    {
        set => ((Result)((delegate* unmanaged[Stdcall]<nint, uint, int>)this[6])(NativePointer, (uint)value)).CheckError();
    }
}

[Guid("2CD0BD52-BCD5-4B89-B62C-EADC0C031E7D")]
public unsafe class IMFMediaEventGenerator : ComObject
{
    public IMFMediaEventGenerator(nint p) : base(p) { }

    /// <summary>Flags 0 blocks until the next event.</summary>
    public IMFMediaEvent GetEvent(int flags)
    {
        nint ev;
        ((Result)((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)this[3])(NativePointer, (uint)flags, &ev)).CheckError();
        return new IMFMediaEvent(ev);
    }
}

[Guid("97EC2EA4-0E42-4937-97AC-9D6D328824E1")]
public unsafe class IMFShutdown : ComObject
{
    public IMFShutdown(nint p) : base(p) { }

    public void Shutdown() =>
        ((Result)((delegate* unmanaged[Stdcall]<nint, int>)this[3])(NativePointer)).CheckError();
}

[Guid("EB533D5D-2DB6-40F8-97A9-494692014F07")]
public unsafe class IMFDXGIDeviceManager : ComObject
{
    public IMFDXGIDeviceManager(nint p) : base(p) { }

    /// <summary>The token that MFCreateDXGIDeviceManager gave, which ResetDevice must present.</summary>
    internal uint ResetToken;

    public Result ResetDevice(ComObject device) =>
        ((delegate* unmanaged[Stdcall]<nint, nint, uint, int>)this[7])(NativePointer, device.NativePointer, ResetToken);
}

[Guid("BF94C121-5B05-4E6F-8000-BA598961414D")]
public unsafe class IMFTransform : ComObject
{
    public IMFTransform(nint p) : base(p) { }

    public OutputStreamInfo GetOutputStreamInfo(int streamId)
    {
        OutputStreamInfo info;
        ((Result)((delegate* unmanaged[Stdcall]<nint, uint, OutputStreamInfo*, int>)this[7])(NativePointer, (uint)streamId, &info)).CheckError();
        return info;
    }

    public IMFAttributes Attributes
    {
        get
        {
            nint attributes;
            ((Result)((delegate* unmanaged[Stdcall]<nint, nint*, int>)this[8])(NativePointer, &attributes)).CheckError();
            return new IMFAttributes(attributes);
        }
    }

    public IMFMediaType GetInputAvailableType(int streamId, int typeIndex) => AvailableType(13, streamId, typeIndex);

    public IMFMediaType GetOutputAvailableType(int streamId, int typeIndex) => AvailableType(14, streamId, typeIndex);

    IMFMediaType AvailableType(int slot, int streamId, int typeIndex)
    {
        nint type;
        ((Result)((delegate* unmanaged[Stdcall]<nint, uint, uint, nint*, int>)this[slot])(NativePointer, (uint)streamId, (uint)typeIndex, &type)).CheckError();
        return new IMFMediaType(type);
    }

    public void SetInputType(int streamId, IMFMediaType type, int flags) => SetType(15, streamId, type, flags);

    public void SetOutputType(int streamId, IMFMediaType type, int flags) => SetType(16, streamId, type, flags);

    void SetType(int slot, int streamId, IMFMediaType type, int flags) =>
        ((Result)((delegate* unmanaged[Stdcall]<nint, uint, nint, uint, int>)this[slot])(NativePointer, (uint)streamId, type.NativePointer, (uint)flags)).CheckError();

    public void ProcessMessage(TMessageType message, nuint param) =>
        ((Result)((delegate* unmanaged[Stdcall]<nint, TMessageType, nuint, int>)this[23])(NativePointer, message, param)).CheckError();

    public void ProcessInput(int streamId, IMFSample sample, int flags) =>
        ((Result)((delegate* unmanaged[Stdcall]<nint, uint, nint, uint, int>)this[24])(NativePointer, (uint)streamId, sample.NativePointer, (uint)flags)).CheckError();

    /// <summary>Returns the HRESULT: "need more input" and "stream change" are answers, not faults.
    /// A sample or event collection that the transform allocated comes back owned by the caller.</summary>
    public Result ProcessOutput(ProcessOutputFlags flags, int count, ref OutputDataBuffer buffer, out int status)
    {
        var native = new NativeOutputDataBuffer
        {
            StreamID = (uint)buffer.StreamID,
            Sample = buffer.Sample?.NativePointer ?? 0,
        };
        uint st;
        Result res = ((delegate* unmanaged[Stdcall]<nint, uint, uint, NativeOutputDataBuffer*, uint*, int>)this[25])(
            NativePointer, (uint)flags, (uint)count, &native, &st);
        status = (int)st;
        buffer.Status = (int)native.Status;
        if (native.Sample != 0 && native.Sample != (buffer.Sample?.NativePointer ?? 0))
            buffer.Sample = new IMFSample(native.Sample);
        if (native.Events != 0) buffer.Events = new ComObject(native.Events);
        return res;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct NativeOutputDataBuffer
    {
        public uint StreamID;
        public nint Sample;
        public uint Status;
        public nint Events;
    }
}
