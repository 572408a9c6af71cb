using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Sidekik;

/// <summary>Listens for tablets on every IPv4 address: over the LAN, or on loopback through
/// adb reverse. A client is handed on once its handshake has been read.</summary>
class StreamServer
{
    const int HandshakeTimeoutMs = 5000;

    readonly int _port;
    TcpListener? _listener;

    public event Action<StreamClient>? ClientConnected;

    public StreamServer(int port)
    {
        _port = port;
    }

    /// <summary>Throws when the port is taken.</summary>
    public void Start()
    {
        var listener = new TcpListener(IPAddress.Any, _port);
        listener.Start();
        _listener = listener;
        new Thread(() => Accept(listener)) { IsBackground = true, Name = "sk-accept" }.Start();
        Log.Info($"listening on port {_port}");
    }

    public void Stop()
    {
        _listener?.Stop();
        _listener = null;
    }

    void Accept(TcpListener listener)
    {
        while (true)
        {
            TcpClient tcp;
            try { tcp = listener.AcceptTcpClient(); }
            catch { return; }   // stopped
            ThreadPool.QueueUserWorkItem(_ => ReadHandshake(tcp));
        }
    }

    void ReadHandshake(TcpClient tcp)
    {
        string peer = tcp.Client.RemoteEndPoint?.ToString() ?? "?";
        try
        {
            using var cts = new CancellationTokenSource(HandshakeTimeoutMs);
            var (type, payload) = Packets.ReadAsync(tcp.GetStream(), cts.Token).GetAwaiter().GetResult();
            if (type != Packets.HandshakeType) throw new InvalidDataException($"first packet has type {type}, not a handshake");
            var hs = JsonSerializer.Deserialize<Handshake>(payload) ?? throw new InvalidDataException("empty handshake");
            Log.Info($"tablet {hs.Model} from {peer}: {hs.PanelWidth}x{hs.PanelHeight}@{hs.MaxRefresh}");
            ClientConnected?.Invoke(new StreamClient(tcp, hs));
        }
        catch (Exception e)
        {
            Log.Warn($"handshake from {peer} failed: {e.Message}");
            tcp.Close();
        }
    }
}

/// <summary>One connected tablet. Send is called from the encoder, the ping timer and pool
/// threads at once; a failed send closes the client.</summary>
class StreamClient
{
    readonly TcpClient _tcp;
    readonly NetworkStream _stream;
    readonly object _sendLock = new();
    int _closed;

    public Handshake Handshake { get; }
    public bool IsLoopback { get; }
    public string Peer { get; }

    public event Action<ControlType, byte[]>? Control;
    public event Action? Closed;

    public StreamClient(TcpClient tcp, Handshake handshake)
    {
        _tcp = tcp;
        _tcp.NoDelay = true;
        _stream = tcp.GetStream();
        Handshake = handshake;
        var address = ((IPEndPoint)tcp.Client.RemoteEndPoint!).Address;
        IsLoopback = IPAddress.IsLoopback(address);
        Peer = address.ToString();
    }

    public void Start() => Task.Run(ReadLoop);

    async Task ReadLoop()
    {
        try
        {
            while (true)
            {
                var (type, payload) = await Packets.ReadAsync(_stream, CancellationToken.None);
                // An unknown type is skipped.
                if (type >= (byte)ControlType.Input && type <= (byte)ControlType.AppAction)
                    Control?.Invoke((ControlType)type, payload);
            }
        }
        catch (Exception e)
        {
            if (Volatile.Read(ref _closed) == 0) Log.Info($"link from {Peer} ended: {e.Message}");
        }
        Close();
    }

    public void Send(byte[] packet)
    {
        bool failed = false;
        lock (_sendLock)
        {
            if (Volatile.Read(ref _closed) != 0) return;
            try { _stream.Write(packet); }
            catch { failed = true; }
        }
        // Closed on a pool thread: its handlers take the session's lock, whose holder may be sending
        // or joining the encoder thread that is sending here.
        if (failed) ThreadPool.QueueUserWorkItem(_ => Close());
    }

    public void Close()
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        _tcp.Close();
        Closed?.Invoke();
    }
}
