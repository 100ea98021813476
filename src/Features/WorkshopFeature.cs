using System;
using System.Collections.Generic;
using BluePrinceQoL.Util;
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using MelonLoader;
using UnityEngine;

namespace BluePrinceQoL.Features;

/// Shortens the black screen while an item is assembled at the Workshop table: the Wrench FSM's
/// Wait, CameraFadeOut and CameraFadeIn run faster by the chosen speed. The assembly sound fades
/// out with the shortened black and is stopped when it ends. One pref: how much faster the black
/// runs (1 = vanilla, at most 10).
public class WorkshopFeature : Feature
{
    private const string WrenchObject = "Wrench";
    private const string WrenchParent = "ICONS TEXT";
    private const float MinDur = 0.05f;
    private const float MaxSpeed = 10f;
    private const float SoundFade = 0.5f;
    private MelonPreferences_Entry<float> _speed = null!;

    private enum Kind { None, Assemble, Reveal }

    private readonly StateDurations _durations = new();
    private readonly Dictionary<nint, Kind> _kinds = new();
    private readonly List<(AudioSource Source, float Volume)> _sounds = new(); // the assembly sound being faded
    private float _blackEnd = -1f; // level-time the black ends; < 0 = not fading

    public override string Name => "Workshop";
    protected override string Description => "Shorter black screen while an item is assembled at the Workshop table";

    protected override void CreatePrefs()
    {
        _speed = Core.Prefs.CreateEntry("Workshop_Speed", 4f,
            "Workshop: speed",
            "How many times faster the black screen while assembling runs (1 = vanilla 6 s, at most 10)");
        FsmHooks.BeforeEnter += OnBeforeEnter;
        FsmHooks.AfterEnter += OnAfterEnter;
    }

    public override void OnSceneLoaded(string sceneName)
    {
        _durations.RestoreAll(); // FSMs are re-instantiated per scene; the pointer caches are stale
        _kinds.Clear();
        _sounds.Clear();
        _blackEnd = -1f;
    }

    public override void OnUpdate()
    {
        _durations.Tick(); // restore a duration once its rewritten action has played out
        FadeSounds();
    }

    private float Speed()
    {
        var s = _speed.Value;
        // NaN or anything at or below 1 means vanilla. Larger values are capped, so 25 runs as 10.
        return float.IsNaN(s) || s <= 1f ? 1f : Math.Min(s, MaxSpeed);
    }

    /// Called before a state's actions run. Shortens the Wait, CameraFadeOut and CameraFadeIn of
    /// an assemble or reveal state by the chosen speed.
    private void OnBeforeEnter(FsmState state)
    {
        _durations.OnEnter(state);
        // When disabled, any rewritten durations go back to vanilla at once.
        if (!Enabled) { _durations.RestoreAll(); return; }
        if (KindOf(state) == Kind.None) return;
        var s = Speed();
        if (s <= 1f) return;
        // At speed 4 the factor is 0.25. Each duration shrinks by it but never below MinDur.
        var factor = 1f / s;
        _durations.Begin(state);
        foreach (var a in state.Actions)
        {
            if (a == null || !a.Enabled) continue;
            if (a.TryCast<Wait>() is { } wait) _durations.Scale(wait.time, factor, MinDur, "black");
            else if (a.TryCast<CameraFadeOut>() is { } fo) _durations.Scale(fo.time, factor, MinDur, "FadeOut");
            else if (a.TryCast<CameraFadeIn>() is { } fi) _durations.Scale(fi.time, factor, MinDur, "FadeIn");
        }
        var did = _durations.Commit();
        if (did != null) Core.Log.Msg($"[{Name}] {state.Name}: {did}");
    }

