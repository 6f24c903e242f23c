/*
 * Pins AgentUpdater.Decide with a three-day grace. A busy agent waits and no users means install
 * now. A user seen two days ago delays the update, and one seen three days ago, reaching the grace
 * exactly, gets install-and-relaunch.
 */
using CyvaRex.Agent;

namespace CyvaRex.Tests.Agent;

public class AgentUpdaterTests
{
    [Theory]
    [InlineData(true, 0, 10, AgentUpdateDecision.WaitBusy)]
    [InlineData(false, 0, 0, AgentUpdateDecision.Install)]
    [InlineData(false, 1, 2, AgentUpdateDecision.WaitForUser)]
    [InlineData(false, 2, 3, AgentUpdateDecision.InstallAndRelaunch)]
    public void Busy_waits_nobody_installs_now_users_wait_for_the_grace(bool busy, int users, int daysSinceSeen, AgentUpdateDecision expected)
    {
        var now = new DateTimeOffset(2025, 6, 10, 8, 0, 0, TimeSpan.Zero);

        Assert.Equal(expected, AgentUpdater.Decide(busy, users, now.AddDays(-daysSinceSeen), now, TimeSpan.FromDays(3)));
    }
}
