/*
 * Tests the end-of-day speed-up at speed 4. On entering "Reset Day", the DAY FSM's wait drops from
 * 4 to 1 s, and the camera fade drops from 1 s to 0.5 s, held there by a floor. Both are restored
 * a frame after DAY moves on. Only after Reset Day do the stat rows' EaseColor time and delay also
 * run at a quarter. A speed below 1 leaves everything vanilla and warns a single time.
 */
using Il2CppHutongGames.PlayMaker.Actions;
using Xunit;

namespace BluePrinceQoL.Tests;

public class EndOfDayTests
{
    [Fact]
    public void AfterResetDayFadesAndStatRowsRunFasterThenRestored()
    {
        Mod.Scene();
        var day = World.Fsm("DAY");
        var wait = World.Wait(4f);
        var black = new CameraFadeOut { time = 1f };
        day.State("Reset Day", wait, black).On("FINISHED", "Fade In Diary");
        day.State("Fade In Diary");
        var rows = World.Fsm("End of Day Only/Float On");
        var row = new EaseColor { time = 1f, delay = 2f };
        rows.State("Idle");
        rows.State("State 2", row);

        rows.SetState("State 2"); // not armed yet
        Assert.Equal((1f, 2f), (row.time.Value, row.delay.Value));
        rows.SetState("Idle");

        // Passing through Reset Day is also what arms the stat rows for later.
        day.SetState("Reset Day");
        Assert.Equal((1f, 0.5f), (wait.time.Value, black.time.Value)); // 4 / 4; 1 / 4 floored at 0.5
        Assert.InRange(Mod.RunUntil(() => day.ActiveStateName == "Fade In Diary"), 0.9f, 1.1f);
        Mod.Frame();
        Assert.Equal((4f, 1f), (wait.time.Value, black.time.Value));

        // Now that the rows are armed, time goes from 1 to 0.25 and delay from 2 to 0.5. Both are
        // restored one frame after leaving State 2.
        rows.SetState("State 2");
        Assert.Equal((0.25f, 0.5f), (row.time.Value, row.delay.Value));
        rows.SetState("Idle");
        Mod.Frame();
        Assert.Equal((1f, 2f), (row.time.Value, row.delay.Value));
    }

    [Fact]
    public void SpeedBelowOneLeavesItVanillaWithOneWarning()
    {
        Mod.Scene();
        using var _ = Mod.With("EndOfDay_Speed", 0.5f);
        var day = World.Fsm("DAY");
        var wait = World.Wait(4f);
        day.State("Reset Day", wait);
        day.State("Idle");

        // Reset Day is entered twice, yet the single warning is all that is logged.
        day.SetState("Reset Day");
        day.SetState("Idle");
        day.SetState("Reset Day");
        Assert.Equal(4f, wait.time.Value);
        Assert.Single(Mod.Log, l => l.Contains("[EndOfDay] EndOfDay_Speed 0.5 < 1"));
    }
}
