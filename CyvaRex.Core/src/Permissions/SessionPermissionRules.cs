/*
 * Defines the permission masks a session may use and the rules tying permissions together.
 * Validate reports unknown bits and unmet dependencies as text messages. WithoutCascade removes
 * permissions and then drops any permission whose requirement is gone. Enumerate splits a combined
 * value into its separate flags, and ToDisplay turns values into labels, joining several labels
 * for combined values.
 */
namespace CyvaRex.Core.Permissions;

using System;
using System.Collections.Generic;
using System.Linq;

public static class SessionPermissionRules
{
    /// <summary>
    /// Every flag known to these rules; Validate treats any bit outside this mask as unknown.
    /// </summary>
    public const SessionPermissions All =
        SessionPermissions.ViewScreen |
        SessionPermissions.ControlInput |
        SessionPermissions.FileTransfer |
        SessionPermissions.Clipboard |
        SessionPermissions.Restart |
        SessionPermissions.AdministrativeActions |
        SessionPermissions.LockComputer |
        SessionPermissions.RequestElevation;

    public const SessionPermissions ViewOnly = SessionPermissions.ViewScreen;

    public const SessionPermissions StandardSupport =
        SessionPermissions.ViewScreen |
        SessionPermissions.ControlInput;

    /// <summary>
    /// Each pair means RequiredBy may only be held together with Requires, so RequestElevation
    /// needs ControlInput, which in turn needs ViewScreen.
    /// </summary>
    private static readonly (SessionPermissions RequiredBy, SessionPermissions Requires)[] Dependencies =
    {
        (SessionPermissions.ControlInput, SessionPermissions.ViewScreen),
        (SessionPermissions.RequestElevation, SessionPermissions.ControlInput),
        (SessionPermissions.AdministrativeActions, SessionPermissions.ViewScreen)
    };

    /// <summary>Returns violations. Empty means valid request.</summary>
    public static IReadOnlyList<string> Validate(SessionPermissions permissions)
    {
        var issues = new List<string>();

        // Masking with ~All leaves only unknown bits, and a single message is added however many
        // of them are set.
        if ((permissions & ~All) != 0)
        {
            issues.Add("Permissão desconhecida.");
        }

        foreach (var (requiredBy, requires) in Dependencies)
        {
            if (permissions.HasFlag(requiredBy) && !permissions.HasFlag(requires))
            {
                issues.Add($"\"{ToDisplay(requiredBy)}\" exige \"{ToDisplay(requires)}\".");
            }
        }

        return issues;
    }

    /// <summary>
    /// Removes the permission and, recursively, anything that now depends on it.
    /// </summary>
    public static SessionPermissions WithoutCascade(SessionPermissions current, SessionPermissions toRemove)
    {
        var result = current & ~toRemove;
        bool changed;

        // Passes repeat until one changes nothing, so chains resolve in any table order. Example:
        // ViewScreen|ControlInput|RequestElevation minus ViewScreen drops ControlInput, then
        // RequestElevation, leaving None.
        do
        {
            changed = false;

            foreach (var (requiredBy, requires) in Dependencies)
            {
                if (result.HasFlag(requiredBy) && !result.HasFlag(requires))
                {
                    result &= ~requiredBy;
                    changed = true;
                }
            }
        }
        while (changed);

        return result;
    }

    public static IEnumerable<SessionPermissions> Enumerate(SessionPermissions permissions)
    {
        foreach (var permission in Enum.GetValues<SessionPermissions>())
        {
            // None is skipped because HasFlag(None) is true for every value.
            if (permission != SessionPermissions.None && permissions.HasFlag(permission))
            {
                yield return permission;
            }
        }
    }

    public static string ToDisplay(this SessionPermissions permission)
    {
        // Combined values fall to the last arm, which labels each flag Enumerate yields and joins
        // them with commas.
        return permission switch
        {
            SessionPermissions.None => "Nenhuma",
            SessionPermissions.ViewScreen => "Visualizar a tela",
            SessionPermissions.ControlInput => "Controlar mouse e teclado",
            SessionPermissions.FileTransfer => "Transferir arquivos",
            SessionPermissions.Clipboard => "Sincronizar área de transferência",
            SessionPermissions.Restart => "Reiniciar o computador",
            SessionPermissions.AdministrativeActions => "Executar ações administrativas",
            SessionPermissions.LockComputer => "Bloquear o computador",
            SessionPermissions.RequestElevation => "Solicitar privilégios elevados",
            _ => string.Join(", ", Enumerate(permission).Select(ToDisplay))
        };
    }
}
