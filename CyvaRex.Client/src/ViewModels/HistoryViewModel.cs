using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyvaRex.Client.Services;
using CyvaRex.Client.Sessions;
using CyvaRex.Client.Views;
using CyvaRex.Core.Audit;
using CyvaRex.Core.Identity;
using CyvaRex.Core.Protocol;

namespace CyvaRex.Client.ViewModels;

/// <summary>
/// Tela Histórico: os computadores acessados daqui (histórico do servidor, um item por computador)
/// e os eventos recentes da auditoria local. Recarrega a cada visita.
/// </summary>
public sealed partial class HistoryViewModel(IAuditLog audit, SessionCoordinator coordinator)
    : ObservableObject, INavigationAware
{
    private const int MaxEntries = 200;
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    private IReadOnlyList<SessionHistoryItem> _history = [];

    public ObservableCollection<AccessedComputerItem> Computers { get; } = [];

    public ObservableCollection<AuditEntryItem> Entries { get; } = [];

    public void OnNavigatedTo() => RefreshCommand.Execute(null);

    public void OnNavigatedFrom()
    {
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // A auditoria vem do mais recente ao mais antigo.
        var events = await audit.ReadRecentAsync(MaxEntries).ConfigureAwait(true);
        Entries.Clear();
        foreach (var e in events)
        {
            Entries.Add(new AuditEntryItem(
                e.Timestamp.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss", PtBr),
                e.Type.ToDisplay(),
                e.RemoteDeviceId ?? string.Empty,
                string.Join(" · ", e.Details.Select(d => $"{d.Key}: {d.Value}"))));
        }

        // Vazio sem conexão com o servidor.
        _history = await coordinator.RequestHistoryAsync().ConfigureAwait(true);
        Computers.Clear();
        foreach (var host in _history
            .Where(s => s.HostId is not null)
            .GroupBy(s => s.HostId!)
            .Select(g => (Id: g.Key, Last: g.MaxBy(s => s.StartedAt ?? s.CreatedAt)!, Count: g.Count()))
            .OrderByDescending(h => h.Last.StartedAt ?? h.Last.CreatedAt))
        {
            Computers.Add(new AccessedComputerItem(
                host.Id,
                DeviceId.TryParse(host.Id, out var id) ? id!.ToDisplayString() : host.Id,
                host.Last.HostName ?? string.Empty,
                (host.Last.StartedAt ?? host.Last.CreatedAt).ToLocalTime().ToString("dd/MM/yyyy HH:mm", PtBr),
                host.Count,
                host.Last.Unattended ? "Não supervisionado" : "Supervisionado"));
        }
    }

    [RelayCommand]
    private void OpenComputer(AccessedComputerItem item)
    {
        var sessions = _history.Where(s => s.HostId == item.HostId).ToList();
        var title = item.HasName ? $"{item.Name} ({item.Display})" : item.Display;
        new ComputerHistoryWindow(new ComputerHistoryViewModel(title, sessions))
        {
            Owner = Application.Current.MainWindow,
        }.Show();
    }
}
