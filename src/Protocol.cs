/*
 * Defines the TCP wire format shared with the tablet: a 1-byte type, a big-endian u32 payload
 * length, then the payload. The PC-to-tablet builders each allocate the whole packet through Make
 * and write their fixed fields at offsets after the 5-byte header, and ReadAsync parses the same
 * framing for incoming packets. The handshake is type 0 with a JSON payload; later control packets
 * carry ControlType values. Clock supplies the microsecond timestamps written into Config, Frame
 * and Ping.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sidekik;

/// <summary>PC to tablet packet types (README, "The tablet link").</summary>
enum PacketType : byte { Hello = 1, Config = 2, Frame = 3, Ping = 4, Link = 5, Dock = 6, Apps = 7 }

/// <summary>Tablet to PC packet types after the handshake (type 0).</summary>
enum ControlType : byte
{
    /// <summary>
    /// StreamClient only passes on types from Input through AppAction, so a new value outside that
    /// range is dropped as unknown.
    /// </summary>
    Input = 1, RequestKeyframe = 2, FrameAck = 3, Pong = 4, Stats = 5,
    Launch = 6, Refresh = 7, ListApps = 8, SetDock = 9, AppAction = 10,
}

/// <summary>The tablet's first packet. Missing numbers are 0, a missing link is auto.</summary>
class Handshake
{
    [JsonPropertyName("model")] public string Model { get; set; } = "";
    [JsonPropertyName("width")] public int PanelWidth { get; set; }
    [JsonPropertyName("height")] public int PanelHeight { get; set; }
    [JsonPropertyName("refresh")] public int MaxRefresh { get; set; }
    [JsonPropertyName("link")] public string Link { get; set; } = "auto";
    [JsonPropertyName("linkExplicit")] public bool LinkExplicit { get; set; }

    [JsonIgnore] public LinkMode LinkMode => LinkModes.From(Link);
}

/// <summary>Whole framed packets: type (1 byte), payload length (u32 big-endian), payload.</summary>
static class Packets
{
    /// <summary>
    /// The first packet from the tablet must carry this type, with the Handshake JSON as its
    /// payload.
    /// </summary>
    public const byte HandshakeType = 0;

    public static byte[] Hello(int width, int height, int fps)
    {
        // 12 payload bytes: width, height and fps at offsets 5, 9 and 13, which makes a 17-byte
        // packet.
        var p = Make(PacketType.Hello, 12);
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(5), (uint)width);
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(9), (uint)height);
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(13), (uint)fps);
        return p;
    }

    public static byte[] Config(int width, int height, byte[] parameterSets, ulong micros)
    {
        // Width at 5, height at 9, a u64 timestamp at 13, then the parameter sets from 21; 30
        // bytes of parameter sets give a 51-byte packet.
        var p = Make(PacketType.Config, 16 + parameterSets.Length);
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(5), (uint)width);
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(9), (uint)height);
        BinaryPrimitives.WriteUInt64BigEndian(p.AsSpan(13), micros);
        parameterSets.CopyTo(p, 21);
        return p;
    }

    public static byte[] Frame(byte[] accessUnit, bool key, ulong micros)
    {
        // The key flag is at 5, the u64 timestamp at 6 to 13, and the access unit starts at 14,
        // which is 9 fixed payload bytes.
        var p = Make(PacketType.Frame, 9 + accessUnit.Length);
        p[5] = key ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt64BigEndian(p.AsSpan(6), micros);
        accessUnit.CopyTo(p, 14);
        return p;
    }

    public static byte[] Ping(ulong micros)
    {
        var p = Make(PacketType.Ping, 8);
        BinaryPrimitives.WriteUInt64BigEndian(p.AsSpan(5), micros);
        return p;
    }

    /// <summary>
    /// The anonymous object's member names become the JSON keys: link, host, port and refusedUsb.
    /// </summary>
    public static byte[] Link(LinkMode mode, string? host, int port, bool refusedUsb) =>
        Json(PacketType.Link, JsonSerializer.Serialize(new { link = LinkModes.Key(mode), host, port, refusedUsb }));

    public static byte[] Json(PacketType type, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        var p = Make(type, body.Length);
        body.CopyTo(p, 5);
        return p;
    }

    static byte[] Make(PacketType type, int length)
    {
        // The header's length counts only the payload, not the 5 header bytes.
        var p = new byte[5 + length];
        p[0] = (byte)type;
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(1), (uint)length);
        return p;
    }

    /// <summary>Reads one packet; throws at the end of the stream.</summary>
    public static async Task<(byte Type, byte[] Payload)> ReadAsync(Stream s, CancellationToken ct)
    {
        var head = new byte[5];
        await s.ReadExactlyAsync(head, ct);
        // A zero length yields an empty payload. ReadExactlyAsync throws if the stream ends
        // partway through either read.
        var payload = new byte[BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(1))];
        await s.ReadExactlyAsync(payload, ct);
        return (head[0], payload);
    }
}

static class Clock
{
    /// <summary>Monotonic microseconds. Whole seconds and the remainder are scaled apart, so the
    /// product never overflows however fine the Stopwatch ticks.</summary>
    public static ulong NowMicros
    {
        get
        {
            long t = Stopwatch.GetTimestamp(), f = Stopwatch.Frequency;
            // With f = 10,000,000 and t = 25,000,003 this gives 2 × 1,000,000 + 5,000,003 ×
            // 1,000,000 / 10,000,000 = 2,500,000 µs.
            return (ulong)(t / f * 1_000_000 + t % f * 1_000_000 / f);
        }
    }
}
