namespace CyvaRex.Capture;

/// <summary>
/// Forma do ponteiro do mouse bruta como retornada pelo Windows.
/// </summary>
public sealed class CursorShape
{
    /// <summary>Cria a forma a partir dos dados entregues pelo DXGI.</summary>
    /// <param name="type">Formato informado pelo Windows.</param>
    /// <param name="width">Largura da forma em pixels.</param>
    /// <param name="height">Altura real da imagem (metade da informada em <see cref="CursorShapeType.Monochrome"/>).</param>
    /// <param name="pitch">Bytes por linha (com padding), conforme <c>DXGI_OUTDUPL_POINTER_SHAPE_INFO.Pitch</c>.</param>
    /// <param name="hotSpotX">Coluna do ponto quente.</param>
    /// <param name="hotSpotY">Linha do ponto quente.</param>
    /// <param name="data">Bytes da forma (tamanho exigido depende do <paramref name="type"/>).</param>
    public CursorShape(
        CursorShapeType type,
        int width,
        int height,
        int pitch,
        int hotSpotX,
        int hotSpotY,
        byte[] data)
    {
        // data is stored as given, without copying.
        ArgumentNullException.ThrowIfNull(data);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);

        // A monochrome shape holds an AND mask followed by an XOR mask, so its buffer holds twice
        // as many rows as the image height.
        var expectedHeight = type == CursorShapeType.Monochrome ? height * 2 : height;
        // Monochrome uses 1 bit per pixel, rounded up to whole bytes: width 32 needs 4 bytes and
        // width 33 needs 5. Other types use 4 bytes per pixel.
        var minimumPitch = type == CursorShapeType.Monochrome ? (width + 7) / 8 : width * 4;
        // The product is computed in long so that a large pitch times height cannot overflow and
        // slip past the check.
        if (pitch < minimumPitch || data.Length < (long)pitch * expectedHeight)
        {
            throw new ArgumentException("Buffer da forma do ponteiro menor que o declarado.", nameof(data));
        }

        Type = type;
        Width = width;
        Height = height;
        Pitch = pitch;
        HotSpotX = hotSpotX;
        HotSpotY = hotSpotY;
        Data = data;
    }

    /// <summary>Formato informado pelo Windows.</summary>
    public CursorShapeType Type { get; }

    /// <summary>Largura da forma em pixels.</summary>
    public int Width { get; }

    /// <summary>Altura real da imagem.</summary>
    public int Height { get; }

    /// <summary>Bytes por linha.</summary>
    public int Pitch { get; }

    /// <summary>Coluna do ponto quente.</summary>
    public int HotSpotX { get; }

    /// <summary>Linha do ponto quente.</summary>
    public int HotSpotY { get; }

    /// <summary>Bytes da forma.</summary>
    public ReadOnlyMemory<byte> Data { get; }

    /// <summary>Valida e converte o tipo bruto do DXGI.</summary>
    public static CursorShape FromDxgi(uint type, uint width, uint height, uint pitch, int hotSpotX, int hotSpotY, byte[] data)
    {
        // These are the DXGI pointer shape type codes. Any other code is rejected.
        var shapeType = type switch
        {
            1 => CursorShapeType.Monochrome,
            2 => CursorShapeType.Color,
            4 => CursorShapeType.MaskedColor,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Tipo de ponteiro desconhecido."),
        };

        // DXGI reports a monochrome height that covers both masks, so a reported 64 becomes a
        // 32-row image. The constructor doubles it back when it checks the buffer.
        var imageHeight = shapeType == CursorShapeType.Monochrome ? (int)height / 2 : (int)height;
        return new CursorShape(shapeType, (int)width, imageHeight, (int)pitch, hotSpotX, hotSpotY, data);
    }
}
