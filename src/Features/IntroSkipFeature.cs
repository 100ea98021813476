using System;
using System.Collections.Generic;
using Il2CppDG.Tweening;
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using UnityEngine;
using Il2Cpp;
using BluePrinceQoL.Util;

namespace BluePrinceQoL.Features;

// Kills the slow camera glide into the house at the start of each day.
//
// The day camera states ("Cameras On" / "Cameras On Curse") are only touched
// inside the DAY object: their Wait and CameraFadeIn actions are shortened, and
// for a short while afterwards the Dotween durations on the Cam Intro object are
// zeroed as its states are entered.
//
// The Cam Intro sibling gates us: where it no longer holds a
// DotweenMoveTransformTo, nothing is touched.
//
// The FSM hooks are subscribed from CreatePrefs.
public partial class IntroSkipFeature : Feature
{
    private const string DayObject = "DAY";
    private const string CamIntroObject = "Cam Intro 1";
    private const float HoldTime = 0.3f;    // seconds the shortened Wait/FadeIn keep
    private const string StartupState = "State 1";

    public override string Name => "IntroSkip";
    protected override string Description => "Skip the camera glide toward the house at the start of each day";

    private static readonly HashSet<string> CameraStates = new HashSet<string> { "Cameras On", "Cameras On Curse" };
    private static readonly string[] StartupObjects = { "BLESSING SET", "DARE ENGINE" };
    // Camera fade and Wait actions of the day's camera state.
    private readonly StateDurations _durations = new StateDurations();
    // The day's blessing/curse/dare presentation; day.Finished waits on it.
    private readonly List<Fsm> _startup = new List<Fsm>();
    private float _heldSince = -1f;   // start of a startup-gated hold (log on release)
    /// <summary>
    /// Until this unscaled time, Cam Intro states entered get their tweens zeroed; -1 means not
    /// armed.
    /// </summary>
    private float _armedUntil = -1f;
    private readonly List<(DotweenMoveTransformTo action, float duration, float delay)> _zeroed =
        new List<(DotweenMoveTransformTo, float, float)>();
    private FsmState _tweenState;
    private Fsm _dayFsm;
    private string _dayStateName;
    private float _dayDeadline;
    private int _syncFrames;

    // The day-start pacing Wait. The FSM only exits via Finished, so we shrink it
    // to the hold and use it as the "day is ready" signal: release the camera once
    // blessing/dare setup is in.
    private FsmFloat _wait;
    private float _waitVanilla;

    /// <summary>
    /// Each warning is logged once; scene loads don't reset these flags.
    /// </summary>
    private bool _warnedCamIntro, _warnedNoActions, _warnedComplete, _warnedStuck;

    protected override void CreatePrefs()
    {
        FsmHooks.BeforeEnter += OnBeforeEnter;
        FsmHooks.AfterEnter += OnAfterEnter;
    }

    public override void OnSceneLoaded(string sceneName)
    {
        _zeroed.Clear();
        _tweenState = null;
        _dayFsm = null;
        _armedUntil = -1f;
        _syncFrames = 0;
        _wait = null;
        _heldSince = -1f;
        _startup.Clear();
        // Shortened durations are put back and references into the old scene's FSMs dropped.
        _durations.RestoreAll();
    }

    // Runs before the state is entered. The gate is the owning object's name:
    // DAY for the camera states, Cam Intro for the tweens.
    private void OnBeforeEnter(FsmState state)
    {
        _durations.OnEnter(state);

        var n = state.Name;
        if (CameraStates.Contains(n))
        {
            var go = state.Fsm?.GameObject;
            if (go == null || go.name != DayObject) return;   // not the day's camera: leave it
            if (!Enabled) return;
            SkipCameraState(state, go);
        }
        else if (_armedUntil >= 0f)
        {
            // The arm expires lazily: the first state entered after the window disarms it and is
            // itself left untouched.
            if (Time.unscaledTime > _armedUntil)
            {
                _armedUntil = -1f;
                return;
            }
            if (!Enabled) return;
            var go = state.Fsm?.GameObject;
            if (go == null || go.name != CamIntroObject) return;
            ZeroTweens(state);
        }
    }

