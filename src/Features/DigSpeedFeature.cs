using System;
using System.Collections.Generic;
using Il2Cpp;
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using UnityEngine;
using BluePrinceQoL.Util;
using MelonLoader;

namespace BluePrinceQoL.Features;

/// <summary>
/// Shortens the black screen when digging: the pile dig's fade out and black hold,
/// and optionally the long X Marks the Spot dig (13 s black plus a 2 s fade-in).
/// Only the fade and hold durations are shortened; the reward, the hole and the
/// following step run as vanilla.
///
/// A pile dig is recognised by its state setting the Detector Shovel bool together
/// with a wait; the fade-in that follows is only shortened when it comes after such
/// a shortened dig. The fades and the hold are self-timed actions, so the original
/// values are restored once the state is left or a deadline passes, and all of them
/// are restored as soon as a state is entered while the feature is off.
/// </summary>
public class DigSpeedFeature : Feature
{
    /// <summary>
    /// Names here are compared against object, FSM and state names in the scene, so they must match
    /// exactly.
    /// </summary>
    public override string Name => "DigSpeed";
    protected override string Description => "Shorter black-screen fade when digging (reward, hole and step logic run as vanilla)";

    private const string DigEnginePath = "__SYSTEM/Utility/Dig Engine";
    private const string PileName = "DIRT PILE";
    private const string XTrigger = "Dig Trigger";
    private const string XParent = "X Marks the Spot";
    private const string XDigState = "Fade Down & SFX (shovel)";
    private const string XBackState = "FADE BACK";
    private const string DetectorVar = "Detector Shovel";

    // How many times faster the black screen runs (1 = vanilla, 0 = as short as
    // allowed by MinHold/MinFade).
    private MelonPreferences_Entry<float> _speed = null!;
    private MelonPreferences_Entry<bool> _xDig = null!;

    private enum Role { None, PileDig, PileLand, XDig, XBack }
    private readonly Dictionary<nint, Role> _roles = new();

    // Scales currently shortened, keyed by the state's pointer: the injected
    // constants, their original values, and a deadline after which the original
    // values are restored whatever happens to the state.
    private sealed class Pending
    {
        public FsmState State = null!;
        public float Deadline;
        public readonly List<(FsmFloat Field, float Orig)> Floats = new();
    }
    private readonly Dictionary<nint, Pending> _pending = new();
    private readonly List<nint> _tmp = new();
    private readonly HashSet<nint> _shortDigs = new();
    private PlayMakerFSM? _digEngine;
    private bool _loggedDig, _loggedX, _loggedBusy, _warnedEngine;

    // Smallest hold that still leaves the black frame visible; fades keep a small
    // floor so the transition itself never pops.
    private const float MinHold = 0.1f;
    private const float MinFade = 0.02f;
    // Slack kept past the longest shortened action before restoring it.
    private const float RestoreMargin = 0.5f;

    protected override void CreatePrefs()
    {
        _speed = Core.Prefs.CreateEntry(Name + "_Speed", 4f, "DigSpeed: speed",
            "How many times faster the dig fade and black hold run (1 = vanilla, 0 = as short as allowed: 0.1 s hold)");
        _xDig = Core.Prefs.CreateEntry(Name + "_XMarksTheSpot", false, "DigSpeed: X Marks the Spot",
            "Also shorten the long Treasure Map 'X Marks the Spot' dig (13 s black + 2 s fade-in) by the same factor");
        FsmHooks.BeforeEnter += OnBeforeEnter;
    }

    public override void OnSceneLoaded(string sceneName)
    {
        _pending.Clear();
        _roles.Clear();
        _shortDigs.Clear();
        _digEngine = null;
    }

    // Multiplier on fade and black-hold durations: 1 = vanilla, 0.25 = four times
    // quicker, 0 = as short as the floor times allow.
    private float Factor()
    {
        float v = _speed.Value;
        // Speed 4 gives 0.25 and 2 gives 0.5; any speed between 0 and 1 gives 1, so the feature
        // never slows a dig down.
        if (v <= 0) return 0;
        return v <= 1f ? 1f : 1f / v;
    }

