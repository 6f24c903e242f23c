namespace CyvaRex.Transport;

/// <summary>Estado da conexão de sinalização.</summary>
public enum SignalingState
{
    /// <summary>
    /// Starting state until a connection attempt begins.
    /// </summary>
    Disconnected,
    Connecting,
    Online,
    /// <summary>
    /// The signalling server refused the connection.
    /// </summary>
    Rejected,
}