    private void SkipCameraState(FsmState state, GameObject day)
    {
        if (!CamIntroLooksRight(day))
        {
            if (!_warnedCamIntro)
                Core.Log.Warning($"[{Name}] '{DayObject}/{CamIntroObject}' or its DotweenMoveTransformTo actions not found; leaving the day-start glide alone");
            _warnedCamIntro = true;
            return;
        }

        _durations.Begin(state);
        // Cleared so a DAY state without a shortened Wait leaves the startup hold inert.
        _wait = null;
        foreach (var a in state.Actions)
        {
            if (a == null || !a.Enabled) continue;
            var wait = a.TryCast<Wait>();
            if (wait != null)
            {
                var vanilla = wait.time?.Value ?? 0f;
                _durations.Scale(wait.time, 0f, HoldTime, nameof(Wait));
                // Remembered only when Scale really lowered it; a Wait already at or under the
                // hold isn't used as the gate.
                if (wait.time != null && wait.time.Value < vanilla) { _wait = wait.time; _waitVanilla = vanilla; }
                continue;
            }

            var fi = a.TryCast<CameraFadeIn>();
            if (fi != null) _durations.Scale(fi.time, 0f, HoldTime, "FadeIn");
        }

        // A null Commit counts as nothing shortened; the OnUpdate fail-safe then sends FINISHED if
        // the state lingers.
        if (_durations.Commit() == null && !_warnedNoActions)
        {
            Core.Log.Warning($"[{Name}] no Wait/CameraFadeIn to shorten in DAY '{state.Name}'; will force FINISHED if it waits");
            _warnedNoActions = true;
        }

        // Cam Intro states entered within 5 s of the day camera get their tweens zeroed.
        _armedUntil = Time.unscaledTime + 5f;
        _dayFsm = state.Fsm;
        _dayStateName = state.Name;
        // For example, entered at t=100 gives a deadline of 102.3 unless the startup hold keeps
        // pushing it.
        _dayDeadline = Time.unscaledTime + HoldTime + 2f; // fail-safe only; the startup gate may hold past it
        _startup.Clear();
        foreach (var name in StartupObjects)
        {
            var child = day.transform.Find(name);
            if (child == null) continue;
            foreach (var fsm in child.GetComponents<Il2Cpp.PlayMakerFSM>())
                if (fsm != null && fsm.Fsm != null && fsm.Fsm.Name == "FSM") _startup.Add(fsm.Fsm);
        }
        // Applied before the state's actions enter, so the Wait starts at the held or the short
        // length.
        HoldForStartup();
        Core.Log.Msg($"[{Name}] skipping day-start glide ({state.Name})");
    }

    // The day's blessing/curse/dare presentation is gated on the day Wait. Until
    // the setup FSMs have left their startup state, stretch the Wait back out;
    // release once they have, so the day exits whenever the setup is done.
    private bool HoldForStartup()
    {
        if (_wait == null) return false;   // restored or never set
        var holding = false;
        foreach (var fsm in _startup)
        {
            try
            {
                // Any one setup FSM still in its startup state holds the whole day.
                if (fsm.Active && fsm.ActiveStateName == StartupState) { holding = true; break; }
            }
            catch { /* torn-down FSM; fail-safe below still releases */ }
        }
        // Set on every call: back to the vanilla length while any setup FSM holds, down to
        // HoldTime once none does.
        _wait.Value = holding ? _waitVanilla : HoldTime;
        if (holding && _heldSince < 0f) _heldSince = Time.unscaledTime;
        else if (!holding && _heldSince >= 0f)
        {
            Core.Log.Msg($"[{Name}] waited {(Time.unscaledTime - _heldSince):0.0}s for the day's blessing and dare setup");
            _heldSince = -1f;
        }
        return holding;
    }