    private void OnBeforeEnter(FsmState state)
    {
        nint ptr = state.Pointer;

        // The state is entered again while its durations are still shortened:
        // put them back now.
        if (_pending.Count > 0 && _pending.TryGetValue(ptr, out var p))
            Restore(ptr, p);

        // Restoring above happens even when the feature is off, so a state never keeps shortened
        // values after it is re-entered.
        if (!Enabled)
        {
            // Being off also drops the dig flags, so a later fade-in is not shortened for a dig
            // that happened before.
            if (_pending.Count > 0) RestoreAll();
            return;
        }

        // Any earlier shortening of this state was undone above, so Scale reads vanilla values as
        // originals and never compounds, e.g. 1 s -> 0.25 s -> 0.0625 s.
        var role = RoleOf(state);
        if (role == Role.None) return;
        float f = Factor();
        if (f >= 1f) return;

        switch (role)
        {
            case Role.PileDig:
                // Keyed by the FSM, not the state, because the fade-in is a different state of the
                // same pile's FSM.
                nint sub = state.Fsm.Pointer;
                // A stale flag from an earlier dig is dropped, so a vanilla dig is never followed
                // by a shortened fade-in.
                _shortDigs.Remove(sub);
                // A previous dig still in flight in the Dig Engine has to come first.
                if (!DigEngineIdle())
                {
                    if (_digEngine == null) break; // not found: DigEngineIdle warned
                    if (!_loggedBusy)
                        Core.Log.Msg("[" + Name + "] Dig Engine still busy with the last reward; this dig keeps the vanilla hold");
                    _loggedBusy = true;
                    break;
                }
                // The fade-in is only shortened when this dig really changed a duration.
                if (Scale(state, f)) _shortDigs.Add(sub);
                if (!_loggedDig) { _loggedDig = true; Core.Log.Msg($"[{Name}] shortening dig ({state.Fsm.GameObject?.name} / {state.Name})"); }
                break;

            case Role.PileLand:
                // Remove consumes the flag, so one dig shortens at most one fade-in.
                if (_shortDigs.Remove(state.Fsm.Pointer))
                    Scale(state, f);
                break;

            case Role.XDig:
            case Role.XBack:
                if (!_xDig.Value) break;
                Scale(state, f);
                if (!_loggedX) { _loggedX = true; Core.Log.Msg($"[{Name}] shortening X Marks the Spot dig ({state.Name})"); }
                break;
        }
    }

    public override void OnUpdate()
    {
        if (_pending.Count == 0) return;
        float now = Time.time;
        // Keys are collected first because Restore removes entries from _pending while it is being
        // enumerated.
        _tmp.Clear();
        foreach (var kv in _pending)
        {
            bool gone;
            try { gone = !kv.Value.State.Active; }
            catch { gone = true; } // state unloaded
            // A state left early or never reported as inactive is still restored, at the latest at
            // its deadline.
            if (gone || now > kv.Value.Deadline) _tmp.Add(kv.Key);
        }
        foreach (nint key in _tmp) Restore(key, _pending[key]);
    }

    private bool Scale(FsmState state, float f)
    {
        Pending? p = null;
        float longest = 0;
        foreach (var a in state.Actions)
        {
            if (a == null || !a.Enabled) continue;
            FsmFloat t;
            float min;
            var wait = a.TryCast<Wait>();
            if (wait != null)
            {
                t = wait.time;
                min = MinHold;
            }
            else
            {
                var fo = a.TryCast<CameraFadeOut>();
                // t ends up null when the action is neither fade type; the ! only silences the
                // nullable warning.
                t = fo != null ? fo.time
                    : a.TryCast<CameraFadeIn>()?.time!;
                if (t == null) continue;
                min = MinFade;
            }
            if (!IsConst(t)) continue;
            float orig = t.Value;
            // Example: a 1 s fade at f = 0.25 becomes 0.25 s; a 0.3 s hold at f = 0 becomes
            // MinHold, 0.1 s.
            float shortened = Math.Max(orig * f, min);
            // Nothing to do when the floor is not below the vanilla value, e.g. a fade that is
            // already 0.02 s.
            if (shortened >= orig) continue;
            p ??= new Pending { State = state };
            p.Floats.Add((t, orig));
            t.Value = shortened;
            // The deadline uses the vanilla length, so even an unshortened run of the state would
            // finish before restoring.
            longest = Math.Max(longest, orig);
        }
        if (p == null) return false;
        // Example: a 2 s fade shortened at 10:00.0 is restored by 10:02.5 at the latest.
        p.Deadline = Time.time + longest + RestoreMargin;
        _pending[state.Pointer] = p;
        return true;
    }

    private void Restore(nint ptr, Pending p)
    {
        // Removed before restoring, so a failing assignment cannot leave the entry behind to be
        // retried.
        _pending.Remove(ptr);
        foreach (var (field, orig) in p.Floats)
        {
            // A field whose object can no longer be written is skipped; the others are still
            // restored.
            try { field.Value = orig; } catch { }
        }
    }

    private void RestoreAll()
    {
        _tmp.Clear();
        // Copied because Restore removes from _pending during the loop.
        _tmp.AddRange(_pending.Keys);
        foreach (nint key in _tmp) Restore(key, _pending[key]);
        _shortDigs.Clear();
    }

