/*
 * Runs the diagnostics on a background thread, groups the checks by category for display, and
 * builds a summary line with the check counts and the report time. The user can export the report
 * to a file, which records an audit event on success, or copy it to the clipboard. Visiting the
 * screen starts a run only when there is no report and no run in progress, and leaving the screen
 * cancels a running one. Export and Copy both read the stored report and are enabled only when one
 * exists and no run is active.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows.Input;
using CyvaRex.Client.CaptureTest;
using CyvaRex.Client.Services;
using CyvaRex.Core.Audit;
using CyvaRex.Infrastructure.Audit;
using CyvaRex.Infrastructure.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace CyvaRex.Client.ViewModels;

/// <summary>Grupo de verificações para exibição na tela.</summary>
public sealed record DiagnosticGroup(string Category, IReadOnlyList<DiagnosticCheck> Checks);

/// <summary>
/// Tela de diagnóstico de rede/suporte: executa as verificações com feedback
/// "nunca mudo", permite exportar o relatório (registrado em auditoria) e copiá-lo.
/// </summary>
public sealed partial class DiagnosticsViewModel : ObservableObject, INavigationAware
{
    private readonly DiagnosticsService _diagnostics;
    private readonly IDialogService _dialogs;
    private readonly IClipboardService _clipboard;
    private readonly AuditRecorder _audit;
    private readonly CaptureTestLauncher _captureTest;
    private readonly ILogger<DiagnosticsViewModel> _logger;

    /// <summary>
    /// Assigned only after a run completes, so a failed or cancelled run keeps the previous report
    /// available for export and copy.
    /// </summary>
    private DiagnosticsReport? _report;

    public DiagnosticsViewModel(
        DiagnosticsService diagnostics,
        IDialogService dialogs,
        IClipboardService clipboard,
        AuditRecorder audit,
        CaptureTestLauncher captureTest,
        ILogger<DiagnosticsViewModel> logger)
    {
        _diagnostics = diagnostics;
        _dialogs = dialogs;
        _clipboard = clipboard;
        _audit = audit;
        _captureTest = captureTest;
        _logger = logger;
    }

    public ObservableCollection<DiagnosticGroup> Groups { get; } = [];

    public bool HasReport => _report is not null;

    /// <summary>
    /// Only the first visit, before any report exists, starts a run automatically; later visits
    /// keep the existing results.
    /// </summary>
    public void OnNavigatedTo()
    {
        if (_report is null && !IsRunning)
        {
            RunCommand.Execute(null);
        }
    }

    public void OnNavigatedFrom()
    {
        if (RunCommand.IsRunning)
        {
            RunCommand.Cancel();
        }
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task RunAsync(CancellationToken cancellationToken)
    {
        IsRunning = true;
        StatusMessage = null;
        try
        {
            // The work runs on the thread pool, and ConfigureAwait(true) returns to the UI context
            // so that the bound Groups collection and the properties are updated there.
            var report = await Task.Run(() => _diagnostics.RunAsync(cancellationToken), cancellationToken)
                .ConfigureAwait(true);
            _report = report;

            Groups.Clear();
            // GroupBy keeps the categories in the order they first appear, and each group keeps
            // its checks in report order.
            foreach (var group in report.Checks.GroupBy(c => c.Category))
            {
                Groups.Add(new DiagnosticGroup(group.Key, [.. group]));
            }

            var errors = report.Checks.Count(c => c.Status == DiagnosticStatus.Error);
            var warnings = report.Checks.Count(c => c.Status == DiagnosticStatus.Warning);
            // With InvariantCulture, 12 checks with 1 error and 2 warnings generated at 14:05:09
            // give "12 verificações · 1 erro(s) · 2 alerta(s) · executado às 14:05:09".
            Summary = string.Create(
                CultureInfo.InvariantCulture,
                $"{report.Checks.Count} verificações · {errors} erro(s) · {warnings} alerta(s) · executado às {report.GeneratedAt:HH:mm:ss}");
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Diagnóstico cancelado.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _logger.LogError(ex, "Falha ao executar diagnóstico");
            StatusMessage = "Falha ao executar o diagnóstico. Detalhes registrados no log.";
        }
        finally
        {
            IsRunning = false;
            // HasReport is a computed property, so it needs this explicit notification.
            OnPropertyChanged(nameof(HasReport));
        }
    }

    /// <summary>
    /// Shared CanExecute for Export and Copy.
    /// </summary>
    private bool CanUseReport() => !IsRunning && _report is not null;

    [RelayCommand(CanExecute = nameof(CanUseReport))]
    private async Task ExportAsync()
    {
        if (_report is null)
        {
            return;
        }

        var fileName = $"cyvarex-diagnostico-{_report.GeneratedAt:yyyyMMdd-HHmmss}.txt";
        try
        {
            var path = _dialogs.SaveTextFile(
                "Exportar relatório de diagnóstico",
                fileName,
                _report.ToText());
            // A null path means nothing was saved, so there is no status message and no audit
            // entry. The audit event is recorded only after a successful save.
            if (path is not null)
            {
                StatusMessage = "Relatório salvo em " + path;
                await _audit.RecordAsync(AuditEventType.DiagnosticsExported).ConfigureAwait(true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Falha ao exportar diagnóstico");
            StatusMessage = "Não foi possível salvar o relatório no local escolhido.";
        }
    }

    [RelayCommand(CanExecute = nameof(CanUseReport))]
    private void Copy()
    {
        if (_report is not null)
        {
            StatusMessage = _clipboard.TrySetText(_report.ToText())
                ? "Relatório copiado para a área de transferência."
                : "Não foi possível copiar o relatório.";
        }
    }

    [RelayCommand]
    private void OpenCaptureTest() => _captureTest.Open();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExportCommand), nameof(CopyCommand))]
    private bool _isRunning;

    [ObservableProperty]
    private string? _summary;

    [ObservableProperty]
    private string? _statusMessage;
}
