/*
 * Collects per-second counters from the capture and encode threads under one lock. Tick turns them
 * into the summary text and zeroes them. The tablet's own report is parsed from its Stats packet
 * and kept until it is replaced.
 */
using System.Buffers.Binary;

namespace Sidekik;

/// <summary>The tablet's Stats packet: frames shown per second and average decode ms.</summary>
readonly record struct StatsReport(float ShownFps, float DecodeMs)
{
    /// <summary>
    /// Two big-endian floats, shown fps at offset 0 and decode ms at offset 4; a payload under 8
    /// bytes gives null, and extra bytes are ignored.
    /// </summary>
    public static StatsReport? Parse(byte[] d) => d.Length < 8 ? null
        : new StatsReport(BinaryPrimitives.ReadSingleBigEndian(d), BinaryPrimitives.ReadSingleBigEndian(d.AsSpan(4)));
}

/// <summary>Counts of the current second, turned into per-second figures by Tick (once a second).</summary>
class Stats
{
    readonly object _gate = new();
    int _captured, _deferred, _encoded, _timed;
    long _bytes;
    double _encodeMs;
    string _summary = "no stream yet";
    StatsReport? _tablet;

    public string Link { get; set; } = "";
    public int RttMs { get; set; }
    public int Window { get; set; } = 3;

    public StatsReport? Tablet
    {
        get { lock (_gate) return _tablet; }
        set { lock (_gate) _tablet = value; }
    }

    public string Summary { get { lock (_gate) return _summary; } }

    public void OnCaptured() { lock (_gate) _captured++; }
    public void OnDeferred() { lock (_gate) _deferred++; }
    public void OnEncoded(int bytes) { lock (_gate) { _encoded++; _bytes += bytes; } }
    public void OnEncodeTime(double ms) { lock (_gate) { _timed++; _encodeMs += ms; } }

    public void Tick()
    {
        lock (_gate)
        {
            string tablet = _tablet is { } t ? $"{t.ShownFps:F0} fps shown, {t.DecodeMs:F1} ms decode" : "no report";
            // The figures are per second only if Tick runs once a second: 2,500,000 bytes give
            // 20.0 Mbps, and encode ms is the mean over the timed frames, 0 when none were timed.
            _summary = $"capture {_captured} fps, encode {_encoded} fps, {_bytes * 8 / 1e6:F1} Mbps, "
                     + $"encode {(_timed > 0 ? _encodeMs / _timed : 0):F1} ms, deferred {_deferred}, "
                     + $"rtt {RttMs} ms, window {Window}, tablet {tablet}, link {Link}";
            _captured = _deferred = _encoded = _timed = 0;
            _bytes = 0;
            _encodeMs = 0;
        }
    }
}
