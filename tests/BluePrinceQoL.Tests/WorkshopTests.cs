/*
 * Checks that the workshop assembly sequence is sped up only on the Wrench FSM under "WorkShop
 * Table/ICONS TEXT". The fade-out, black wait and fade-in are passed to Speedup.Quartered, and the
 * assembly sound is checked to fade out. The speed setting is capped at 10, and Wrench FSMs under
 * another parent or table are left untouched.
 */
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using UnityEngine;
using Xunit;

namespace BluePrinceQoL.Tests;

public class WorkshopTests
{
    [Fact]
    public void AssemblyBlackAtSpeedFourAndItsSoundFadedOut()
    {
        using var _ = Speedup.Scene("Workshop");
        var clip = new AudioClip();
        var sound = Speedup.Playing(clip);
        var wrench = World.Fsm("WorkShop Table/ICONS TEXT/Wrench");
        var fadeOut = new CameraFadeOut { time = 1f };
        var black = World.Wait(6f);
        var fadeIn = new CameraFadeIn { time = 1f };

        // Quartered gets the Assemble state, a check to run on it, and the FsmFloats the state is
        // expected to shorten.
        Speedup.Quartered(wrench.State("Assemble", fadeOut, black, new PlayRandomSound { audioClips = [new FsmObject { Value = clip }] }), () =>
        {
            Speedup.FadesOut(sound, 1.5f, 0.5f);
            Assert.Equal(0.8f, sound.volume);
        }, fadeOut.time, black.time);
        Speedup.Quartered(wrench.State("Reveal", fadeIn), null, fadeIn.time);
    }

    [Fact]
    public void SpeedPastTenHeldAtTenAndWrenchElsewhereLeftAlone()
    {
        Mod.Scene();
        // A speed of 20 is held at 10, so 1 s becomes 0.1 s and the 6 s black becomes 0.6 s.
        using var _ = Mod.With("Workshop_Speed", 20f);
        var fadeOut = new CameraFadeOut { time = 1f };
        var black = World.Wait(6f);
        var assemble = World.Fsm("WorkShop Table/ICONS TEXT/Wrench").State("Assemble", fadeOut, black);
        // EnterState is called directly to apply the tweak without running any frames.
        assemble.Fsm.EnterState(assemble);
        Assert.Equal(0.1f, fadeOut.time.Value);
        Assert.Equal(0.6f, black.time.Value);

        var otherParent = World.Wait(6f);
        var other = World.Fsm("WorkShop Table/LABELS/Wrench").State("Assemble", new CameraFadeOut { time = 1f }, otherParent);
        other.Fsm.EnterState(other);
        var otherTable = World.Wait(6f);
        var table = World.Fsm("Desk/ICONS TEXT/Wrench").State("Assemble", new CameraFadeOut { time = 1f }, otherTable);
        table.Fsm.EnterState(table);
        // Neither a different parent nor a different table matches the path, so both waits keep
        // their 6 s.
        Assert.Equal(6f, otherParent.time.Value);
        Assert.Equal(6f, otherTable.time.Value);
    }
}
