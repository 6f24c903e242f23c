using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CyvaRex.Client.Services;
using CyvaRex.Core.Audit;
using CyvaRex.Infrastructure;
using CyvaRex.Infrastructure.Audit;
using CyvaRex.Infrastructure.Configuration;
using CyvaRex.Sharing.Agent;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CyvaRex.Client.ViewModels;

/// <summary>ViewModel da página de Configurações, carregada com o que já estava gravado em disco.</summary>
public sealed partial class SettingsViewModel : ObservableObject, INavigationAware
{
    private readonly ISettingsStore _settings;
    private readonly AuditRecorder _audit;
    private readonly IDialogService _dialogs;
    private readonly AppPaths _paths;
    private readonly AgentConnection _agent;
    private readonly StartupRegistration _startup;
    private readonly UpdateCoordinator _updates;
    /// <summary>
    /// Each change restarts this 600 ms wait, so a burst of edits ends in one save 600 ms after the
    /// last one.
    /// </summary>
    private readonly DispatcherTimer _autoSave = new() { Interval = TimeSpan.FromMilliseconds(600) };
    private bool _loading;

    /// <summary>Validades do código de acesso oferecidas, entre 5 e 60 minutos.</summary>
    public static IReadOnlyList<int> LifetimeOptions { get; } = new[] { 5, 10, 15, 30, 60 };
    /// <summary>Meses de retenção da auditoria oferecidos no seletor.</summary>
    public static IReadOnlyList<int> RetentionOptions { get; } = new[] { 3, 6, 12, 24, 60 };
    /// <summary>Nome amigável do computador, com no máximo 64 caracteres.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasChanges))] private string _friendlyName = string.Empty;
    /// <summary>Liga ou desliga o código de acesso.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasChanges))] private bool _accessCodeEnabled;
    /// <summary>Quanto tempo o código de acesso vale, de 5 a 60 minutos, antes de se trocar.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasChanges))] private int _accessCodeLifetimeMinutes;
    /// <summary>Se a sincronização da área de transferência já começa ligada.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasChanges))] private bool _clipboardSyncByDefault;
    /// <summary>Limite de transferência de arquivos, em megabytes, como texto digitado na página.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasChanges))] private string _maxFileTransferMegabytes = string.Empty;
    /// <summary>Por quantos meses a auditoria é mantida.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasChanges))] private int _auditRetentionMonths;
    /// <summary>Garante que este programa abre assim que o computador ligar, escondido na bandeja.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasChanges))] private bool _startWithWindows;
    /// <summary>Texto da última gravação: confirma ou avisa do erro, na página.</summary>
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _statusIsError;

