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

        Speedup.Quartered(wrench.State("Assemble", fadeOut, black, new PlayRandomSound { audioClips = [new FsmObject { Value = clip }] }), () =>
        {
            Speedup.FadesOut(sound, 1.5f, 0.5f);
            Assert.Equal(0.8f, sound.volume);
        }, fadeOut.time, black.time);
        Speedup.Quartered(wrench.State("Reveal", fadeIn), null, fadeIn.time);
    }
}
