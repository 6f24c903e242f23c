using System.Buffers.Binary;
using System.Text;

namespace CyvaRex.Transport;

/// <summary>Primeira mensagem de cada lado no link entre pares.</summary>
public sealed record class PeerHello(int Version, string AppVersion);

/// <summary>Um quadro H.264 (Annex-B); o visualizador confirma cada um com FrameAck.</summary>
public sealed record class VideoFrameMessage(
    long Sequence,
    long CaptureMicros,
    int Width,
    int Height,
    bool IsKeyFrame,
    byte[] Data);

/// <summary>Posição do cursor; o formato só vai junto quando a versão muda.</summary>
public sealed record class CursorUpdateMessage(bool Visible, int X, int Y, int ShapeVersion, CursorShapeData? Shape);

public sealed record class CursorShapeData(int Type, int Width, int Height, int Pitch, int HotSpotX, int HotSpotY, byte[] Data);

/// <summary>
/// Codificação binária (little-endian) dos payloads do link entre pares. Os dois lados são este
/// código; entrada curta ou inválida vira <see cref="InvalidDataException"/>.
/// </summary>
public static class PeerMessages
{
    public static byte[] EncodeHello(PeerHello hello) => Write(w =>
    {
        w.Write(hello.Version);
        w.Write(hello.AppVersion);
    });

    public static PeerHello DecodeHello(byte[] p) => Read(p, r => new PeerHello(r.ReadInt32(), r.ReadString()));

    public static byte[] EncodeInt32(int value) => Write(w => w.Write(value));

    public static int DecodeInt32(byte[] p) => Read(p, r => r.ReadInt32());

    public static byte[] EncodeInt64(long value) => Write(w => w.Write(value));

    public static long DecodeInt64(byte[] p) => Read(p, r => r.ReadInt64());

    public static byte[] EncodeText(string text) => Encoding.UTF8.GetBytes(text);

    public static string DecodeText(byte[] p) => Read(p, _ => Encoding.UTF8.GetString(p));

    public static byte[] EncodeMonitors(IReadOnlyList<RemoteMonitorInfo> monitors) => Write(w =>
    {
        w.Write(monitors.Count);
        foreach (var m in monitors)
        {
            w.Write(m.Index);
            w.Write(m.Name);
            w.Write(m.Width);
            w.Write(m.Height);
            w.Write(m.IsPrimary);
        }
    });

    public static IReadOnlyList<RemoteMonitorInfo> DecodeMonitors(byte[] p) => Read(p, r =>
    {
        var count = r.ReadInt32();
        if (count < 0 || count > p.Length) throw new InvalidDataException("Lista de monitores inválida.");
        var list = new List<RemoteMonitorInfo>(count);
        for (var i = 0; i < count; i++)
            list.Add(new RemoteMonitorInfo(r.ReadInt32(), r.ReadString(), r.ReadInt32(), r.ReadInt32(), r.ReadBoolean()));
        return list;
    });

    public static byte[] EncodeMouse(MouseInputMessage mouse) => Write(w =>
    {
        w.Write((byte)mouse.Action);
        w.Write(mouse.X);
        w.Write(mouse.Y);
        w.Write((byte)mouse.Button);
        w.Write(mouse.WheelDelta);
    });

    public static MouseInputMessage DecodeMouse(byte[] p) => Read(p, r =>
        new MouseInputMessage((MouseAction)r.ReadByte(), r.ReadInt32(), r.ReadInt32(), (MouseButton)r.ReadByte(), r.ReadInt32()));

    public static byte[] EncodeKey(KeyInputMessage key) => Write(w =>
    {
        w.Write(key.ScanCode);
        w.Write(key.Extended);
        w.Write(key.Down);
    });

    public static KeyInputMessage DecodeKey(byte[] p) => Read(p, r => new KeyInputMessage(r.ReadUInt16(), r.ReadBoolean(), r.ReadBoolean()));

    public static byte[] EncodePointer(int x, int y, bool visible) => Write(w =>
    {
        w.Write(x);
        w.Write(y);
        w.Write(visible);
    });

    public static (int X, int Y, bool Visible) DecodePointer(byte[] p) => Read(p, r => (r.ReadInt32(), r.ReadInt32(), r.ReadBoolean()));

    public static byte[] EncodeVideo(VideoFrameMessage frame) => Write(w =>
    {
        w.Write(frame.Sequence);
        w.Write(frame.CaptureMicros);
        w.Write(frame.Width);
        w.Write(frame.Height);
        w.Write(frame.IsKeyFrame);
        w.Write(frame.Data);
    });

