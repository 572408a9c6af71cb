/*
 * Converts captured BGRA textures to NV12 at a fixed output size on the GPU, using the D3D11 video
 * processor. Convert runs under the shared Gpu.Lock and lazily builds the processor, its
 * enumerator and a ring of four NV12 output textures with their output views. It rebuilds all of
 * these whenever the input size changes. Input views are cached per source texture pointer. Each
 * call blits into the next ring slot and returns that slot's texture, which stays owned by the
 * converter and is overwritten after four more calls.
 */
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Sidekik;

/// BGRA -> NV12 with downscale, on the GPU via the D3D11 video processor.
/// Emitted textures are borrowed from a small ring: Media Foundation keeps
/// a sample alive while it encodes, so the ring must be deep enough that
/// a sample is never overwritten.
sealed class Nv12Converter : IDisposable
{
    readonly Gpu _gpu;
    public readonly int OutW, OutH;

    /// <summary>
    /// Input size the current processor was built for; zero until the first Convert, which forces
    /// Setup.
    /// </summary>
    int _inW, _inH;
    ID3D11VideoProcessorEnumerator? _enum;
    ID3D11VideoProcessor? _proc;
    /// <summary>
    /// Output textures in a ring; slot i is paired with _outViews[i].
    /// </summary>
    readonly ID3D11Texture2D?[] _ring = new ID3D11Texture2D[4];
    readonly ID3D11VideoProcessorOutputView?[] _outViews = new ID3D11VideoProcessorOutputView[4];
    /// <summary>
    /// Index of the ring slot the next Convert writes to.
    /// </summary>
    int _next;
    /// <summary>
    /// Keyed by native pointer because the capture pool hands back the same few textures
    /// repeatedly, so views are reused rather than created per frame.
    /// </summary>
    readonly Dictionary<nint, ID3D11VideoProcessorInputView> _inViews = new();

    public Nv12Converter(Gpu gpu, int outW, int outH)
    {
        _gpu = gpu;
        OutW = outW;
        OutH = outH;
    }

    /// <summary>
    /// Tears down every existing view, texture and processor, then rebuilds them all for the new
    /// input size; any texture returned earlier becomes invalid.
    /// </summary>
    void Setup(int inW, int inH)
    {
        DisposeViews();
        _inW = inW;
        _inH = inH;

        var desc = new VideoProcessorContentDescription
        {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputWidth = (uint)inW,
            InputHeight = (uint)inH,
            OutputWidth = (uint)OutW,
            OutputHeight = (uint)OutH,
            InputFrameRate = new Rational(60, 1),
            OutputFrameRate = new Rational(60, 1),
            Usage = VideoUsage.OptimalSpeed,
        };
        _gpu.VideoDevice.CreateVideoProcessorEnumerator(ref desc, out _enum).CheckError();
        _gpu.VideoDevice.CreateVideoProcessor(_enum, 0, out _proc).CheckError();

        for (int i = 0; i < _ring.Length; i++)
        {
            var td = new Texture2DDescription
            {
                Width = (uint)OutW,
                Height = (uint)OutH,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.NV12,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget | BindFlags.VideoEncoder,
            };
            // If the device rejects VideoEncoder binding for NV12, the texture is created again
            // with only RenderTarget so the video processor can still write to it.
            try
            {
                _ring[i] = _gpu.Device.CreateTexture2D(td);
            }
            catch
            {
                td.BindFlags = BindFlags.RenderTarget;
                _ring[i] = _gpu.Device.CreateTexture2D(td);
            }

            var ovd = new VideoProcessorOutputViewDescription
            {
                ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
            };
            _gpu.VideoDevice.CreateVideoProcessorOutputView(_ring[i]!, _enum, ovd, out _outViews[i]).CheckError();
        }
        Log.Info($"converter {inW}x{inH} BGRA -> {OutW}x{OutH} NV12");
    }

    /// <summary>Converts a captured BGRA texture. Returned texture is owned by the converter.</summary>
    public ID3D11Texture2D Convert(ID3D11Texture2D bgra)
    {
        lock (_gpu.Lock)
        {
            var desc = bgra.Description;
            // A null _proc means Setup has not run yet; a size mismatch means the capture was
            // resized.
            if (_proc == null || desc.Width != _inW || desc.Height != _inH)
                Setup((int)desc.Width, (int)desc.Height);

            if (!_inViews.TryGetValue(bgra.NativePointer, out var iv))
            {
                // When a tenth distinct texture arrives, the nine cached views are all disposed
                // and the cache restarts at one entry.
                if (_inViews.Count > 8)
                {
                    foreach (var x in _inViews.Values) x.Dispose();
                    _inViews.Clear();
                }
                var ivd = new VideoProcessorInputViewDescription
                {
                    FourCC = 0,
                    ViewDimension = VideoProcessorInputViewDimension.Texture2D,
                    Texture2D = new Texture2DVideoProcessorInputView { MipSlice = 0, ArraySlice = 0 },
                };
                _gpu.VideoDevice.CreateVideoProcessorInputView(bgra, _enum!, ivd, out iv).CheckError();
                _inViews[bgra.NativePointer] = iv;
            }

            // Round-robin slot choice: with four slots, idx 3 sets _next back to 0, so a returned
            // texture is next written by the fourth call after it.
            int idx = _next;
            _next = (_next + 1) % _ring.Length;
            var stream = new VideoProcessorStream { Enable = true, InputSurface = iv };
            // Writes a single input stream into the chosen slot's output view, with scaling from
            // the input size to OutW x OutH done by the processor.
            _gpu.VideoContext.VideoProcessorBlt(_proc!, _outViews[idx]!, 0, 1, new[] { stream });
            return _ring[idx]!;
        }
    }

    void DisposeViews()
    {
        foreach (var v in _inViews.Values) v.Dispose();
        _inViews.Clear();
        for (int i = 0; i < _ring.Length; i++)
        {
            _outViews[i]?.Dispose();
            _outViews[i] = null;
            _ring[i]?.Dispose();
            _ring[i] = null;
        }
        _proc?.Dispose();
        _proc = null;
        _enum?.Dispose();
        _enum = null;
    }

    public void Dispose()
    {
        // Taken under Gpu.Lock so teardown cannot overlap a Convert on another thread.
        lock (_gpu.Lock) DisposeViews();
    }
}
