/*
 * Turns an UnattendedAuthResult into a Portuguese sentence that tells the technician why
 * unattended access to the remote computer was refused, using one switch expression.
 */
using CyvaRex.Core.Protocol;

namespace CyvaRex.Core.Sessions;

/// <summary>Texto em português para exibir o resultado de um acesso não supervisionado.</summary>
public static class UnattendedAuthResultText
{
    /// <summary>
    /// Any value not listed here, including members added to the enum later, gets the generic
    /// refusal sentence; the 15-minute lockout figure is literal text and does not follow any
    /// setting.
    /// </summary>
    public static string Describe(UnattendedAuthResult result) => result switch
    {
        UnattendedAuthResult.WrongPassword =>
            "Senha ÁgilDesk do computador remoto incorreta.",
        UnattendedAuthResult.TechnicianNotAllowed =>
            "Sua conta de técnico não está na lista de técnicos permitidos deste computador.",
        UnattendedAuthResult.LockedOut =>
            "Computador remoto bloqueado por 15 minutos após várias senhas erradas. "
            + "Aguarde e tente de novo com a senha correta.",
        UnattendedAuthResult.Disabled =>
            "O acesso não supervisionado não está configurado no computador remoto "
            + "(ligue-o e defina a senha em Configurações → Segurança).",
        UnattendedAuthResult.Timeout =>
            "O computador remoto não recebeu a senha a tempo.",
        _ => "Acesso não supervisionado recusado.",
    };
}
