using Il2CppHutongGames.PlayMaker;
using UnityEngine;
using Xunit;

namespace BluePrinceQoL.Tests;

// What the SecretGarden, Rotunda, Workshop and OfficeCompartment tests share: a state's durations at
// a quarter while it runs and back once it is left; a playing sound faded out and stopped at the shortened end.
internal static class Speedup
{
    // A new scene with the feature's speed at 4.
    public static IDisposable Scene(string feature)
    {
        Mod.Scene();
        return Mod.With(feature + "_Speed", 4f);
    }

    // Enters `state`: `times` are a quarter; `during` runs in it; after leaving it they are back.
    public static void Quartered(FsmState state, Action? during, params FsmFloat[] times)
    {
        var was = times.Select(t => t.Value).ToArray();
        state.Fsm.EnterState(state);
        Assert.Equal(was.Select(v => v / 4), times.Select(t => t.Value));
        during?.Invoke();
        state.Fsm.EnterState(new FsmState(state.Fsm) { Name = "Idle" });
        Mod.Frame();
        Assert.Equal(was, times.Select(t => t.Value));
    }

    // A source playing `clip` from its start.
    public static AudioSource Playing(AudioClip clip, string path = "Sound")
    {
        var s = World.Go(path).AddComponent<AudioSource>();
        (s.clip, s.volume) = (clip, 0.8f);
        s.Play();
        return s;
    }

    // Runs until `sound` stops: it fades over the last `fade` seconds and stops `end` seconds from now.
    public static void FadesOut(AudioSource sound, float end, float fade)
    {
        var (t0, v, dip) = (Time.time, sound.volume, -1f);
        var took = Mod.RunUntil(() =>
        {
            if (dip < 0 && sound.volume < v) dip = Time.time - t0;
            return !sound.isPlaying;
        });
        Assert.InRange(dip, end - fade - 0.01f, end - fade + 0.03f);
        Assert.InRange(took, end - 0.01f, end + 0.03f);
    }
}
