/*
 * Builds a paged, read-only table of past accesses to one computer. The constructor sorts the
 * sessions newest first, turns each into display strings once and shows the first page. NextPage
 * and PrevPage move CurrentPage, refill Rows from the cached list and announce the derived page
 * text and button states.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyvaRex.Core.Protocol;
using System.Globalization;

namespace CyvaRex.Client.ViewModels;

/// <summary>Linha da tabela: um acesso (sessão passada) a este computador.</summary>
public sealed record ComputerHistoryRow(string Connect, string Disconnect, string Duration, string Mode);

/// <summary>
/// Janela de consulta paginada do histórico de acessos a um computador.
/// 20 acessos por página; ordenado do mais recente ao mais antigo.
/// </summary>
public sealed partial class ComputerHistoryViewModel : ObservableObject
{
    private const int PageSize = 20;

    private readonly List<ComputerHistoryRow> _rows;

    public ComputerHistoryViewModel(string title, IReadOnlyList<SessionHistoryItem> sessions)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        Title = title;
        // The sort uses CreatedAt, even though the connect column shows StartedAt when it is
        // present.
        _rows = sessions
            .OrderByDescending(s => s.CreatedAt)
            .Select(ToRow)
            .ToList();
        ShowPage();
    }

    /// <summary>Título da janela.</summary>
    public string Title { get; }

    public ObservableCollection<ComputerHistoryRow> Rows { get; } = new();

    [ObservableProperty] private int _currentPage = 1;

    public int Total => _rows.Count;
    /// <summary>
    /// Max keeps at least one page, so an empty history reads "Página 1 de 1"; 41 rows give
    /// ceil(2.05) = 3 pages.
    /// </summary>
    public int TotalPages => Math.Max(1, (int)Math.Ceiling(_rows.Count / (double)PageSize));

    public string PageInfo => $"Página {CurrentPage} de {TotalPages} · {Total} acesso(s)";

    /// <summary>Verdadeiro só quando há mais de uma página.</summary>
    public bool HasPages => _rows.Count > PageSize;
    public bool CanPrev => CurrentPage > 1;
    public bool CanNext => CurrentPage < TotalPages;

    [RelayCommand]
    private void NextPage()
    {
        if (!CanNext) return;
        CurrentPage++;
        ShowPage();
    }

    [RelayCommand]
    private void PrevPage()
    {
        if (!CanPrev) return;
        CurrentPage--;
        ShowPage();
    }

    private void ShowPage()
    {
        Rows.Clear();
        // Page 2 skips 20 rows and takes up to 20, so the last page may hold fewer.
        foreach (var r in _rows.Skip((CurrentPage - 1) * PageSize).Take(PageSize))
        {
            Rows.Add(r);
        }
        // These properties are computed, not generated, so they must be announced by hand after
        // every page change.
        OnPropertyChanged(nameof(PageInfo));
        OnPropertyChanged(nameof(CanPrev));
        OnPropertyChanged(nameof(CanNext));
    }

    // formatos pt-BR: dd/MM/yyyy HH:mm:ss (conectado/desconectado), HH:mm:ss (duração)
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    private static ComputerHistoryRow ToRow(SessionHistoryItem s) => new(
        Connect: (s.StartedAt ?? s.CreatedAt).ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss", PtBr),
        Disconnect: (s.EndedAt?.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss", PtBr)) ?? "em andamento",
        Duration: s.StartedAt is { } st && s.EndedAt is { } en && en > st
            ? Format(en - st)
            : "—",
        Mode: s.Unattended ? "Não supervisionado" : "Supervisionado");

    /// <summary>
    /// Whole hours come from TotalHours, so a session longer than a day keeps counting hours: 26h
    /// 5m 3s gives "26:05:03".
    /// </summary>
    private static string Format(TimeSpan d)
        => string.Create(CultureInfo.InvariantCulture, $"{(int)d.TotalHours:00}:{d.Minutes:00}:{d.Seconds:00}");
}