    // True if the Cam Intro child exists and one of its FSMs holds a
    // DotweenMoveTransformTo action.
    private bool CamIntroLooksRight(GameObject day)
    {
        var child = day.transform.Find(CamIntroObject);
        if (child == null) return false;
        foreach (var fsm in child.GetComponents<Il2Cpp.PlayMakerFSM>())
        {
            var states = fsm.Fsm?.States;
            if (states == null) continue;
            foreach (var st in states)
            {
                foreach (var a in st.Actions)
                    if (a != null && a.TryCast<DotweenMoveTransformTo>() != null) return true;
            }
        }
        return false;
    }

    // Must run before the state's actions enter (i.e. from the before-hook),
    // so the tweens start with the zeroed values.
    private void ZeroTweens(FsmState state)
    {
        _zeroed.Clear();
        foreach (var a in state.Actions)
        {
            var dm = a?.TryCast<DotweenMoveTransformTo>();
            if (dm == null || !dm.Enabled) continue;
            var d = dm.duration;
            var sd = dm.setDelay;
            // A null FsmFloat is recorded as 0 and isn't written back on restore.
            _zeroed.Add((dm, d?.Value ?? 0f, sd?.Value ?? 0f));
            if (d != null) d.Value = 0f;
            if (sd != null) sd.Value = 0f;
        }
        // _tweenState is set only when something was zeroed, so the after-hook restores only in
        // that case.
        if (_zeroed.Count > 0) _tweenState = state;
    }

    // Restores the zeroed durations, then completes every tween on each action's
    // target so the camera lands at its end position.
    private void CompleteTweens(FsmState state)
    {
        var completed = 0;
        // Keyed by native pointer, since several actions can move the same target.
        var done = new HashSet<IntPtr>();
        foreach (var (a, d, sd) in _zeroed)
        {
            if (a.duration != null) a.duration.Value = d;
            if (a.setDelay != null) a.setDelay.Value = sd;
            // DOTween.Complete(transform) snaps every tween on that transform;
            // each target is completed once.
            var target = state.Fsm.GetOwnerDefaultTarget(a.gameObject);
            if (target == null || !done.Add(target.Pointer)) continue;
            completed += DOTween.Complete(target.transform, true);
        }
        _zeroed.Clear();
        // Flush the snapped transforms to physics now and for a few frames after.
        Physics.SyncTransforms();
        // One sync now, then one in each of the next 3 updates.
        _syncFrames = 3;
        if (completed == 0 && !_warnedComplete)
        {
            Core.Log.Warning($"[{Name}] DOTween.Complete found no tweens on the Cam Intro target; relying on zero-duration tweens");
            _warnedComplete = true;
        }
    }

    public override void OnUpdate()
    {
        _durations.Tick();

        if (_syncFrames > 0)
        {
            _syncFrames--;
            Physics.SyncTransforms();
        }

        // Track the DAY camera state until it moves on.
        if (_dayFsm == null) return;
        // The state moved on: stop tracking and drop the Wait so the hold stops writing to it.
        if (_dayFsm.ActiveStateName != _dayStateName) { _dayFsm = null; _wait = null; return; }
        // Keep the door camera up until the day's blessing/dare setup is done.
        if (HoldForStartup()) _dayDeadline = Time.unscaledTime + HoldTime + 2f;
        // Fail-safe for the hold; normally the Wait releases us.
        if (Time.unscaledTime < _dayDeadline) return;
        var fsm = _dayFsm;
        _dayFsm = null;
        // Rechecked on the saved FSM, since _dayFsm is already cleared; FINISHED is sent at most
        // once per tracked entry.
        if (fsm.ActiveStateName == _dayStateName)
        {
            if (!_warnedStuck)
                Core.Log.Warning($"[{Name}] DAY still in '{_dayStateName}' after skip; sending FINISHED");
            _warnedStuck = true;
            fsm.Event(FsmEvent.Finished);
        }
    }
}
