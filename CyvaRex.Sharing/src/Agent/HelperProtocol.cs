using System.Buffers.Binary;
using System.Text.Json;
using CyvaRex.Capture;
using CyvaRex.Capture.Encode;
using CyvaRex.Transport;

namespace CyvaRex.Sharing.Agent;

/// <summary>
/// Each value must match on both processes and fit in one byte; 1 to 11 and 64 to 71 are separate
/// ranges, so a new value should go in the range for its direction.
/// </summary>
public enum HelperMessageType : byte
{
    // Do suporte para o auxiliar.
    Configure = 1,
    GetMonitors = 2,
    StartCapture = 3,
    StopCapture = 4,
    SetBitrate = 5,
    KeyFrame = 6,
    Mouse = 7,
    Key = 8,
    ReleaseAll = 9,
    Flow = 10,
    LockWorkstation = 11,

    // Do auxiliar para o suporte.
    Ready = 64,
    Monitors = 65,
    Frame = 66,
    Cursor = 67,
    InputBlock = 68,
    Failed = 69,
    Released = 70,
    Status = 71
}

public sealed record HelperStatus(
    string EncoderName,
    string StatusMessage,
    int Left,
    int Top,
    int Right,
    int Bottom)
{
    public PixelRect Bounds => new(Left, Top, Right, Bottom);
}

public static class HelperMessages
{
    public const int Version = 1;

    public static byte[] EncodeConfigure(int permissions, bool followInputDesktop)
    {
        // Layout is a 4-byte little-endian permissions value, then one flag byte, for 5 bytes in
        // total.
        var payload = new byte[5];
        BinaryPrimitives.WriteInt32LittleEndian(payload, permissions);
        payload[4] = followInputDesktop ? (byte)1 : (byte)0;
        return payload;
    }

    public static (int Permissions, bool FollowInputDesktop) DecodeConfigure(byte[] p)
    {
        // Only a minimum length is checked, so any trailing bytes are ignored.
        Require(p, 5);
        return (BinaryPrimitives.ReadInt32LittleEndian(p), p[4] != 0);
    }

    public static byte[] EncodeStart(int monitor, int bitrateKbps)
    {
        var payload = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(payload, monitor);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(4), bitrateKbps);
        return payload;
    }

    public static (int Monitor, int BitrateKbps) DecodeStart(byte[] p)
    {
        Require(p, 8);
        return (BinaryPrimitives.ReadInt32LittleEndian(p),
            BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(4)));
    }

    public static byte[] EncodeFrame(EncodedFrame f)
    {
        ArgumentNullException.ThrowIfNull(f);
        // The 17-byte header holds 8 bytes of capture micros, 4 of width, 4 of height and 1
        // key-frame flag. A 1000-byte frame gives a 1017-byte payload.
        var payload = new byte[17 + f.Data.Length];
        BinaryPrimitives.WriteInt64LittleEndian(payload, f.CaptureMicros);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(8), f.Width);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(12), f.Height);
        payload[16] = f.IsKeyFrame ? (byte)1 : (byte)0;
        f.Data.CopyTo(payload, 17);
        return payload;
    }

    public static EncodedFrame DecodeFrame(byte[] p)
    {
        Require(p, 17);
        return new EncodedFrame(
            BinaryPrimitives.ReadInt64LittleEndian(p),
            BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(8)),
            BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(12)),
            p[16] != 0,
            p[17..]);
    }

    /// <summary>
    /// Unlike the fixed binary layouts, status travels as JSON, so renaming a record member changes
    /// the format.
    /// </summary>
    public static byte[] EncodeStatus(HelperStatus status) => JsonSerializer.SerializeToUtf8Bytes(status);

    /// <summary>
    /// A JSON null literal deserializes to null and is rejected here.
    /// </summary>
    public static HelperStatus DecodeStatus(byte[] p) =>
        JsonSerializer.Deserialize<HelperStatus>(p) ??
        throw new InvalidDataException("Estado do auxiliar vazio.");

    public static byte[] EncodeBool(bool value) => [value ? (byte)1 : (byte)0];

    public static bool DecodeBool(byte[] p)
    {
        Require(p, 1);
        // Any nonzero byte reads as true.
        return p[0] != 0;
    }

    private static void Require(byte[] p, int length)
    {
        // A null payload is treated the same as a short one.
        if (p is null || p.Length < length)
        {
            throw new InvalidDataException("Mensagem do auxiliar curta demais.");
        }
    }
}
