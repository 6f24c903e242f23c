namespace CyvaRex.Capture;

/// <summary>Formato da forma do ponteiro, com os códigos de DXGI_OUTDUPL_POINTER_SHAPE_TYPE.</summary>
public enum CursorShapeType
{
    Monochrome = 1,
    Color = 2,
    MaskedColor = 4,
}
