/*
 * Checks that the office secret compartment's button wait and the bust's rise and lowering run at
 * the configured speed while their states are active and return to normal afterwards. The bust's
 * sound fades out early to match the rise. The second test shows the speed is capped at 10 and
 * that FSMs under other object paths keep their timings.
 */
using Il2CppHutongGames.PlayMaker.Actions;
using UnityEngine;
using Xunit;

namespace BluePrinceQoL.Tests;

public class OfficeCompartmentTests
{
    [Fact]
    public void BustAtSpeedFourAndItsSoundFadedOut()
    {
        using var _ = Speedup.Scene("OfficeCompartment");
        var sound = Speedup.Playing(new AudioClip(), "Office/SECRET COMPARTMENT/Sound");
        var delay = World.Wait(1f);
        // The button's press state holds a 1 s wait and runs its actions in sequence.
        var press = World.Fsm("Office/SECRET COMPARTMENT/Button Gameplay (nonstatic)/Button").State("State 4", delay);
        press.IsSequence = true;
        var bust = World.Fsm("Office/SECRET COMPARTMENT");
        // The rise lasts 8 s; the lowering lasts 8 s after a 1 s delay.
        DotweenMoveTransformTo rise = new() { duration = 8f }, lower = new() { duration = 8f, setDelay = 1f };

        Speedup.Quartered(press, null, delay.time);
        // At speed 4 the 8 s rise takes 2 s, and the sound fades over its last 0.5 s and stops at
        // 2 s.
        Speedup.Quartered(bust.State("State 2", rise), () =>
        {
            Speedup.FadesOut(sound, 2f, 0.5f);
            // The volume is still the source's 0.8 at the start of the rise.
            Assert.Equal(0.8f, sound.volume);
        }, rise.duration);
        // The lowering's delay is quartered too: 8 s to 2 s and 1 s to 0.25 s.
        Speedup.Quartered(bust.State("State 3", lower), null, lower.duration, lower.setDelay);
    }

    [Fact]
    public void SpeedPastTenHeldAtTenAndButtonOrBustElsewhereLeftAlone()
    {
        Mod.Scene();
        using var _ = Mod.With("OfficeCompartment_Speed", 20f);
        var rise = new DotweenMoveTransformTo { duration = 8f };
        var bust = World.Fsm("Office/SECRET COMPARTMENT").State("State 2", rise);
        bust.Fsm.EnterState(bust);
        // A speed of 20 is held at 10, so 8 s becomes 0.8 s.
        Assert.Equal(0.8f, rise.duration.Value);

        var delay = World.Wait(1f);
        // "Other Button" stands in place of the button object the feature expects, so this wait
        // stays at 1 s.
        var press = World.Fsm("Office/SECRET COMPARTMENT/Other Button/Button").State("State 4", delay);
        press.IsSequence = true;
        press.Fsm.EnterState(press);
        var elsewhere = new DotweenMoveTransformTo { duration = 8f };
        // The same FSM path under Library instead of Office is left at 8 s.
        var library = World.Fsm("Library/SECRET COMPARTMENT").State("State 2", elsewhere);
        library.Fsm.EnterState(library);
        Assert.Equal(1f, delay.time.Value);
        Assert.Equal(8f, elsewhere.duration.Value);
    }
}
