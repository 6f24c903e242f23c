namespace CyvaRex.Transport;

/// <summary>
/// Tipos de mensagem da sessão ponto a ponto.
/// Os valores são fixos e entram no wire (primeiro byte do envelope).
/// </summary>
public enum PeerMessageType : byte
{
    // Controle
    Hello = 1,
    /// <summary>H.264 Annex-B, I ou P.</summary>
    VideoFrame = 10,
    /// <summary>Imagem e posição do cursor, avulsas do stream.</summary>
    CursorUpdate = 11,
    /// <summary>Confirmação do cliente: um frame chegou e pode sair o próximo.</summary>
    FrameAck = 12,
    KeyFrameRequest = 20,
    /// <summary>Cliente pede qualidade diferente.</summary>
    QualityRequest = 21,
    /// <summary>Cliente pede para transmitir outro monitor/display.</summary>
    SelectMonitor = 22,
    /// <summary>Lista de monitores/displays disponíveis na máquina hospedeira.</summary>
    MonitorList = 23,

    // Heartbeat
    Ping = 30,
    /// <summary>
    /// The reply to Ping, used as the heartbeat.
    /// </summary>
    Pong = 31,

    // Encerramento limpo
    End = 40,
    /// <summary>Anfitrião atualizou permissões no meio da sessão.</summary>
    PermissionsChanged = 41,

    // Controle remoto
    MouseInput = 50,
    /// <summary>
    /// Key input is only meaningful while remote control is permitted.
    /// </summary>
    KeyInput = 51,
    /// <summary>Solta qualquer botão/tecla que o controlador deixou apertado — trava de segurança.</summary>
    ReleaseAllInput = 52,
    /// <summary>Posição do ponteiro de quem assiste, mostrada no host mesmo sem controle.</summary>
    InputPointer = 53,
    /// <summary>Ação do sistema pedida ao host (int32 <c>RemoteSpecialAction</c>).</summary>
    SpecialCommand = 54,
    /// <summary>Host avisa que a entrada remota está bloqueada (int32 <c>RemoteInputBlock</c>).</summary>
    InputBlock = 55,

    // Arquivos
    FileOffer = 60,
    /// <summary>
    /// FileAccept carries only the transfer id; FileReject carries a status with the reason.
    /// </summary>
    FileAccept = 61,
    FileReject = 62,
    FileChunk = 63,
    /// <summary>
    /// Carries the total bytes received so far, not a delta.
    /// </summary>
    FileAck = 64,
    /// <summary>Remetente terminou: o destino confere o SHA-256 e confirma com FileResult.</summary>
    FileComplete = 65,
    FileResult = 66,
    /// <summary>
    /// Either side may send FileCancel; it ends the transfer on both ends.
    /// </summary>
    FileCancel = 67,

    // Área de transferência de texto
    ClipboardText = 70,

    // Acesso não supervisionado
    /// <summary>Senha do acesso não supervisionado (UTF-8), só na primeira conexão.</summary>
    UnattendedAuth = 80,
    /// <summary>Resposta do host à senha (int32 <c>UnattendedAuthResult</c>).</summary>
    UnattendedAuthResult = 81,
}