    /// Called after a state's actions have run. In an assemble state, finds the playing sources of
    /// the state's PlayRandomSound clip(s) (matched by the underlying clip object) that have just
    /// started, and tracks them so they fade out with the shortened black (the state's Wait).
    private void OnAfterEnter(FsmState state)
    {
        if (!Enabled || Speed() <= 1f || KindOf(state) != Kind.Assemble) return;
        var clips = new List<nint>();
        var black = 0f;
        foreach (var a in state.Actions)
        {
            if (a == null || !a.Enabled) continue;
            var rps = a.TryCast<PlayRandomSound>();
            if (rps != null && rps.audioClips != null)
                foreach (var clip in rps.audioClips)
                    if (clip?.Value != null) clips.Add(clip.Value.Pointer);
            var wait = a.TryCast<Wait>();
            // OnBeforeEnter has already scaled this Wait, so this is the shortened black. For
            // example, at speed 4 a 2 s Wait reads 0.5 s here.
            if (wait != null && wait.time != null) black = wait.time.Value;
        }
        // Stop any sound still tracked from an earlier assemble and put its volume back before
        // tracking new ones, so a source is never left at a lowered volume.
        foreach (var s in _sounds)
        {
            try
            {
                if (s.Source != null) { s.Source.Stop(); s.Source.volume = s.Volume; }
            }
            catch { }
        }
        _sounds.Clear();
        if (clips.Count == 0 || black <= 0f) return;
        foreach (var source in UnityEngine.Object.FindObjectsOfType<AudioSource>())
        {
            // Only sources within half a second of their start count, so an older source playing
            // the same clip is not faded.
            if (source == null || !source.isPlaying || source.clip == null || source.time > 0.5f) continue;
            if (clips.Contains(source.clip.Pointer)) _sounds.Add((source, source.volume));
        }
        // Without a matched sound the timer stays off and FadeSounds does nothing.
        _blackEnd = _sounds.Count > 0 ? Time.time + black : -1f;
    }

    /// Fades the assembly sound over the last moments of the shortened black, then stops it,
    /// puts back the AudioSource's volume and clears the track.
    private void FadeSounds()
    {
        if (_blackEnd < 0f) return;
        // Volume fraction over the final SoundFade seconds. With 0.2 s left, left = 0.2 / 0.5 =
        // 0.4, so 40% volume. With more than 0.5 s left it clamps to 1 and nothing changes yet.
        var left = Mathf.Clamp01((_blackEnd - Time.time) / SoundFade);
        if (left >= 1f) return;
        foreach (var s in _sounds)
        {
            try
            {
                if (s.Source == null) continue;
                // The original volume is restored after stopping so the source plays normally next
                // time.
                if (left <= 0f) { s.Source.Stop(); s.Source.volume = s.Volume; }
                else s.Source.volume = s.Volume * left;
            }
            catch { }
        }
        if (left > 0f) return;
        _sounds.Clear();
        _blackEnd = -1f;
    }

    /// Which kind of screen this state is, or None if it isn't one we touch — built once per state
    /// (keyed by the state's pointer): a state of the Workshop table's Wrench FSM with a
    /// CameraFadeOut and a Wait is an assemble; one with a CameraFadeIn is a reveal.
    private Kind KindOf(FsmState state)
    {
        var ptr = state.Pointer;
        // Cached per state pointer. The cache is cleared on scene load because the pointers go
        // stale.
        if (_kinds.TryGetValue(ptr, out var cached)) return cached;
        var kind = Kind.None;
        var fsm = state.Fsm;
        var go = fsm?.GameObject;
        if (go != null && fsm!.Name == "FSM" && go.name == WrenchObject
                && go.transform.parent != null && go.transform.parent.name == WrenchParent
                && FsmHooks.PathOf(go).Contains("WorkShop Table"))
        {
            var assemble = false;
            var reveal = false;
            var wait = false;
            foreach (var a in state.Actions)
            {
                if (a == null || !a.Enabled) continue;
                assemble |= a.TryCast<CameraFadeOut>() != null;
                reveal |= a.TryCast<CameraFadeIn>() != null;
                wait |= a.TryCast<Wait>() != null;
            }
            // Assemble is checked first, so a state with a fade-out, a Wait and a fade-in counts
            // as an assemble.
            if (assemble && wait) kind = Kind.Assemble;
            else if (reveal) kind = Kind.Reveal;
        }
        _kinds[ptr] = kind;
        return kind;
    }
}
