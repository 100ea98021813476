/*
 * Checks that the secret garden's crank sequence runs its tweens, waits and camera fade at the
 * configured speed. The gear, the long arrow and the rotating niche are covered, with each state's
 * timings restored once it is left. The second test shows that gears under a different parent, or
 * with a different name, are not changed.
 */
using Il2CppHutongGames.PlayMaker.Actions;
using Xunit;

namespace BluePrinceQoL.Tests;

public class SecretGardenTests
{
    [Fact]
    public void CrankSequenceAtSpeedFour()
    {
        using var _ = Speedup.Scene("SecretGarden");
        // The feature targets gear 1 under _GAMEPLAY.
        var gear = World.Fsm("_GAMEPLAY/Fountain Gear 1");
        DotweenRotateTransformTo turn = new() { duration = 2f }, niche = new() { duration = 2f };
        Wait wait = World.Wait(1f), nicheWait = World.Wait(2.7f);
        var fade = new CameraFadeOut { time = 1f };
        var arrow = new iTweenRotateAdd { time = 1f };

        Speedup.Quartered(gear.State("Rotate Gear", turn, wait), null, turn.duration, wait.time);
        Speedup.Quartered(gear.State("Arrow Camera Fade Out 2", fade), null, fade.time);   // a " 2" copy counts as the original
        // The state name "Rotata by 90" is matched as it stands.
        Speedup.Quartered(World.Fsm("L1 Secret Garden Fountain/SH Long Arrow").State("Rotata by 90", arrow), null, arrow.time);
        var box = World.Fsm("Position 1/C Rotating Niche");
        Speedup.Quartered(box.State("Face North", niche), null, niche.duration);
        // The niche's turn and its 2.7 s wait are quartered separately, in their own states.
        Speedup.Quartered(box.State("2.7 Sec Wait", nicheWait), null, nicheWait.time);
    }

    [Fact]
    public void GearUnderTheWrongParentLeftAlone()
    {
        using var _ = Speedup.Scene("SecretGarden");
        var turn1 = new DotweenRotateTransformTo { duration = 2f };
        // Fountain Gear 1 under SECRET LEVER instead of _GAMEPLAY keeps its 2 s.
        var gear1 = World.Fsm("SECRET LEVER/Fountain Gear 1").State("Rotate Gear", turn1);
        gear1.Fsm.EnterState(gear1);
        var turn3 = new DotweenRotateTransformTo { duration = 2f };
        // A gear named Secret Found Gear 3 isn't one the feature speeds up.
        var gear3 = World.Fsm("_GAMEPLAY/Secret Found Gear 3").State("Rotate Gear", turn3);
        gear3.Fsm.EnterState(gear3);
        Assert.Equal(2f, turn1.duration.Value);
        Assert.Equal(2f, turn3.duration.Value);
    }
}
