namespace CyvaRex.Core.Permissions;

/// <summary>
/// Regras puras sobre o conjunto de permissões. Validadas em Core (sem IO) para que a política de
/// negócio fique consultável e testável independente do dispatcher.
///
/// Dependências são declaradas como pares (depende-de, requer), aceitos como array ao invés de um
/// mapa hardcoded — facilita estender o conjunto sem tocar na lógica de validação/cascata.
/// </summary>
public static class SessionPermissionRules
{
    /// <summary>Bits reais; não inclui <see cref="SessionPermissions.None"/> (sentinel).</summary>
    public const SessionPermissions All = SessionPermissions.ViewScreen
        | SessionPermissions.ControlInput
        | SessionPermissions.FileTransfer
        | SessionPermissions.Clipboard
        | SessionPermissions.Restart
        | SessionPermissions.AdministrativeActions
        | SessionPermissions.LockComputer
        | SessionPermissions.RequestElevation;

    /// <summary>Modo de suporte mais restrito (sugestão para "Apenas visualizar").</summary>
    public const SessionPermissions ViewOnly = SessionPermissions.ViewScreen;

    /// <summary>Suporte padrão: ver e controlar mouse/teclado, sem tocar em arquivos.</summary>
    public const SessionPermissions StandardSupport = SessionPermissions.ViewScreen
        | SessionPermissions.ControlInput;

    /// <summary>
    /// Pares de dependência: (depende-de, requer). Ex.: "controlar input exige ver a tela".
    /// Mantida em array para ser fácil de inspecionar/estender sem refatorar o validador.
    /// </summary>
    private static readonly (SessionPermissions DependsOn, SessionPermissions Requires)[] Dependencies =
    [
        (SessionPermissions.ControlInput, SessionPermissions.ViewScreen),
        (SessionPermissions.RequestElevation, SessionPermissions.ControlInput),
        (SessionPermissions.AdministrativeActions, SessionPermissions.ViewScreen)
    ];

    /// <summary>
    /// Returns every problem found, not just the first; an empty list means the set is consistent.
    /// None passes.
    /// </summary>
    public static IReadOnlyList<string> Validate(SessionPermissions permissions)
    {
        var problems = new List<string>();

        // Any bit outside All is an undeclared flag value.
        if ((permissions & ~All) != 0)
        {
            problems.Add("Permissão desconhecida.");
        }

        foreach (var (dependsOn, requires) in Dependencies)
        {
            // Only a violation when the dependent bit is present and its requirement is absent.
            if (!permissions.HasFlag(dependsOn) || permissions.HasFlag(requires)) continue;

            problems.Add($"\"{ToDisplay(dependsOn)}\" exige \"{ToDisplay(requires)}\".");
        }

        return problems;
    }

    /// <summary>
    /// Remove uma permissão e propaga a remoção para tudo que dela dependia, em loop até
    /// estabilizar — o ponto auditável do cascade. Só remove, nunca adiciona.
    /// </summary>
    public static SessionPermissions WithoutCascade(SessionPermissions current, SessionPermissions toRemove)
    {
        // Removing ViewScreen from ViewScreen|ControlInput|RequestElevation drops ControlInput on
        // the first pass and RequestElevation right after, leaving None.
        var result = current & ~toRemove;
        bool changed;

        // Repeats because removing one bit can break a later pair; ends because each pass only
        // clears bits.
        do
        {
            changed = false;

            foreach (var (dependsOn, requires) in Dependencies)
            {
                if (!result.HasFlag(dependsOn) || result.HasFlag(requires)) continue;

                result &= ~dependsOn;
                changed = true;
            }
        } while (changed);

        return result;
    }

    /// <summary>Permissões individuais contidas no conjunto, em ordem de declaração.</summary>
    public static IEnumerable<SessionPermissions> Enumerate(SessionPermissions permissions)
    {
        // Combined values declared in the enum would also match HasFlag and be yielded, so
        // declaration order and single bits depend on the enum staying single-flag.
        foreach (var permission in Enum.GetValues<SessionPermissions>())
        {
            // HasFlag(None) is always true, so None must be skipped explicitly.
            if (permission != SessionPermissions.None && permissions.HasFlag(permission))
            {
                yield return permission;
            }
        }
    }

    /// <summary>Descrição em português de uma permissão individual.</summary>
    public static string ToDisplay(this SessionPermissions permission) => permission switch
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
        _ => string.Join(", ", Enumerate(permission).Select(p => p.ToDisplay()))
    };
}
