/*
 * Turns SessionState and SessionEndReason values into Portuguese labels for the user through two
 * extension methods, so callers write state.ToDisplay() or reason.ToDisplay(); both are plain
 * switch expressions with no shared state.
 */
using CyvaRex.Core.Protocol;
using CyvaRex.Core.Sessions;

namespace CyvaRex.Core.Sessions;

/// <summary>Textos para exibir estados/motivos como útil para técnico.</summary>
public static class SessionStateText
{
    /// <summary>
    /// Gives a label for each state in the SessionStateMachine transition table; any other value
    /// falls back to the enum member's own name through ToString, so a new state shows up
    /// untranslated rather than throwing.
    /// </summary>
    public static string ToDisplay(this SessionState state)
    {
        return state switch
        {
            SessionState.Disconnected => "Desconectado",
            SessionState.Requesting => "Solicitando conexão",
            SessionState.AwaitingAuthorization => "Aguardando autorização",
            SessionState.Authenticating => "Autenticando",
            SessionState.Establishing => "Estabelecendo conexão",
            SessionState.Connected => "Conectado",
            SessionState.Reconnecting => "Reconectando",
            SessionState.Closing => "Encerrando",
            SessionState.Closed => "Encerrado",
            SessionState.Failed => "Falha",
            _ => state.ToString(),
        };
    }

    /// <summary>
    /// None maps to a dash instead of empty text because SessionStateMachine keeps EndReason at
    /// None until a transition carries a non-None reason, so a live session still shows something
    /// in the reason field.
    /// </summary>
    public static string ToDisplay(this SessionEndReason reason)
    {
        // As with states, an unlisted reason falls back to its enum member name.
        return reason switch
        {
            SessionEndReason.None => "—",
            SessionEndReason.LocalUserEnded => "Encerrada pelo usuário local",
            SessionEndReason.RemoteUserEnded => "Encerrada pelo usuário remoto",
            SessionEndReason.Refused => "Solicitação recusada",
            SessionEndReason.RequestExpired => "Solicitação expirada",
            SessionEndReason.Cancelled => "Cancelada",
            SessionEndReason.AuthenticationFailed => "Falha de autenticação",
            SessionEndReason.NetworkLost => "Perda de conexão de rede",
            SessionEndReason.Timeout => "Tempo esgotado",
            SessionEndReason.PermissionRevoked => "Permissão revogada",
            SessionEndReason.ProcessTerminated => "Processo encerrado inesperadamente",
            SessionEndReason.Error => "Erro",
            _ => reason.ToString(),
        };
    }
}
