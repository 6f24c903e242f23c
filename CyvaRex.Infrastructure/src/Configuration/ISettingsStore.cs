namespace CyvaRex.Infrastructure.Configuration;

/// <summary>Preferências do usuário em uso, e a gravação delas.</summary>
public interface ISettingsStore
{
    AppSettings Current { get; }

    /// <summary>Aviso da carga (ex.: arquivo corrompido substituído pelos padrões), ou null.</summary>
    string? LoadWarning { get; }

    /// <summary>Disparado depois de uma gravação, com as preferências já normalizadas.</summary>
    event EventHandler<AppSettings>? Changed;

    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default);
}
