/*
 * Exercises UnattendedGate.Verify against settings saved through a real AgentSettingsStore and a
 * hand-driven clock. Gate saves the settings first, so the gate reads them from the store. The
 * gate is disabled when turned off or lacking a password hash, and it admits only listed
 * technicians. After MaxFailures wrong passwords it locks out for LockoutDuration, and a correct
 * password before that resets the count.
 */
using CyvaRex.Agent;
using CyvaRex.Core.Protocol;
using CyvaRex.Security.Credentials;

namespace CyvaRex.Tests.Agent;

public sealed class UnattendedGateTests : IDisposable
{
    private const string Password = "senha-do-computador";
    /// <summary>
    /// Hashed once when the class is first used and shared by every test; each test verifies with
    /// the plain Password.
    /// </summary>
    private static readonly string PasswordHash = PasswordHasher.Hash(Password);

    private readonly string _dir = Directory.CreateTempSubdirectory("h6-gate-").FullName;
    private readonly MovableTime _time = new();

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void Off_or_without_a_password_is_disabled(bool enabled, bool withPassword)
    {
        var gate = Gate(new AgentSettings { UnattendedEnabled = enabled, UnattendedPasswordHash = withPassword ? PasswordHash : null });

        Assert.Equal(UnattendedDecision.Disabled, gate.Verify(Authorization("ana@example.com"), Password));
    }

    /// <summary>
    /// A technician missing from the list, or with no email at all, is refused; a listed one
    /// matches after surrounding spaces are trimmed and letter case is ignored.
    /// </summary>
    [Theory]
    [InlineData("bruno@example.com", UnattendedDecision.TechnicianNotAllowed)]
    [InlineData(null, UnattendedDecision.TechnicianNotAllowed)]
    [InlineData("  Ana@Example.com ", UnattendedDecision.Accepted)]
    public void Only_listed_technicians_get_in(string? technician, UnattendedDecision expected)
    {
        var gate = Gate(Enabled() with { UnattendedTechnicians = ["ana@example.com"] });

        Assert.Equal(expected, gate.Verify(Authorization(technician), Password));
    }

    [Fact]
    public void Five_wrong_passwords_lock_out_even_the_right_one_until_the_lockout_ends()
    {
        var gate = Gate(Enabled());
        // The loop runs MaxFailures - 1 times, so the next wrong attempt is the MaxFailures-th and
        // is the one answered LockedOut; with five, attempts one to four answer WrongPassword.
        for (var i = 1; i < UnattendedGate.MaxFailures; i++)
            Assert.Equal(UnattendedDecision.WrongPassword, gate.Verify(Authorization("ana@example.com"), "errada"));

        Assert.Equal(UnattendedDecision.LockedOut, gate.Verify(Authorization("ana@example.com"), "errada"));
        // One second short of LockoutDuration the lockout still refuses the right password;
        // advancing that last second reaches LockoutDuration exactly and the lockout is over.
        _time.Advance(UnattendedGate.LockoutDuration - TimeSpan.FromSeconds(1));
        Assert.Equal(UnattendedDecision.LockedOut, gate.Verify(Authorization("ana@example.com"), Password));
        _time.Advance(TimeSpan.FromSeconds(1));
        Assert.Equal(UnattendedDecision.Accepted, gate.Verify(Authorization("ana@example.com"), Password));
    }

    [Fact]
    public void A_right_password_resets_the_count()
    {
        var gate = Gate(Enabled());
        for (var i = 1; i < UnattendedGate.MaxFailures; i++)
            gate.Verify(Authorization("ana@example.com"), "errada");

        Assert.Equal(UnattendedDecision.Accepted, gate.Verify(Authorization("ana@example.com"), Password));
        // Another MaxFailures - 1 wrong attempts still answer WrongPassword, which shows the
        // failures before the accepted attempt no longer count.
        for (var i = 1; i < UnattendedGate.MaxFailures; i++)
            Assert.Equal(UnattendedDecision.WrongPassword, gate.Verify(Authorization("ana@example.com"), "errada"));
    }

    private static AgentSettings Enabled() => new() { UnattendedEnabled = true, UnattendedPasswordHash = PasswordHash };

    private UnattendedGate Gate(AgentSettings settings)
    {
        var store = new AgentSettingsStore(new AgentPaths(_dir));
        store.Save(settings);
        return new UnattendedGate(store, _time);
    }

    /// <summary>
    /// Builds a host-role authorization flagged Unattended; only the technician email varies
    /// between tests.
    /// </summary>
    private static SessionAuthorizedMessage Authorization(string? technicianEmail) =>
        new("sessao-1", SessionRole.Host, "123456789", "spki", 1, "", "", TechnicianEmail: technicianEmail, Unattended: true);

    /// <summary>
    /// TimeProvider whose clock moves only through Advance, so lockout expiry is tested without
    /// real waiting.
    /// </summary>
    private sealed class MovableTime : TimeProvider
    {
        private DateTimeOffset _now = new(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);

        public void Advance(TimeSpan by) => _now += by;

        public override DateTimeOffset GetUtcNow() => _now;
    }
}
