/*
 * Tests HashChainedAuditLog against a temp directory with a pinned clock. Events go into one
 * JSON-lines file per month and are read back newest first. Each line carries its own hash and the
 * previous line's hash, and a new instance continues the chain from the file. Retention deletes
 * whole month files older than a limit.
 */
using System.Text.Json;
using CyvaRex.Core.Audit;
using CyvaRex.Infrastructure.Audit;
using Xunit;

namespace CyvaRex.Tests.Infrastructure;

public sealed class HashChainedAuditLogTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2025, 6, 15, 12, 0, 0, TimeSpan.Zero);
    private readonly string _dir = Directory.CreateTempSubdirectory("h1-audit-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Every event carries one detail pair so reading back can show that details survive.
    /// </summary>
    private static AuditEvent Event(AuditEventType type, DateTimeOffset at) =>
        new() { Type = type, Timestamp = at, Details = new Dictionary<string, string> { ["k"] = "v" } };

    [Fact]
    public async Task Events_read_back_newest_first_across_months()
    {
        var log = new HashChainedAuditLog(_dir, new FixedTime(Now));
        // Dated a month earlier, so it lands in a different month's file and reading must merge
        // two files.
        await log.AppendAsync(Event(AuditEventType.ApplicationStarted, Now.AddMonths(-1)));
        await log.AppendAsync(Event(AuditEventType.SessionStarted, Now.AddMinutes(-1)));
        await log.AppendAsync(Event(AuditEventType.SessionEnded, Now));

        var recent = await log.ReadRecentAsync(10);

        Assert.Equal([AuditEventType.SessionEnded, AuditEventType.SessionStarted, AuditEventType.ApplicationStarted], recent.Select(e => e.Type));
        Assert.Equal("v", recent[0].Details["k"]);
        // The count caps how many of the newest events come back.
        Assert.Equal(2, (await log.ReadRecentAsync(2)).Count);
    }

    [Fact]
    public async Task Each_entry_chains_to_the_one_before_also_after_a_restart()
    {
        await new HashChainedAuditLog(_dir, new FixedTime(Now)).AppendAsync(Event(AuditEventType.ApplicationStarted, Now));
        // A second instance over the same directory models a restart; it must pick up the last
        // hash from disk rather than start a new chain.
        var restarted = new HashChainedAuditLog(_dir, new FixedTime(Now));
        await restarted.AppendAsync(Event(AuditEventType.SessionStarted, Now));
        await restarted.AppendAsync(Event(AuditEventType.SessionEnded, Now));

        // All three events share a month, so exactly one file exists; each line is parsed for its
        // previous and hash fields.
        var entries = File.ReadAllLines(Assert.Single(Directory.GetFiles(_dir)))
            .Select(l => JsonDocument.Parse(l).RootElement)
            .Select(e => (Previous: e.GetProperty("previous").GetString(), Hash: e.GetProperty("hash").GetString()))
            .ToList();

        Assert.Equal(3, entries.Count);
        // The first entry links to 64 zeros, the start of the chain.
        Assert.Equal(new string('0', 64), entries[0].Previous);
        for (var i = 1; i < entries.Count; i++)
            Assert.Equal(entries[i - 1].Hash, entries[i].Previous);
        // No two entries share a hash.
        Assert.Equal(3, entries.Select(e => e.Hash).Distinct().Count());
    }

    [Fact]
    public async Task Retention_removes_only_months_past_the_limit()
    {
        var log = new HashChainedAuditLog(_dir, new FixedTime(Now));
        foreach (var monthsAgo in new[] { 0, 2, 3, 4 })
            await log.AppendAsync(Event(AuditEventType.ApplicationStarted, Now.AddMonths(-monthsAgo)));

        // Files from 0, 2, 3 and 4 months back: with a limit of 3 only the four-month-old file
        // goes, so a month exactly at the limit is kept and 1 is returned.
        Assert.Equal(1, log.ApplyRetention(3));

        Assert.Equal(["audit-2025-03.jsonl", "audit-2025-04.jsonl", "audit-2025-06.jsonl"],
            Directory.GetFiles(_dir).Select(Path.GetFileName).Order());
    }

    /// <summary>
    /// Pins the clock so the retention cutoff is measured from Now, while event timestamps still
    /// choose the file month.
    /// </summary>
    private sealed class FixedTime(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }
}
