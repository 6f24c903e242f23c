namespace CyvaRex.Transport;

/// <summary>Ação do mouse recebida de forma controlada durante uma sessão.</summary>
public enum MouseAction : byte
{
    /// <summary>
    /// Values are fixed bytes because they travel inside messages.
    /// </summary>
    Move = 0,
    Down = 1,
    Up = 2,
    Wheel = 3,
}

/// <summary>Botão do mouse.</summary>
public enum MouseButton : byte
{
    None = 0,
    Left = 1,
    Right = 2,
    Middle = 3,
    X1 = 4,
    X2 = 5,
}