    public static VideoFrameMessage DecodeVideo(byte[] p) => Read(p, r =>
        new VideoFrameMessage(r.ReadInt64(), r.ReadInt64(), r.ReadInt32(), r.ReadInt32(), r.ReadBoolean(), p[(int)r.BaseStream.Position..]));

    public static byte[] EncodeCursor(CursorUpdateMessage cursor) => Write(w =>
    {
        w.Write(cursor.Visible);
        w.Write(cursor.X);
        w.Write(cursor.Y);
        w.Write(cursor.ShapeVersion);
        w.Write(cursor.Shape is not null);
        if (cursor.Shape is { } s)
        {
            w.Write(s.Type);
            w.Write(s.Width);
            w.Write(s.Height);
            w.Write(s.Pitch);
            w.Write(s.HotSpotX);
            w.Write(s.HotSpotY);
            w.Write(s.Data);
        }
    });

    public static CursorUpdateMessage DecodeCursor(byte[] p) => Read(p, r =>
    {
        var (visible, x, y, version) = (r.ReadBoolean(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
        CursorShapeData? shape = r.ReadBoolean()
            ? new CursorShapeData(r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), p[(int)r.BaseStream.Position..])
            : null;
        return new CursorUpdateMessage(visible, x, y, version, shape);
    });

    public static byte[] EncodePong(long sent, long answered) => Write(w =>
    {
        w.Write(sent);
        w.Write(answered);
    });

    public static (long Sent, long Answered) DecodePong(byte[] p) => Read(p, r => (r.ReadInt64(), r.ReadInt64()));

    public static byte[] EncodeFileOffer(FileOfferMessage offer) => Write(w =>
    {
        w.Write(offer.TransferId.ToByteArray());
        w.Write(offer.Name);
        w.Write(offer.Size);
        w.Write(offer.Sha256);
    });

    public static FileOfferMessage DecodeFileOffer(byte[] p) => Read(p, r =>
        new FileOfferMessage(ReadGuid(r), r.ReadString(), r.ReadInt64(), r.ReadString()));

    public static byte[] EncodeFileStatus(FileStatusMessage status) => Write(w =>
    {
        w.Write(status.TransferId.ToByteArray());
        w.Write(status.Success);
        w.Write(status.Reason is not null);
        if (status.Reason is not null) w.Write(status.Reason);
    });

    public static FileStatusMessage DecodeFileStatus(byte[] p) => Read(p, r =>
        new FileStatusMessage(ReadGuid(r), r.ReadBoolean(), r.ReadBoolean() ? r.ReadString() : null));

    public static byte[] EncodeTransferId(Guid id) => id.ToByteArray();

    public static Guid DecodeTransferId(byte[] p) => Read(p, ReadGuid);

    public static byte[] EncodeFileChunk(Guid id, long offset, ReadOnlySpan<byte> data)
    {
        var payload = new byte[24 + data.Length];
        id.TryWriteBytes(payload);
        BinaryPrimitives.WriteInt64LittleEndian(payload.AsSpan(16), offset);
        data.CopyTo(payload.AsSpan(24));
        return payload;
    }

    public static (Guid Id, long Offset, ReadOnlyMemory<byte> Data) DecodeFileChunk(byte[] p) => Read(p, r =>
        (ReadGuid(r), r.ReadInt64(), (ReadOnlyMemory<byte>)p.AsMemory(24)));

    public static byte[] EncodeFileAck(Guid id, long received) => Write(w =>
    {
        w.Write(id.ToByteArray());
        w.Write(received);
    });

    public static (Guid Id, long Received) DecodeFileAck(byte[] p) => Read(p, r => (ReadGuid(r), r.ReadInt64()));

    private static Guid ReadGuid(BinaryReader r) => new(r.ReadBytes(16) is { Length: 16 } bytes ? bytes : throw new EndOfStreamException());

    private static byte[] Write(Action<BinaryWriter> write)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            write(writer);
        return stream.ToArray();
    }

    private static T Read<T>(byte[] p, Func<BinaryReader, T> read)
    {
        try
        {
            using var reader = new BinaryReader(new MemoryStream(p, writable: false), Encoding.UTF8);
            return read(reader);
        }
        catch (Exception ex) when (ex is IOException or FormatException or ArgumentException)
        {
            throw new InvalidDataException("Mensagem do outro lado curta ou inválida.", ex);
        }
    }
}
