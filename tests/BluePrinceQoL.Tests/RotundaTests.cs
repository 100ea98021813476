/*
 * Checks that the rotunda turn runs at the configured speed while its state is active. Both the
 * iTween rotation time and the animator speed are scaled, the turn sound fades out at the
 * shortened end, and the rotating collider's waits are scaled too. The second test shows the speed
 * is capped at 10 and that objects under other parent names keep their timings.
 */
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using UnityEngine;
using Xunit;

namespace BluePrinceQoL.Tests;

public class RotundaTests
{
    [Fact]
    public void TurnAtSpeedFourAndItsSoundFadedOut()
    {
        using var _ = Speedup.Scene("Rotunda");
        var clip = new AudioClip();
        var sound = Speedup.Playing(clip);
        var turn = new iTweenRotateBy { time = 10f };
        var animator = new SetAnimatorSpeed { speed = 1f };
        var rotate = World.Fsm("Rotunda Button B/Button B")
            .State("Rotate", turn, animator, new PlaySound { clip = new FsmObject { Value = clip } });

        Speedup.Quartered(rotate, () =>
        {
            // The animator speed is multiplied by 4 instead of divided.
            Assert.Equal(4f, animator.speed.Value);
            // The 10 s turn ends at 2.5 s, and the sound fades over its last 0.6 s.
            Speedup.FadesOut(sound, 2.5f, 0.6f);
        }, turn.time);
        // Leaving the state puts the animator speed back to 1.
        Assert.Equal(1f, animator.speed.Value);

        Wait a = World.Wait(2f), b = World.Wait(3f);
        // Both waits in the rotating collider's state are quartered: 2 s to 0.5 s and 3 s to 0.75
        // s.
        Speedup.Quartered(World.Fsm("_COLLIDERS/COLLIDER ROTATING").State("State 1", a, b), null, a.time, b.time);
    }

    [Fact]
    public void SpeedPastTenHeldAtTenAndObjectsUnderOtherParentsLeftAlone()
    {
        Mod.Scene();
        using var _ = Mod.With("Rotunda_Speed", 20f);
        var turn = new iTweenRotateBy { time = 10f };
        var animator = new SetAnimatorSpeed { speed = 1f };
        var rotate = World.Fsm("Rotunda Button B/Button B").State("Rotate", turn, animator);
        rotate.Fsm.EnterState(rotate);
        // A speed of 20 is held at 10: 10 s becomes 1 s and the animator speed becomes 10.
        Assert.Equal(1f, turn.time.Value);
        Assert.Equal(10f, animator.speed.Value);

        var otherTurn = new iTweenRotateBy { time = 10f };
        // Button B under "Rotunda Button A" is not the turn the feature targets.
        var otherRotate = World.Fsm("Rotunda Button A/Button B").State("Rotate", otherTurn);
        otherRotate.Fsm.EnterState(otherRotate);
        var wait = World.Wait(2f);
        // A collider under _OTHER rather than _COLLIDERS keeps its 2 s wait.
        var collider = World.Fsm("_OTHER/COLLIDER ROTATING").State("State 1", wait);
        collider.Fsm.EnterState(collider);
        Assert.Equal(10f, otherTurn.time.Value);
        Assert.Equal(2f, wait.time.Value);
    }
}
