/*
 * Turns the state logger on with the lower-case filter "vault" and enters one state on each of two
 * FSMs. Only the FSM whose path contains "Vault" is logged, in the form of path, FSM name and
 * state, so the match ignores case.
 */
using Xunit;

namespace BluePrinceQoL.Tests;

public class StateLoggerTests
{
    [Fact]
    public void LogsOnlyTheEntriesMatchingTheFilter()
    {
        Mod.Scene();
        using var on = Mod.With("StateLogger_Enabled", true);
        using var filter = Mod.With("StateLogger_Filter", "vault");
        foreach (var path in new[] { "Foyer/Vault Door", "Foyer/Chest" })
        {
            var fsm = World.Fsm(path);
            fsm.State("Open");
            fsm.Fsm.SetState("Open");
        }
        Assert.Contains("[BluePrinceQoL] [FSM] Foyer/Vault Door :: FSM :: Open", Mod.Log);
        Assert.DoesNotContain(Mod.Log, l => l.Contains("Chest"));
    }
}
