using System.Text.Json;
using CyvaRex.Infrastructure;

namespace CyvaRex.Agent;

/// <summary>
/// Configuração do agent. Fica num ficheiro escrito por inteiro e trocado de uma
/// vez, para o agent nunca ler metade de uma escrita.
/// </summary>
public sealed record AgentSettings
{
    /// <summary>Permite o controlo remoto elevado, com os pedidos de UAC.</summary>
    public bool AllowElevatedControl { get; init; }

    /// <summary>
    /// Activa o acesso sem ninguém do outro lado para confirmar. Tem de ser ligado
    /// de propósito: por omissão o agent não aceita pedido nenhum sem confirmação
    /// de um utilizador, e só com <see cref="UnattendedPasswordHash"/> definida.
    /// </summary>
    public bool UnattendedEnabled { get; init; }

    /// <summary>
    /// Só o hash da palavra-passe do acesso sem ninguém, nunca a palavra-passe.
    /// </summary>
    public string? UnattendedPasswordHash { get; init; }

    /// <summary>
    /// Técnicos a quem o acesso sem ninguém é permitido, em minúsculas. Lista vazia
    /// deixa qualquer técnico da conta — aí a protecção fica sendo só a palavra-passe.
    /// </summary>
    public IReadOnlyList<string> UnattendedTechnicians { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Caminhos do agent, num sítio próprio da máquina e fora do perfil de qualquer
/// utilizador.
/// </summary>
public sealed class AgentPaths
{
    /// <summary>
    /// With no root given, the tree lives under %ProgramData%\CyvaRex\agent. Passing a root moves
    /// every path below to that root.
    /// </summary>
    public AgentPaths(string? root = null)
    {
        // %ProgramData% e não o Roaming da conta que o instalou: o agent corre
        // como Local System e enxerga outra "Roaming" dentro da sua própria
        // hive.
        Root = root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CyvaRex", "agent");
    }

    /// <summary>Raiz dos ficheiros do agent.</summary>
    public string Root { get; }

    public string SettingsFile => Path.Combine(Root, "settings.json");

    /// <summary>Par de chaves que identifica este computador.</summary>
    public string IdentityFile => Path.Combine(Root, "identity", "machine-key.json");

    public string AuditDirectory => Path.Combine(Root, "audit");
    public string UpdatesDirectory => Path.Combine(Root, "updates");
    /// <summary>Quando a versão gravada aqui já é a que corre, a atualização acabou e o ficheiro cai.</summary>
    public string UpdateStateFile => Path.Combine(UpdatesDirectory, "state.json");
    public string LogsDirectory => Path.Combine(Root, "logs");

    /// <summary>
    /// Caminhos do App (<see cref="AppPaths"/>) com a raiz do agent, para partilharem
    /// a mesma identidade e a mesma auditoria.
    /// </summary>
    public AppPaths AsAppPaths() => new(Root);

    /// <summary>
    /// Cria a árvore e, se pedido, aperta as ACLs: a chave protege a identidade do
    /// computador e o log de auditoria regista quem controlou a máquina, e nenhum
    /// dos dois tem de ser legível por qualquer utilizador sentado num PC partilhado.
    /// </summary>
    public void EnsureCreated(bool restrictAccess)
    {
        // CreateDirectory also returns a folder that already exists, so running this again on
        // every start is harmless. The root is kept so the ACL below can be set on it.
        var root = Directory.CreateDirectory(Root);
        // The identity folder is taken from IdentityFile, so it stays in step if that path
        // changes.
        Directory.CreateDirectory(Path.GetDirectoryName(IdentityFile)!);
        Directory.CreateDirectory(AuditDirectory);
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(UpdatesDirectory);

        // Without restriction, the folders keep whatever the parent folder grants.
        if (!restrictAccess)
            return;

        // Interrompe a herança e deixa só o SYSTEM e os Administradores.
        var access = new System.Security.AccessControl.DirectorySecurity();
        // Protecting the rule list and not preserving it drops every inherited entry, so only the
        // two rules added below remain.
        access.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[]
        {
            System.Security.Principal.WellKnownSidType.LocalSystemSid,
            System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid,
        })
        {
            // ContainerInherit and ObjectInherit pass both entries down to subfolders and files,
            // including ones created later.
            access.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(sid, null),
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit |
                System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
        }

        // Only the root is set. The subfolders made above get the same rules by inheritance.
        root.SetAccessControl(access);
    }
}

/// <summary>
/// Lê e grava <see cref="AgentSettings"/>. Se o ficheiro não existe ou não abre, as
/// definições voltam a ser as de fábrica: um JSON partido não pode impedir o agent
/// de arrancar, mas também não pode abrir nada que a política não abria.
/// </summary>
public sealed class AgentSettingsStore(AgentPaths paths)
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
    };

    private readonly object _gate = new();
    private AgentSettings? _current;

    /// <summary>Disparado depois de uma política nova ser gravada.</summary>
    public event EventHandler<AgentSettings>? Changed;

    /// <summary>Política actual, em memória.</summary>
    public AgentSettings Current
    {
        get
        {
            // Under the lock, two first reads cannot both run Load. Later reads return the cached
            // policy until Save replaces it.
            lock (_gate)
                return _current ??= Load();
        }
    }

    /// <summary>
    /// Grava a política no disco. Escreve para um ficheiro ao lado e troca
    /// numa operação, e avisa os assinantes: a política de controlo remoto
    /// aplica-se ao próximo pedido, sem reiniciar o agent.
    /// </summary>
    public void Save(AgentSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        lock (_gate)
        {
            var temporary = paths.SettingsFile + ".tmp";
            // The policy is written whole to a side file and then moved over the real one, so a
            // reader sees either the old file or the new one. If writing fails, the old file and
            // the cached policy stay as they were.
            File.WriteAllText(temporary, JsonSerializer.Serialize(settings, Json));
            File.Move(temporary, paths.SettingsFile, overwrite: true);
            // The cache changes only after the move succeeds.
            _current = settings;
        }

        // Fora do lock, para um assinante não correr com ele preso.
        Changed?.Invoke(this, settings);
    }

    private AgentSettings Load()
    {
        try
        {
            // With no file, the defaults apply, and in those unattended access is off.
            if (!File.Exists(paths.SettingsFile))
                return new AgentSettings();

            // A file holding the JSON literal null deserializes to null, so it also falls back to
            // the defaults.
            return JsonSerializer.Deserialize<AgentSettings>(File.ReadAllText(paths.SettingsFile)) ?? new AgentSettings();
        }
        catch (JsonException)
        {
            // Ilegível: o agent corre na definição de fábrica em vez de não subir
            // e deixar o cliente sem acesso nenhum — o técnico não tem como ir
            // lá consertar o ficheiro remotamente sem acesso.
            return new AgentSettings();
        }
    }
}
