using System;
using System.Collections.Generic;
using Il2Cpp;
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using BluePrinceQoL.Util;
using UnityEngine;

namespace BluePrinceQoL.Features;

/// <summary>
/// Speeds up the rise of the bust that reveals the Office's secret safe, and lowers it quicker as well.
/// The states involved are
///   SECRET COMPARTMENT / Button Gameplay / State 4      (sound delay)
///   SECRET COMPARTMENT / State 2                        (raise)
///   SECRET COMPARTMENT / State 3                        (lower)
/// in the Office.  Their moves and waits are scaled by Speed.
/// </summary>
public class OfficeCompartmentFeature : Feature
{
    public override string Name => "OfficeCompartment";
    protected override string Description => "Faster rise of the bust that reveals the Office safe";

    private const string Compartment = "SECRET COMPARTMENT";
    private const string ButtonParent = "Button Gameplay (nonstatic)";
    private const float MinDur = 0.05f;
    private const float MaxSpeed = 10f;
    private const float SoundFade = 0.5f;

    private MelonLoader.MelonPreferences_Entry<float> _speed = null!;
    private readonly StateDurations _durations = new();

    // what a state does in the compartment's FSMs, cached per state
    private enum Kind { None, Rise, Lower, Button }
    private readonly Dictionary<nint, Kind> _kinds = new();

    // Sound fade: the compartment's Sound is faded out over the last half second of the rise, then stopped
    private AudioSource? _sound;
    private float _soundVolume;
    private float _riseEnd = -1f;

    protected override void CreatePrefs()
    {
        _speed = Core.Prefs.CreateEntry("OfficeCompartment_Speed", 4f,
            "OfficeCompartment: speed",
            "How many times faster the Office bust rises to reveal the safe (1 = vanilla 8 s, at most 10)");
        FsmHooks.BeforeEnter += OnBeforeEnter;
    }

    public override void OnSceneLoaded(string sceneName)
    {
        _durations.RestoreAll();  // nothing survives a scene change
        _kinds.Clear();
        _sound = null;
        _riseEnd = -1f;
    }

    public override void OnUpdate()
    {
        _durations.Tick();
        FadeSound();
    }

    private float Speed()
    {
        var v = _speed.Value;
        // NaN, or any value of 1 or less, means vanilla, and the ceiling is 10. The default of 4
        // gives a factor of 0.25, so the 8 s rise takes 2 s.
        return float.IsNaN(v) || v <= 1f ? 1f : Math.Min(v, MaxSpeed);
    }

    private void OnBeforeEnter(FsmState state)
    {
        // Every entered state reaches _durations, including states that are not ours and entries
        // made while disabled.
        _durations.OnEnter(state);

        if (!Enabled)
        {
            _durations.RestoreAll();
            return;
        }

        var kind = KindOf(state);
        if (kind == Kind.None)
            return;

        var speed = Speed();
        if (speed <= 1f)
            return;  // leave it vanilla

        var factor = 1f / speed;
        var movingFor = 0f;

        _durations.Begin(state);
        foreach (var action in state.Actions)
        {
            if (action == null || !action.Enabled)
                continue;

            var move = action.TryCast<DotweenMoveTransformTo>();
            // A speed-based tween's duration is a speed, not a time, so only time-based moves are
            // scaled. A missing or None flag counts as time-based.
            if (move != null && (move.isSpeedBased == null || move.isSpeedBased.IsNone || !move.isSpeedBased.Value))
            {
                // Moves are floored at 0.05 s so none becomes instant, while delays may drop to
                // zero.
                _durations.Scale(move.duration, factor, MinDur, "move");
                _durations.Scale(move.setDelay, factor, 0f);
                // The last time-based move in the rise state sets when the sound fade ends.
                if (kind == Kind.Rise && move.duration != null)
                    movingFor = move.duration.Value;
            }
            else if (kind == Kind.Button)
            {
                // sound delay
                var wait = action.TryCast<Wait>();
                if (wait != null)
                    _durations.Scale(wait.time, factor, MinDur, "sound delay");
            }
        }
        // Logged only when Commit reports a change.
        if (_durations.Commit() is { } changes)
            Core.Log.Msg($"[{Name}] {state.Name}: {changes}");

        // Only a rise with a positive move time starts the fade. Without a Sound child, FadeSound
        // cancels it on the next frame.
        if (kind == Kind.Rise && movingFor > 0)
        {
            _sound = state.Fsm.GameObject.transform.Find("Sound")?.GetComponent<AudioSource>();
            _riseEnd = Time.time + movingFor;
        }
    }

    // Fades the compartment's Sound out over the last half second of the rise, then stops it.
    private void FadeSound()
    {
        // -1 means no rise is in progress.
        if (_riseEnd < 0)
            return;
        if (_sound == null)
        {
            _riseEnd = -1;
            return;
        }
        // left is the fraction of the last half second still to go. For example, 0.2 s before the
        // end gives 0.4, and 1 means more than half a second remains.
        var left = Mathf.Clamp01((_riseEnd - Time.time) / SoundFade);
        if (left >= 1)
            return;
        // The real volume is captured on the first fading frame, with 0 meaning not yet captured.
        // It is restored after Stop, so the next play is at full volume.
        if (_soundVolume <= 0)
            _soundVolume = _sound.volume;
        if (left > 0)
            _sound.volume = _soundVolume * left;
        else
        {
            _sound.Stop();
            _sound.volume = _soundVolume;
            _soundVolume = 0;
            _riseEnd = -1;
        }
    }

    private Kind KindOf(FsmState state)
    {
        // The cache is keyed by native pointer and cleared on every scene load, since a pointer
        // from the old scene means nothing afterwards.
        var key = state.Pointer;
        if (_kinds.TryGetValue(key, out var cached))
            return cached;

        var kind = Kind.None;
        var fsm = state.Fsm;
        var go = fsm?.GameObject;
        if (go != null && fsm.Name == "FSM" && FsmHooks.PathOf(go).Contains("Office", StringComparison.Ordinal))
        {
            var parent = go.transform.parent;
            if (go.name == Compartment)
                kind = state.Name switch { "State 2" => Kind.Rise, "State 3" => Kind.Lower, _ => Kind.None };
            else if (go.name == "Button" && parent != null && parent.name == ButtonParent
                     && state.Name == "State 4" && state.IsSequence)
                kind = Kind.Button;
        }
        // None is cached too, so the object path is built only once per state.
        _kinds[key] = kind;
        return kind;
    }
}