    public SettingsViewModel(ISettingsStore settings, AuditRecorder audit, IDialogService dialogs,
        AppPaths paths, StartupRegistration startup, UpdateCoordinator updates, AgentConnection agent)
    {
        _agent = agent;
        // Status can change on another thread, so the refresh is queued on the UI dispatcher. When
        // there is no Application, such as during shutdown, nothing is refreshed.
        agent.StatusChanged += _ => System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            OnPropertyChanged(nameof(ServiceStatusText));
            OnPropertyChanged(nameof(UnattendedConfigured));
            OnPropertyChanged(nameof(UnattendedConfiguredText));
        });
        _settings = settings;
        _audit = audit;
        _dialogs = dialogs;
        _paths = paths;
        _startup = startup;
        _updates = updates;
        // The timer is stopped before saving so that one pause leads to one save. The save task is
        // not awaited.
        _autoSave.Tick += (_, _) => { _autoSave.Stop(); _ = SaveAsync(); };
        LoadFrom(settings.Current);
        StatusMessage = settings.LoadWarning;
        StatusIsError = settings.LoadWarning is not null;
    }

    /// <summary>Só grava depois de as mudanças pararem por um instante, para que digitar um número não salve a cada tecla.</summary>
    private void ScheduleAutoSave()
    {
        // LoadFrom sets these properties and so fires the change handlers. Without this guard,
        // every reload, including the one at the end of SaveAsync, would schedule another save.
        if (_loading) return;
        // Stop followed by Start resets the interval. Typing "1", "10", "100" with less than 600
        // ms between keys gives one save, not three.
        _autoSave.Stop();
        _autoSave.Start();
    }

    partial void OnFriendlyNameChanged(string value) => ScheduleAutoSave();

    partial void OnAccessCodeEnabledChanged(bool value) => ScheduleAutoSave();

    partial void OnAccessCodeLifetimeMinutesChanged(int value) => ScheduleAutoSave();

    partial void OnClipboardSyncByDefaultChanged(bool value) => ScheduleAutoSave();

    partial void OnMaxFileTransferMegabytesChanged(string value) => ScheduleAutoSave();

    partial void OnAuditRetentionMonthsChanged(int value) => ScheduleAutoSave();

    partial void OnStartWithWindowsChanged(bool value) => ScheduleAutoSave();

    /// <summary>Pasta que guarda contatos, auditoria, configurações e senhas guardadas, mostrada na página como a outra pasta dos logs.</summary>
    public string DataDirectory => _paths.Root;

    /// <summary>Falso quando o programa não é uma cópia instalada: a página diz isso em vez de mostrar uma caixa que não faria nada.</summary>
    public static bool StartupAvailable => StartupRegistration.IsInstalledCopy;

    /// <summary>Verdadeiro quando alguma opção difere do que está gravado.</summary>
    public bool HasChanges => ChangedKeys(_settings.Current, BuildSettings()).Count > 0;

    /// <summary>Reentrar na página descarta o que estava digitado e mostra o que está gravado, de propósito.</summary>
    public void OnNavigatedTo() => LoadFrom(_settings.Current);

    /// <summary>Um aviso de erro de gravação valia para a página que o mostrou, não para a seguinte.</summary>
    public void OnNavigatedFrom() => StatusMessage = null;

    /// <summary>Estado do serviço, mostrado nesta página para quem faz a manutenção do computador.</summary>
    public string ServiceStatusText => _agent.Status is { } status
        ? (status.AllowElevatedControl
            ? "Serviço ÁgilDesk ativo. Telas de administrador: permitidas. "
            : "Serviço ÁgilDesk ativo. Telas de administrador: não permitidas. ")
            + $"Acesso não supervisionado: {(status.UnattendedEnabled ? "ligado" : "desligado")}."
        : "Serviço ÁgilDesk não está rodando: este programa atende os acessos sozinho, sem telas de administrador nem acesso não supervisionado.";

    /// <summary>
    /// This needs both the flag and a password. A null status means the agent is not reporting, and
    /// this is false.
    /// </summary>
    public bool UnattendedConfigured => _agent.Status is { UnattendedEnabled: true, UnattendedHasPassword: true };

    public string UnattendedConfiguredText => UnattendedConfigured
        ? "Não supervisionado configurado"
        : "Não supervisionado não configurado";

    [RelayCommand]
    private void OpenServiceSettings()
    {
        try
        {
            // The "runas" verb works only with UseShellExecute. If the user declines the elevation
            // prompt, it surfaces as Win32Exception and ends here with no message.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, Views.ServiceSettingsWindow.Argument) { UseShellExecute = true, Verb = "runas" });
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Número inválido ou fora de 1 a 102400 MB não é gravado.
        if (!int.TryParse(MaxFileTransferMegabytes, NumberStyles.None, CultureInfo.InvariantCulture, out var cap)
            || cap is < 1 or > 102400)
        {
            ShowStatus("Limite de transferência inválido: informe um número entre 1 e 102400 MB.", true);
            return;
        }
        // O nome do computador é limitado a 64 caracteres.
        if (FriendlyName.Trim().Length > 64)
        {
            ShowStatus("O nome do computador deve ter no máximo 64 caracteres.", true);
            return;
        }
        // The previous settings are captured before the store is replaced. The diff compares
        // normalized values, so an edit that Normalize undoes is not counted.
        var previous = _settings.Current;
        var updated = BuildSettings();
        var changed = ChangedKeys(previous, updated);
        // Continuations stay on the UI thread because the steps below set bound properties.
        try
        {
            await _settings.SaveAsync(updated).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowStatus("Não foi possível gravar as configurações: " + ex.Message, true);
            return;
        }
        // Only option names are joined, for example "FriendlyName,StartWithWindows". An unchanged
        // save writes no audit entry.
        if (changed.Count > 0)
            await _audit.RecordAsync(AuditEventType.SettingsChanged, details: new Dictionary<string, string> { ["changed"] = string.Join(",", changed) }).ConfigureAwait(true);
        // This reads the stored value, so the startup registration follows what the store kept
        // after normalization.
        _startup.Apply(_settings.Current.StartWithWindows);
        // Reloading under the _loading guard shows normalized values without scheduling another
        // save.
        LoadFrom(_settings.Current);
        ShowStatus("Alterações salvas automaticamente.", false);
    }

    [RelayCommand]
    private void Discard()
    {
        LoadFrom(_settings.Current);
        StatusMessage = null;
    }

    [RelayCommand]
    private Task CheckForUpdatesAsync() => _updates.CheckInteractiveAsync();

    [RelayCommand]
    private void OpenDataFolder() => _dialogs.OpenFolder(_paths.Root);

    [RelayCommand]
    private void OpenLogsFolder() => _dialogs.OpenFolder(_paths.LogsDirectory);

    private void LoadFrom(AppSettings s)
    {
        _loading = true;
        FriendlyName = s.FriendlyName ?? string.Empty;
        AccessCodeEnabled = s.AccessCodeEnabled;
        AccessCodeLifetimeMinutes = s.AccessCodeLifetimeMinutes;
        ClipboardSyncByDefault = s.ClipboardSyncByDefault;
        // Invariant culture makes the number round-trip through the NumberStyles.None parse in
        // SaveAsync.
        MaxFileTransferMegabytes = s.MaxFileTransferMegabytes.ToString(CultureInfo.InvariantCulture);
        AuditRetentionMonths = s.AuditRetentionMonths;
        StartWithWindows = s.StartWithWindows;
        _loading = false;
        OnPropertyChanged(nameof(HasChanges));
    }

    /// <summary>
    /// Starting from Current keeps every setting this page does not edit. Unparsable limit text
    /// becomes -1 before Normalize, so HasChanges can still compare a full object.
    /// </summary>
    private AppSettings BuildSettings() => (_settings.Current with
    {
        FriendlyName = FriendlyName,
        AccessCodeEnabled = AccessCodeEnabled,
        AccessCodeLifetimeMinutes = AccessCodeLifetimeMinutes,
        ClipboardSyncByDefault = ClipboardSyncByDefault,
        MaxFileTransferMegabytes = int.TryParse(MaxFileTransferMegabytes, NumberStyles.None, CultureInfo.InvariantCulture, out var cap) ? cap : -1,
        AuditRetentionMonths = AuditRetentionMonths,
        StartWithWindows = StartWithWindows
    }).Normalize();

    /// <summary>A auditoria registra só os nomes das opções alteradas, sem os valores.</summary>
    private static List<string> ChangedKeys(AppSettings a, AppSettings b)
    {
        // The names are added in this fixed order, which is the order they appear in the audit
        // entry.
        var changed = new List<string>();
        if (a.FriendlyName != b.FriendlyName) changed.Add(nameof(AppSettings.FriendlyName));
        if (a.AccessCodeEnabled != b.AccessCodeEnabled) changed.Add(nameof(AppSettings.AccessCodeEnabled));
        if (a.AccessCodeLifetimeMinutes != b.AccessCodeLifetimeMinutes) changed.Add(nameof(AppSettings.AccessCodeLifetimeMinutes));
        if (a.ClipboardSyncByDefault != b.ClipboardSyncByDefault) changed.Add(nameof(AppSettings.ClipboardSyncByDefault));
        if (a.MaxFileTransferMegabytes != b.MaxFileTransferMegabytes) changed.Add(nameof(AppSettings.MaxFileTransferMegabytes));
        if (a.AuditRetentionMonths != b.AuditRetentionMonths) changed.Add(nameof(AppSettings.AuditRetentionMonths));
        if (a.StartWithWindows != b.StartWithWindows) changed.Add(nameof(AppSettings.StartWithWindows));
        return changed;
    }

    private void ShowStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
    }
}
