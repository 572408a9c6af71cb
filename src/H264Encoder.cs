/*
 * Turns NV12 Direct3D 11 textures into H.264 with a Media Foundation transform, trying an
 * asynchronous hardware encoder before a synchronous software one. On the hardware path, Encode
 * feeds a frame only when the transform has asked for input, and otherwise keeps just the newest
 * frame. A background thread answers the transform's need-input and have-output events. On the
 * software path, each frame is copied to CPU memory, fed and drained on the calling thread. Both
 * paths share DrainOne, which copies out the bytes, scans the NALs, times the frame and raises
 * Encoded.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;

namespace Sidekik;

/// <summary>
/// Hardware H.264 encoder. Hardware encoders are driven as asynchronous
/// Media Foundation transforms. Falls back to a synchronous software encoder
/// if no hardware encoder is around.
/// </summary>
internal sealed class H264Encoder : IDisposable
{
    const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);
    const int MF_E_TRANSFORM_STREAM_CHANGE = unchecked((int)0xC00D6D61);

    const uint ENUM_SYNC = 0x1;
    const uint ENUM_ASYNC = 0x2;
    const uint ENUM_HARDWARE = 0x4;
    const uint ENUM_SORT = 0x40;

    static readonly Guid MT_MAJOR = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    static readonly Guid MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    static readonly Guid MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    static readonly Guid MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    static readonly Guid MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    static readonly Guid MT_INTERLACE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    static readonly Guid MT_PAR = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    static readonly Guid MT_PROFILE = new("ad76a80b-2d5c-4e0b-b375-64e520137036");

    static readonly Guid Video = new("73646976-0000-0010-8000-00AA00389B71");
    static readonly Guid H264 = new("34363248-0000-0010-8000-00AA00389B71");
    static readonly Guid NV12 = new("3231564E-0000-0010-8000-00AA00389B71");

    static readonly Guid ASYNC = new("f81a699a-649a-497d-8c73-29f8fed6ad7a");
    static readonly Guid ASYNC_UNLOCK = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
    static readonly Guid LOW_LATENCY = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    static readonly Guid API_RATE_CONTROL = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    static readonly Guid API_MEAN_BITRATE = new("f7222374-2144-4815-b550-a37f8e12ee52");
    static readonly Guid API_GOP = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    static readonly Guid API_BFRAMES = new("8d390aac-dc5c-4200-b57f-814d04babab2");
    static readonly Guid API_FORCE_KEY = new("398c1b98-8353-475a-9ef2-8f265d260345");
    static readonly Guid API_SPEED = new("98332df8-03cd-476b-89fa-3f9e442dec9f");

    /// <summary>
    /// Process-wide flag so MFStartup runs once across all instances; nothing here resets it.
    /// </summary>
    static int _mfStarted;

    readonly Gpu _gpu;
    public readonly int Width;
    public readonly int Height;
    public readonly int Fps;

    public bool Hardware { get; private set; }
    public string Name { get; private set; } = "";
    /// <summary>SPS+PPS as start-code-prefixed NALs, for receivers that need them.</summary>
    public byte[]? ParameterSets { get; private set; }

    /// <summary>(frame, is keyframe, sender micros)</summary>
    public event Action<byte[], bool, ulong>? Encoded;
    /// <summary>Time the encoder spent with a frame, in ms (not counting queueing).</summary>
    public event Action<double>? EncodeTime;

    /// <summary>
    /// About 0.2 bits per pixel per frame, clamped to 8–100 Mbps. 1920x1080 at 60 fps gives
    /// 24,883,200, while 1280x720 at 30 fps gives 5,529,600, which is raised to 8,000,000.
    /// </summary>
    public static int AutoBitrate(int w, int h, int fps) =>
        (int)Math.Clamp((double)w * h * fps * 0.2, 8_000_000, 100_000_000);

    IMFTransform? _mft;
    ICodecAPI? _api;
    IMFDXGIDeviceManager? _manager;
    IMFMediaEventGenerator? _events;
    Thread? _eventThread;
    volatile bool _running = true;
    readonly object _gate = new();

    // hardware path state
    int _needInput;
    (ID3D11Texture2D tex, ulong micros)? _pending;
    /// <summary>
    /// Maps sample time in microseconds to the stopwatch tick when the frame went in; a repeated
    /// timestamp overwrites the earlier entry.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<ulong, long> _submitted = new();
    /// <summary>
    /// Set from any thread and cleared by the next frame fed, which is then forced to be a
    /// keyframe.
    /// </summary>
    volatile bool _keyRequested;

    // software path state
    ID3D11Texture2D? _staging;

    public H264Encoder(Gpu gpu, int w, int h, int fps, int bitrate)
    {
        _gpu = gpu;
        Width = w;
        Height = h;
        Fps = fps;

        if (Interlocked.Exchange(ref _mfStarted, 1) == 0)
            MediaFactory.MFStartup(false).CheckError();

        // Hardware is tried first. On failure, Teardown clears the half-built state so the
        // software attempt starts with no transform, and a software failure is rethrown.
        foreach (bool hw in new[] { true, false })
        {
            try
            {
                Create(hw, bitrate);
                Hardware = hw;
            }
            catch (Exception ex)
            {
                Log.Warn((hw ? "hardware" : "software") + " H.264 encoder unavailable: " + ex.Message);
                Teardown();
                if (!hw) throw;
                continue;
            }
            break;
        }
        Name = (Hardware ? "hardware " : "software ") + Name;
        Log.Info($"encoder {Name} {w}x{h}@{fps} {bitrate / 1_000_000} Mbps");
    }

    void Create(bool hardware, int bitrate)
    {
        var input = new RegisterTypeInfo { GuidMajorType = Video, GuidSubtype = NV12 };
        var output = new RegisterTypeInfo { GuidMajorType = Video, GuidSubtype = H264 };

        uint flags = ENUM_SORT | (hardware ? ENUM_HARDWARE | ENUM_ASYNC : ENUM_SYNC);
        MediaFactory.MFTEnumEx(TransformCategoryGuids.VideoEncoder, flags, input, output,
            out nint activates, out uint count);
        try
        {
            if (count == 0) throw new Exception("no encoder found");

            for (int i = 0; i < count && _mft == null; i++)
            {
                var act = new IMFActivate(Marshal.ReadIntPtr(activates, i * nint.Size));
                try
                {
                    try { Name = act.GetString(new Guid("314FFBAE-5B41-4C95-9C19-4E7D586FACE3")); }
                    catch { Name = "H.264 MFT"; }
                    _mft = act.ActivateObject<IMFTransform>();
                }
                catch (Exception ex)
                {
                    Log.Warn("activate " + Name + ": " + ex.Message);
                }
            }
        }
        finally
        {
            // Every entry of the array from MFTEnumEx is released and the array freed, whether or
            // not activation succeeded.
            for (int i = 0; i < count; i++)
                Marshal.Release(Marshal.ReadIntPtr(activates, i * nint.Size));
            Marshal.FreeCoTaskMem(activates);
        }
        if (_mft == null) throw new Exception("could not activate an encoder");

        using (var attr = _mft.Attributes)
        {
            if (hardware)
            {
                // An asynchronous transform must be unlocked with this attribute before it accepts
                // other calls; low latency is optional.
                attr.SetUInt32(ASYNC_UNLOCK, 1);
                try { attr.SetUInt32(LOW_LATENCY, 1); } catch { }
            }
        }

        if (hardware)
        {
            // A device manager on the same D3D11 device lets the transform read the textures
            // wrapped in Feed directly. The software path has none and copies frames to CPU memory
            // instead.
            _manager = MediaFactory.MFCreateDXGIDeviceManager();
            _manager.ResetDevice(_gpu.Device).CheckError();
            _mft.ProcessMessage(TMessageType.SetD3DManager, (nuint)_manager.NativePointer);
        }

        // Encoder transforms expect the output type before the input type. Frame size packs width
        // into the high 32 bits and height into the low, so 1920x1080 becomes (1920 << 32) | 1080;
        // the frame rate is Fps/1.
        using (var mtOut = MediaFactory.MFCreateMediaType())
        {
            mtOut.Set(MT_MAJOR, Video);
            mtOut.Set(MT_SUBTYPE, H264);
            mtOut.SetUInt32(MT_AVG_BITRATE, (uint)bitrate);
            mtOut.SetUInt64(MT_FRAME_SIZE, ((ulong)Width << 32) | (uint)Height);
            mtOut.SetUInt64(MT_FRAME_RATE, ((ulong)Fps << 32) | 1);
            mtOut.SetUInt64(MT_PAR, (1ul << 32) | 1);
            mtOut.SetUInt32(MT_INTERLACE, (uint)VideoInterlaceMode.Progressive);
            mtOut.SetUInt32(MT_PROFILE, 100); // high
            _mft.SetOutputType(0, mtOut, 0);
        }

        bool fed = false;
        // Takes the first offered NV12 input type, out of at most 64, after stamping it with this
        // size and rate. GetInputAvailableType throws past the last type, which ends the search.
        for (int idx = 0; idx < 64 && !fed; idx++)
        {
            IMFMediaType? mtIn;
            try { mtIn = _mft.GetInputAvailableType(0, idx); }
            catch { break; }
            using (mtIn)
            {
                if (mtIn.Get<Guid>(MT_SUBTYPE) != NV12) continue;
                mtIn.SetUInt64(MT_FRAME_SIZE, ((ulong)Width << 32) | (uint)Height);
                mtIn.SetUInt64(MT_FRAME_RATE, ((ulong)Fps << 32) | 1);
                _mft.SetInputType(0, mtIn, 0);
                fed = true;
            }
        }
        if (!fed) throw new Exception("encoder does not take NV12");

        // Without ICodecAPI, _api stays null and every SetApi call does nothing.
        try { _api = (ICodecAPI)Marshal.GetObjectForIUnknown(_mft.NativePointer); }
        catch { _api = null; }
        SetApi(LOW_LATENCY, true);
        SetApi(API_RATE_CONTROL, 0u); // CBR
        SetApi(API_MEAN_BITRATE, (uint)bitrate);
        // No B-frames, so frames come out in the order they went in.
        SetApi(API_BFRAMES, 0u);
        // One GOP spans 600 seconds of frames (36,000 at 60 fps), so keyframes otherwise come from
        // RequestKeyframe.
        SetApi(API_GOP, (uint)(Fps * 600));
        SetApi(API_SPEED, 0u);

        _mft.ProcessMessage(TMessageType.NotifyBeginStreaming, 0);
        _mft.ProcessMessage(TMessageType.NotifyStartOfStream, 0);

        if (hardware)
        {
            _events = _mft.QueryInterface<IMFMediaEventGenerator>();
            // Runs until the event source fails or Dispose shuts the transform down.
            _eventThread = new Thread(EventLoop) { IsBackground = true, Name = "sk-encoder", Priority = ThreadPriority.Highest };
            _eventThread.Start();
        }
        else
        {
            _staging = _gpu.Device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)Width, Height = (uint)Height,
                MipLevels = 1, ArraySize = 1,
                Format = Format.NV12,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging,
                CPUAccessFlags = CpuAccessFlags.Read,
            });
        }
    }

    /// <summary>
    /// Never throws: a refused setting is logged and encoding carries on without it.
    /// </summary>
    void SetApi(Guid api, object value)
    {
        if (_api == null) return;
        try
        {
            int hr = _api.SetValue(ref api, ref value);
            if (hr != 0) Log.Info($"encoder ignored setting {api} (0x{hr:X8})");
        }
        catch (Exception ex) { Log.Info($"encoder setting {api}: {ex.Message}"); }
    }

    public void RequestKeyframe() => _keyRequested = true;

    /// <summary>
    /// Hand it a frame. Returns quickly; the result arrives on the Encoded event.
    /// If the encoder is behind, frames are held rather than queued without bound.
    /// </summary>
    public void Encode(ID3D11Texture2D nv12, ulong micros)
    {
        if (!_running) return;

        if (!Hardware)
        {
            EncodeSoftware(nv12, micros);
            return;
        }

        lock (_gate)
        {
            // A waiting need-input request is used at once. Otherwise the frame replaces whatever
            // is in _pending, as the same texture object, and is read only when fed.
            if (_needInput > 0)
            {
                _needInput--;
                Feed(nv12, micros);
            }
            else
            {
                _pending = (nv12, micros);
            }
        }
    }

    void Feed(ID3D11Texture2D tex, ulong micros)
    {
        try
        {
            using var buf = MediaFactory.MFCreateDXGISurfaceBuffer(typeof(ID3D11Texture2D).GUID, tex, 0, false);
            // NV12 is a full luma plane plus a half-height chroma plane, so 1920x1080 gives
            // 3,110,400 bytes.
            buf.CurrentLength = Width * Height * 3 / 2;

            using var sample = MediaFactory.MFCreateSample();
            sample.AddBuffer(buf);
            // Media Foundation time is in 100 ns units; at 60 fps the duration is 166,666.
            sample.SampleTime = (long)micros * 10;
            sample.SampleDuration = 10_000_000 / Fps;

            // Applied before ProcessInput so it takes effect on this frame.
            if (_keyRequested)
            {
                _keyRequested = false;
                SetApi(API_FORCE_KEY, 1u);
            }

            // Stamped before ProcessInput so the reported time covers the whole encode.
            _submitted[micros] = Stopwatch.GetTimestamp();
            _mft!.ProcessInput(0, sample, 0);
        }
        catch (Exception ex)
        {
            Log.Warn("encoder input: " + ex.Message);
        }
    }

    void EventLoop()
    {
        while (_running)
        {
            IMFMediaEvent ev;
            // Blocks until the transform posts an event, and throws once Dispose shuts it down.
            // The warning is logged only when shutdown was not the cause.
            try { ev = _events!.GetEvent(0); }
            catch (Exception ex)
            {
                if (_running) Log.Warn("encoder events ended: " + ex.Message);
                break;
            }
            using (ev)
            {
                switch (ev.Type)
                {
                    case MediaEventTypes.TransformNeedInput:
                        // Feeds the held frame now, or records the request so the next Encode
                        // feeds directly.
                        lock (_gate)
                        {
                            if (_pending is { } p)
                            {
                                _pending = null;
                                Feed(p.tex, p.micros);
                            }
                            else
                            {
                                _needInput++;
                            }
                        }
                        break;

                    case MediaEventTypes.TransformHaveOutput:
                        DrainOne(null);
                        break;
                }
            }
        }
    }

    /// <summary>Pull one finished frame out. Returns false when there was nothing to pull.</summary>
    bool DrainOne(IMFSample? own)
    {
        // own is null on the hardware path, where the transform allocates the sample; the software
        // path passes its own sample.
        var outBuf = new OutputDataBuffer { StreamID = 0, Sample = own };
        var res = _mft!.ProcessOutput(ProcessOutputFlags.None, 1, ref outBuf, out _);

        if (res.Code == MF_E_TRANSFORM_STREAM_CHANGE)
        {
            Log.Info("encoder output type changed; renegotiating");
            using var mt = _mft.GetOutputAvailableType(0, 0);
            _mft.SetOutputType(0, mt, 0);
            return true;
        }
        // This ends the software drain loop.
        if (res.Code == MF_E_TRANSFORM_NEED_MORE_INPUT)
            return false;
        if (res.Failure)
        {
            Log.Warn($"encoder output 0x{res.Code:X8}");
            return false;
        }

        var sample = outBuf.Sample;
        try
        {
            if (sample == null) return true;

            using var joined = sample.ConvertToContiguousBuffer();
            joined.Lock(out nint data, out _, out int len);
            var bytes = new byte[len];
            Marshal.Copy(data, bytes, 0, len);
            joined.Unlock();

            // Undoes Feed's multiplication, recovering the micros key used in _submitted.
            ulong micros = (ulong)(sample.SampleTime / 10);
            bool key = ScanNals(bytes);
            if (_submitted.TryRemove(micros, out long t0))
                EncodeTime?.Invoke((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency);
            // frames the encoder swallowed without producing output must not pile up here
            if (_submitted.Count > 64) _submitted.Clear();
            // Raised on the event thread for hardware, and on Encode's caller for software.
            Encoded?.Invoke(bytes, key, micros);
        }
        catch (Exception ex)
        {
            Log.Warn("encoder output read: " + ex.Message);
        }
        finally
        {
            // Only a transform-allocated sample is disposed here; the caller disposes its own.
            if (own == null)
                sample?.Dispose();
            outBuf.Events?.Dispose();
        }
        return true;
    }

    /// <summary>
    /// Walks an Annex B buffer start code by start code, returning whether it holds an IDR slice,
    /// and collects SPS and PPS with 4-byte start codes. For 00 00 00 01 67 … 00 00 00 01 68 … 00
    /// 00 01 65 …, the types are 0x67&amp;0x1F = 7, 0x68&amp;0x1F = 8 and 0x65&amp;0x1F = 5. So key
    /// is true and ParameterSets holds the first two NALs.
    /// </summary>
    bool ScanNals(byte[] d)
    {
        var ps = new List<byte>();
        bool key = false;
        int i = 0;
        while (i + 3 < d.Length)
        {
            int sc = d[i] == 0 && d[i + 1] == 0 && d[i + 2] == 1 ? 3
                   : d[i] == 0 && d[i + 1] == 0 && d[i + 2] == 0 && i + 3 < d.Length && d[i + 3] == 1 ? 4
                   : 0;
            if (sc == 0) { i++; continue; }

            int start = i + sc;
            int end = start;
            while (end + 3 < d.Length && !(d[end] == 0 && d[end + 1] == 0 && (d[end + 2] == 1 || (d[end + 2] == 0 && d[end + 3] == 1))))
                end++;
            // With no further start code before the last three bytes, the NAL runs to the end of
            // the buffer.
            if (end + 3 >= d.Length) end = d.Length;

            int type = d[start] & 0x1F;
            if (type == 5) key = true;
            if (type == 7 || type == 8)
            {
                ps.AddRange(new byte[] { 0, 0, 0, 1 });
                for (int k = start; k < end; k++) ps.Add(d[k]);
            }
            i = end;
        }
        // A frame without parameter sets leaves the previous ones in place.
        if (ps.Count > 0) ParameterSets = ps.ToArray();
        return key;
    }

    /// <summary>Blocking encode on the sender thread. The slow path; the hardware one is above.</summary>
    void EncodeSoftware(ID3D11Texture2D nv12, ulong micros)
    {
        try
        {
            int size = Width * Height * 3 / 2;
            // pull it across while holding the GPU so the immediate context is not working underneath us
            var nv = new byte[size];
            // Held so no other thread uses the shared immediate context during the copy and map.
            lock (_gpu.Lock)
            {
                _gpu.Context.CopyResource(_staging!, nv12);
                var map = _gpu.Context.Map(_staging!, 0, MapMode.Read);
                try
                {
                    // Rows are copied one at a time because RowPitch can exceed Width. The chroma
                    // plane starts at mapped row Height and has Height/2 rows of Width bytes; at
                    // 1920x1080 it lands at offset 2,073,600.
                    for (int r = 0; r < Height; r++)
                        Marshal.Copy(map.DataPointer + r * (int)map.RowPitch, nv, r * Width, Width);
                    for (int r = 0; r < Height / 2; r++)
                        Marshal.Copy(map.DataPointer + (Height + r) * (int)map.RowPitch,
                            nv, Width * Height + r * Width, Width);
                }
                finally
                {
                    _gpu.Context.Unmap(_staging!, 0);
                }
            }

            using var buf = MediaFactory.MFCreateMemoryBuffer(size);
            buf.Lock(out nint data, out _, out _);
            Marshal.Copy(nv, 0, data, size);
            buf.Unlock();
            buf.CurrentLength = size;

            using var sample = MediaFactory.MFCreateSample();
            sample.AddBuffer(buf);
            sample.SampleTime = (long)micros * 10;
            sample.SampleDuration = 10_000_000 / Fps;

            if (_keyRequested)
            {
                _keyRequested = false;
                SetApi(API_FORCE_KEY, 1u);
            }

            _submitted[micros] = Stopwatch.GetTimestamp();
            _mft!.ProcessInput(0, sample, 0);

            var info = _mft.GetOutputStreamInfo(0);
            while (true)
            {
                using var outSample = MediaFactory.MFCreateSample();
                // Each output buffer is sized to the larger of the transform's reported size and
                // the raw frame size.
                using var outBuf = MediaFactory.MFCreateMemoryBuffer((int)Math.Max(info.Size, size));
                outSample.AddBuffer(outBuf);
                if (!DrainOne(outSample)) break;
            }
        }
        catch (Exception ex)
        {
            Log.Warn("software encode: " + ex.Message);
        }
    }

    /// <summary>
    /// Releases what Create built so a failed hardware attempt leaves no transform for the software
    /// one. _running is restored afterwards so the encoder stays usable.
    /// </summary>
    void Teardown()
    {
        _running = false;
        try { _events?.Dispose(); } catch { }
        try { _mft?.Dispose(); } catch { }
        try { _manager?.Dispose(); } catch { }
        try { _staging?.Dispose(); } catch { }
        _events = null;
        _mft = null;
        _manager = null;
        _staging = null;
        _api = null;
        _running = true;
    }

    public void Dispose()
    {
        // Cleared first so Encode stops and the event loop's exit is not logged as a warning.
        _running = false;
        try { _mft?.ProcessMessage(TMessageType.NotifyEndOfStream, 0); } catch { }
        // Shutting the asynchronous transform down ends a blocked GetEvent; the event thread is
        // joined before the objects it uses are released.
        try { using var shutdown = _mft?.QueryInterface<IMFShutdown>(); shutdown?.Shutdown(); } catch { }
        // The event thread must exit before the objects it uses are released.
        _eventThread?.Join();
        try { _events?.Dispose(); } catch { }
        try { _mft?.Dispose(); } catch { }
        try { _manager?.Dispose(); } catch { }
        try { _staging?.Dispose(); } catch { }
    }
}