    // Only shorten a pile dig while the engine's active state has no "FINISHED"
    // or "click" transition, i.e. it is waiting between digs.
    private bool DigEngineIdle()
    {
        // Only a found engine stays cached; while missing, every pile dig searches again until the
        // scene reloads.
        if (_digEngine == null)
            _digEngine = FsmUtil.Get(GameObject.Find(DigEnginePath), "FSM");
        FsmState? cur = _digEngine?.Fsm?.ActiveState;
        if (cur == null)
        {
            if (!_warnedEngine) Core.Log.Warning($"[{Name}] '{DigEnginePath}' FSM not found; digs stay vanilla");
            _warnedEngine = true;
            // Without the engine the dig is treated as busy and left vanilla.
            return false;
        }
        var transitions = cur.Transitions;
        if (transitions != null)
            foreach (var t in transitions)
                if (t != null && t.EventName is "FINISHED" or "click")
                    return false;
        return true;
    }

    private Role RoleOf(FsmState state)
    {
        nint ptr = state.Pointer;
        // The result is cached per state pointer, None included, so Classify runs once per state
        // per scene.
        if (_roles.TryGetValue(ptr, out var r)) return r;
        try { r = Classify(state); }
        catch (Exception ex) { r = Role.None; Core.Log.Warning($"[{Name}] could not analyse state '{state.Name}': {ex.Message}"); }
        _roles[ptr] = r;
        return r;
    }

    private static Role Classify(FsmState state)
    {
        var fsm = state.Fsm;
        var go = fsm?.GameObject;
        // Only FSMs named "FSM" are considered; other FSMs on the same object are ignored.
        if (go == null || state.Actions == null || fsm!.Name != "FSM") return Role.None;
        string goName = go.name;

        // A prefix match, so pile objects whose names carry a suffix are included.
        if (goName.StartsWith(PileName, StringComparison.Ordinal))
        {
            // The dig itself sets the detection bool, waits and only finishes.
            if (SetsBool(state, DetectorVar) && Has<Wait>(state) && OnlyTransition(state, "FINISHED"))
                return Role.PileDig;
            // The fade back sends "Go" and is reached straight from the dig.
            if (SendsEvent(state, "Go") && Has<CameraFadeIn>(state) && ReachedFromDig(fsm, state))
                return Role.PileLand;
            return Role.None;
        }
        if (goName == XTrigger && go.transform.parent != null && go.transform.parent.name == XParent)
        {
            if (state.Name == XDigState && Has<Wait>(state) && OnlyTransition(state, "FINISHED")) return Role.XDig;
            if (state.Name == XBackState && Has<CameraFadeIn>(state) && OnlyTransition(state, "FINISHED")) return Role.XBack;
        }
        return Role.None;
    }

    // True when some state's "FINISHED" leads into the target state while that
    // state also sets the detection bool.
    private static bool ReachedFromDig(Fsm fsm, FsmState target)
    {
        foreach (var s in fsm.States)
        {
            if (s?.Transitions == null || s.Actions == null) continue;
            foreach (var t in s.Transitions)
                if (t != null && t.EventName == "FINISHED" && t.ToState == target.Name && SetsBool(s, DetectorVar))
                    return true;
        }
        return false;
    }

    private static bool OnlyTransition(FsmState s, string ev)
    {
        var t = s.Transitions;
        // A state without transitions is rejected; with several, every one must be ev.
        if (t == null || t.Length == 0) return false;
        foreach (var tt in t) if (tt == null || tt.EventName != ev) return false;
        return true;
    }

    private static bool Has<T>(FsmState s) where T : FsmStateAction
    {
        foreach (var a in s.Actions)
            if (a != null && a.Enabled && a.TryCast<T>() != null) return true;
        return false;
    }

    /// <summary>
    /// Only the variable name is checked, not the value it is set to.
    /// </summary>
    private static bool SetsBool(FsmState s, string variable)
    {
        foreach (var a in s.Actions)
        {
            var b = a?.TryCast<SetFsmBool>();
            if (b != null && b.Enabled && b.variableName != null && b.variableName.Value == variable) return true;
        }
        return false;
    }

    private static bool SendsEvent(FsmState s, string ev)
    {
        foreach (var a in s.Actions)
        {
            var e = a?.TryCast<SendEvent>();
            if (e != null && e.Enabled && e.sendEvent?.Name == ev) return true;
        }
        return false;
    }

    // Constant value, not a live variable reference: scaling a variable that another
    // FSM reads would leak the change out of this dig.
    private static bool IsConst(FsmFloat f) =>
        f != null && (!f.UseVariable || string.IsNullOrEmpty(f.Name));
}
