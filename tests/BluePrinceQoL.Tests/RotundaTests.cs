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
            Assert.Equal(4f, animator.speed.Value);
            Speedup.FadesOut(sound, 2.5f, 0.6f);
        }, turn.time);
        Assert.Equal(1f, animator.speed.Value);

        Wait a = World.Wait(2f), b = World.Wait(3f);
        Speedup.Quartered(World.Fsm("_COLLIDERS/COLLIDER ROTATING").State("State 1", a, b), null, a.time, b.time);
    }
}
