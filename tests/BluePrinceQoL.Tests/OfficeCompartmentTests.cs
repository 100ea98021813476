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
        var press = World.Fsm("Office/SECRET COMPARTMENT/Button Gameplay (nonstatic)/Button").State("State 4", delay);
        press.IsSequence = true;
        var bust = World.Fsm("Office/SECRET COMPARTMENT");
        DotweenMoveTransformTo rise = new() { duration = 8f }, lower = new() { duration = 8f, setDelay = 1f };

        Speedup.Quartered(press, null, delay.time);
        Speedup.Quartered(bust.State("State 2", rise), () =>
        {
            Speedup.FadesOut(sound, 2f, 0.5f);
            Assert.Equal(0.8f, sound.volume);
        }, rise.duration);
        Speedup.Quartered(bust.State("State 3", lower), null, lower.duration, lower.setDelay);
    }
}
