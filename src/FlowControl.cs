using Vortice.Direct3D11;

namespace Sidekik;

/// <summary>Back-pressure between encoder and tablet: at most Window frames are in flight (handed
/// to the encoder, not yet acknowledged). Past that the newest frame is held, replacing an older
/// held one, so the tablet always gets the latest picture once there is room.</summary>
class FlowControl
{
    readonly object _gate = new();
    readonly Queue<ulong> _inFlight = new();   // micros, oldest first
    (ID3D11Texture2D Texture, ulong Micros)? _held;
    int _window = 3;

    public int Window
    {
        get { lock (_gate) return _window; }
        set { lock (_gate) _window = value; }
    }

    public (ID3D11Texture2D Texture, ulong Micros)? Offer(ID3D11Texture2D texture, ulong micros, out bool deferred)
    {
        lock (_gate)
        {
            deferred = _inFlight.Count >= _window;
            if (deferred)
            {
                _held = (texture, micros);
                return null;
            }
            _held = null;   // older than this frame
            _inFlight.Enqueue(micros);
            return (texture, micros);
        }
    }

    /// <summary>Acks are cumulative: every frame up to micros is done, so frames that the encoder
    /// dropped leave the window too. Returns the held frame once there is room for it.</summary>
    public (ID3D11Texture2D Texture, ulong Micros)? Ack(ulong micros)
    {
        lock (_gate)
        {
            while (_inFlight.Count > 0 && _inFlight.Peek() <= micros) _inFlight.Dequeue();
            if (_held is not { } next || _inFlight.Count >= _window) return null;
            _held = null;
            _inFlight.Enqueue(next.Micros);
            return next;
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            _inFlight.Clear();
            _held = null;
        }
    }
}
