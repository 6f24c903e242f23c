using System.Text;
using System.Text.Json.Serialization;

namespace CyvaRex.Core.Protocol;

/// <summary>Constantes do protocolo e builders do payload assinado.</summary>
public static class ProtocolInfo
{
    /// <summary>
    /// Version must stay at or above MinSupportedVersion, which is currently 1. It is separate from
    /// the "CyvaRex-auth-v1" prefix that AuthPayload signs: raising Version leaves the signed
    /// bytes unchanged. Changing that prefix, the "|" separators or the UTF-8 encoding would make
    /// signatures fail whenever the client and the verifier build the bytes differently.
    /// </summary>
    public const int Version = 3;

    /// <summary>Versão mínima aceita pelo servidor — abaixo disso, "atualize o cliente".</summary>
    public const int MinSupportedVersion = 1;

    /// <summary>Limite de uma mensagem textual (protege contra mensagem gigante).</summary>
    public const int MaxSignalingMessageBytes = 64 * 1024;

    /// <summary>Bytes assinados pelo cliente na resposta ao challenge.
    /// Ligar o nonce ao deviceId impede reuso da assinatura por outro dispositivo.</summary>
    public static byte[] AuthPayload(string nonce, string deviceId)
        => Encoding.UTF8.GetBytes($"CyvaRex-auth-v1|{nonce}|{deviceId}");
}

/// <summary>
/// Mensagens do canal de sinalização (WebSocket do servidor central).
/// Fluxo:
///   1. Cliente → hello (identidade: deviceId + chave pública)
///      Servidor → challenge (nonce)
///   2. Cliente → auth (assinatura do nonce com a chave privada)
///      Servidor → welcome (aceito — ou error e fecha)
/// O servidor retransmite sinais WebRTC por roteamento pelo
/// deviceId autenticado, sem interpretá-los.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type",
    UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization)]
[JsonDerivedType(typeof(HelloMessage), "hello")]
[JsonDerivedType(typeof(ChallengeMessage), "challenge")]
[JsonDerivedType(typeof(AuthMessage), "auth")]
[JsonDerivedType(typeof(WelcomeMessage), "welcome")]
[JsonDerivedType(typeof(ErrorMessage), "error")]
// Fluxo da sessão.
[JsonDerivedType(typeof(RequestSessionMessage), "request-session")]
[JsonDerivedType(typeof(SessionPendingMessage), "session-pending")]
[JsonDerivedType(typeof(SessionFailedMessage), "session-failed")]
[JsonDerivedType(typeof(IncomingSessionMessage), "incoming-session")]
[JsonDerivedType(typeof(RespondSessionMessage), "respond-session")]
[JsonDerivedType(typeof(SessionAuthorizedMessage), "session-authorized")]
[JsonDerivedType(typeof(CancelSessionMessage), "cancel-session")]
[JsonDerivedType(typeof(EndSessionMessage), "end-session")]
[JsonDerivedType(typeof(SessionEndedMessage), "session-ended")]
[JsonDerivedType(typeof(RejoinSessionMessage), "rejoin-session")]
// Código de acesso rápido.
[JsonDerivedType(typeof(PublishAccessCodeMessage), "publish-access-code")]
[JsonDerivedType(typeof(RevokeAccessCodeMessage), "revoke-access-code")]
// Conta e acesso não supervisionado.
[JsonDerivedType(typeof(LoginMessage), "login")]
[JsonDerivedType(typeof(ResumeLoginMessage), "resume-login")]
[JsonDerivedType(typeof(LogoutMessage), "logout")]
[JsonDerivedType(typeof(LoginResultMessage), "login-result")]
[JsonDerivedType(typeof(SignedOutMessage), "signed-out")]
[JsonDerivedType(typeof(PublishUnattendedMessage), "publish-unattended")]
// Histórico de conexões e cadastro de cliente.
[JsonDerivedType(typeof(RequestSessionHistoryMessage), "request-session-history")]
[JsonDerivedType(typeof(SessionHistoryMessage), "session-history")]
[JsonDerivedType(typeof(SignupMessage), "signup")]
[JsonDerivedType(typeof(SignupResultMessage), "signup-result")]
[JsonDerivedType(typeof(ConfirmSignupMessage), "confirm-signup")]
public abstract record SignalingMessage;

/// <summary>Cliente → servidor: abertura da conexão. DeviceId é o hash
/// da chave pública e será conferido contra a prova de posse (challenge).</summary>
public sealed record HelloMessage(
    int ProtocolVersion,
    string DeviceId,
    string PublicKeySpki,
    string ClientVersion,
    string FriendlyName) : SignalingMessage;

/// <summary>Servidor → cliente: desafio para provar posse do deviceId.</summary>
public sealed record ChallengeMessage(string Nonce) : SignalingMessage;

/// <summary>Cliente → servidor: assinatura do nonce.</summary>
public sealed record AuthMessage(string Signature) : SignalingMessage;

/// <summary>Servidor → cliente: identidade aceita.</summary>
public sealed record WelcomeMessage(string DeviceId, DateTimeOffset ServerTime) : SignalingMessage;

/// <summary>Erro fatal na sinalização; o servidor fecha a conexão depois.</summary>
public sealed record ErrorMessage(string Code, string Message) : SignalingMessage;
