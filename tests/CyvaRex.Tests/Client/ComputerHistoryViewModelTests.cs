/*
 * Drives ComputerHistoryViewModel with hand-built SessionHistoryItem lists. It checks paging at
 * twenty rows per page with the newest access first, and checks row formatting: local-time dates,
 * a duration only for finished accesses, and the supervision mode.
 */
using CyvaRex.Client.ViewModels;
using CyvaRex.Core.Protocol;

namespace CyvaRex.Tests.Client;

public class ComputerHistoryViewModelTests
{
    private static readonly DateTimeOffset Start = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Pages_twenty_accesses_at_a_time_newest_first()
    {
        // 41 accesses an hour apart split into pages of 20, 20 and 1, so there are three pages.
        var sessions = Enumerable.Range(0, 41)
            .Select(i => new SessionHistoryItem("1234567890", "PC", Start.AddHours(i), Start.AddHours(i), Start.AddHours(i).AddMinutes(5), null, 0, false))
            .ToList();
        var vm = new ComputerHistoryViewModel("PC", sessions);

        Assert.Equal((20, false, true, true), (vm.Rows.Count, vm.CanPrev, vm.CanNext, vm.HasPages));
        // Row 0 is the access at hour 40, the newest one, shown in local time.
        Assert.Equal(Start.AddHours(40).ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"), vm.Rows[0].Connect);
        // From page 1 the last page is reached after two Next calls, so the third call leaves the
        // view on page 3.
        vm.NextPageCommand.Execute(null);
        vm.NextPageCommand.Execute(null);
        vm.NextPageCommand.Execute(null);
        Assert.Equal((1, true, false), (vm.Rows.Count, vm.CanPrev, vm.CanNext));
        Assert.Equal("Página 3 de 3 · 41 acesso(s)", vm.PageInfo);
        vm.PrevPageCommand.Execute(null);
        Assert.Equal(2, vm.CurrentPage);
    }

    [Fact]
    public void A_row_shows_the_duration_only_for_a_finished_access()
    {
        var vm = new ComputerHistoryViewModel("PC",
        [
            new("1234567890", "PC", Start, Start, Start.AddHours(27).AddMinutes(5).AddSeconds(9), null, 0, true),
            new("1234567890", "PC", Start.AddDays(1), null, null, null, 0, false),
        ]);

        // This item starts a day later, so it sorts first. With no connect or end time it shows
        // the in-progress text and a dash for duration, and its false flag shows as supervised.
        Assert.Equal(new ComputerHistoryRow(Start.AddDays(1).ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"), "em andamento", "—", "Supervisionado"), vm.Rows[0]);
        // 27 h 5 min 9 s prints as 27:05:09, so hours don't wrap at a day; the true flag shows as
        // not supervised.
        Assert.Equal(("27:05:09", "Não supervisionado"), (vm.Rows[1].Duration, vm.Rows[1].Mode));
    }
}
