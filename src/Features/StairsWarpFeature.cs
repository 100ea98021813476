// Speed up the game's own "skip through a solid stairwell" sequence: the `STAIRS SKIP` trigger FSMs fade the
// camera out, hold a black screen while the player and camera are moved, then fade back in.
//
// What this changes (all editable): the down state's fade-out, its black-screen wait and the move/rotate tweens
// that run in it are shortened by the speed factor, each with a floor. The black screen always lasts until a
// little after the tweens end. The edited values are restored once the state has been left.
//
// Scope: only FSMs on `STAIRS SKIP` objects whose states have exactly the expected shape are edited; anything
// else gets a single warning and is left vanilla.
using BluePrinceQoL.Util;
using MelonLoader;
using UnityEngine;
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using Il2CppDG.Tweening;

namespace BluePrinceQoL.Features;

public partial class StairsWarpFeature : Feature
{
    public override string Name => "StairsWarp";

    protected override string Description =>
        "Shorter black screen for the game's stairs skip (Clock Tower, Library, Tomb, Well Joint)";

    const string ObjectPrefix = "STAIRS SKIP";   // the trigger GameObject
    const float MinFadeOut = 0.05f;              // fade-out floor
    const float MinFadeIn = 0.1f;                // fade-in floor
    const float MinMove = 0.5f;                  // player move floor
    const float MinTween = 0.05f;                // the other tweens' floors
    const float Tail = 0.4f;                     // black held after the tweens end
    const float CheckSlack = 0.05f;              // grace before checking that the move has landed
    const float GiveUp = 60f;                    // safety net, in seconds of unscaled time

    MelonPreferences_Entry<float> _speed = null!;
    MelonPreferences_Entry<bool> _fadeIn = null!;

    readonly Dictionary<nint, Plan?> _plans = new();               // per FSM instance, null = not ours / unreadable
    readonly Dictionary<nint, Pending> _restoreOnExit = new();     // per edited state (instance), awaiting restore on exit
    readonly List<nint> _toRestore = new();                        // scratch for the pending-restore sweep
    Pending? _restoreAfterEnter;
    Current? _cur;                                                 // the warp in flight
    int _syncFrames;                                               // Physics.SyncTransforms frames left (settle teleports)
    bool _warnedPlan, _warnedComplete;

    protected override void CreatePrefs()
    {
        _speed = Core.Prefs.CreateEntry("StairsWarp_Speed", 4f,
            "StairsWarp: speed",
            "How many times shorter the stairs-skip fades and black screen are (1 = vanilla). " +
            "The player move always takes at least 0.5 s and the black screen always lasts until 0.4 s after it.");
        _fadeIn = Core.Prefs.CreateEntry("StairsWarp_FadeIn", true,
            "StairsWarp: shorter fade-in",
            "Also shorten the 2 s fade back in at the end (you already have control during it)");
        FsmHooks.BeforeEnter += OnBeforeEnter;
        FsmHooks.AfterEnter += OnAfterEnter;
    }

    public override void OnSceneLoaded(string sceneName)
    {
        // Edits go back before the caches are cleared, since the originals are held only in them.
        RestoreAll();
        _restoreAfterEnter = null;
        _plans.Clear();
        _cur = null;
        _syncFrames = 0;
    }

    float Factor()
    {
        float s = _speed.Value;              // 1.0 = vanilla; < 1 clamps to vanilla (the floors must not lengthen anything)
        return s > 1f ? 1f / s : 1f;
    }

    void OnBeforeEnter(FsmState state)
    {
        // If a state whose edits are still pending is entered again, its originals go back first.
        // This way the values Set records on this run are vanilla, not last run's shortened ones.
        if (_restoreOnExit.Count > 0 && _restoreOnExit.Remove(state.Pointer, out Pending pd)) Restore(pd);

        // When the feature is disabled, every pending edit is handed back at once and any warp in
        // flight is dropped.
        if (!Enabled)
        {
            if (_restoreOnExit.Count > 0) RestoreAll();
            _cur = null;
            return;
        }
        string? name = state.Name;
        // This cheap name filter runs before PlanOf, so most state entries never reach the plan
        // cache.
        if (name is not ("Fade 1" or "Fade Out" or "Warp")) return;
        if (PlanOf(state) is not { } plan) return;
        nint p = state.Pointer;
        if (p == plan.Down.Pointer) StartWarp(state, plan);
        else if (p == plan.Up.Pointer) EnterUp(state, plan);
    }

    public override void OnUpdate()
    {
        // After a move check, transforms are pushed to physics on the next three frames as well,
        // so colliders follow the new positions.
        if (_syncFrames > 0)
        {
            _syncFrames--;
            Physics.SyncTransforms();
        }
        // Restore the edits of the states that have been left.
        if (_restoreOnExit.Count > 0)
        {
            // Left states are gathered into the scratch list first, because the dictionary can't
            // be changed while it is being enumerated.
            _toRestore.Clear();
            foreach (var (p, pend) in _restoreOnExit) if (!pend.State.Active) _toRestore.Add(p);
            foreach (var p in _toRestore)
            {
                Restore(_restoreOnExit[p]);
                _restoreOnExit.Remove(p);
            }
        }
        var cur = _cur;
        if (cur == null) return;
        // This uses unscaled time, so the safety net still expires while the time scale is zero
        // and Time.time stands still.
        if (Time.unscaledTime > cur.GiveUpAt)
        {
            _cur = null;
            return;
        }
        // This uses Time.time because the down state's wait and tweens all run on scaled time
        // (ReadDown rejects realTime), so the check keeps their clock.
        if (!cur.Checked && Time.time - cur.Start >= cur.MoveEnd + CheckSlack) CheckMove(cur);
    }

    // The trigger's states in their saved shape: `Down` holds the fade-out, the black-screen wait and the tweens;
    // `Warp` is an optional teleport state between them; `Up` holds the fade back in.
    sealed class Plan
    {
        public string Label = "";
        public FsmState Down = null!;
        public FsmState? Warp;
        public FsmState Up = null!;
        public Wait Wait = null!;                // Down's black-screen wait
        public CameraFadeOut FadeOut = null!;    // Down's fade-out
        public CameraFadeIn? FadeIn;             // Up's fade-in
        public readonly List<DotweenMoveTransformTo> Moves = new();   // Down's move tweens
        public readonly List<DotweenRotateTransformTo> Rotates = new();  // Down's rotate tweens
    }

    // One state's worth of shortened action times and their originals.
    sealed class Pending
    {
        public FsmState State = null!;
        public readonly List<(FsmFloat F, float Orig)> Floats = new();
    }

    // A warp trigger in flight (one at a time).
    sealed class Current
    {
        public Plan Plan = null!;
        public Fsm Fsm = null!;
        public float Start;                      // Time.time at the down state's enter
        public float MoveEnd;                    // 0 = no move this run
        public bool Checked;
        public bool TargetsRead;                 // the targets have been snapshotted
        public float GiveUpAt;                   // unscaledTime safety net for a move the game never ended
        public readonly List<(Transform T, Vector3 End)> Targets = new();   // the move's destination, per target
    }

    void StartWarp(FsmState state, Plan plan)
    {
        _cur = null;                             // supersede anything in flight
        float f = Factor();
        // A speed at or below 1 leaves everything vanilla.
        if (f >= 1f) return;
        float fadeOutOrig = plan.FadeOut.time.Value;
        float fadeOut = Shorter(fadeOutOrig, f, MinFadeOut);
        // Tween edits collect in pend, which is kept in _restoreAfterEnter. The fade-out and wait
        // edits go to the on-exit set and stay until the state has been left.
        var pend = new Pending { State = state };

        // No tween delay is cut below the shortened fade-out (unless it was shorter already), so nothing moves
        // before the screen is black.
        float moveEnd = 0f;
        float tweenEnd = 0f;
        foreach (var m in plan.Moves)
        {
            float me = ScaleTween(pend, m.duration, m.setDelay, f, MinMove, fadeOut);
            moveEnd = Math.Max(moveEnd, me);
            tweenEnd = Math.Max(tweenEnd, me);
        }
        foreach (var r in plan.Rotates) tweenEnd = Math.Max(tweenEnd, ScaleTween(pend, r.duration, r.setDelay, f, MinTween, fadeOut));

        float waitOrig = plan.Wait.time.Value;
        // At speed 4 (f = 0.25), take a 1 s fade-out, a 1 s move after 0.5 s and a 3 s wait. The
        // fade-out becomes 0.25, and the move becomes 0.5 (its floor) after 0.25, ending at 0.75.
        // Black = max(0.75, max(1.15, 0.35)) = 1.15 s.
        float waitEnd = Math.Max(waitOrig * f, Math.Max(tweenEnd + Tail, fadeOut + MinFadeIn));
        // Only tween values have been written so far, so restoring pend leaves the state fully
        // vanilla.
        if (waitEnd >= waitOrig)
        {
            // Nothing gained this run: hand back what was shortened.
            Restore(pend);
            return;
        }
        var onExit = PendingOnExit(state);
        Set(onExit, plan.FadeOut.time, fadeOut);
        Set(onExit, plan.Wait.time, waitEnd);
        _restoreAfterEnter = pend.Floats.Count > 0 ? pend : null;

        // With no move there is nothing to check, so the run starts as checked.
        _cur = new Current
        {
            Plan = plan, Fsm = state.Fsm, Start = Time.time, MoveEnd = moveEnd,
            Checked = plan.Moves.Count == 0, GiveUpAt = Time.unscaledTime + GiveUp,
        };
        Core.Log.Msg($"[{Name}] {plan.Label}: fade-out {fadeOutOrig:0.00}s -> {fadeOut:0.00}s, black {waitOrig:0.0}s -> {waitEnd:0.00}s" +
            (plan.Moves.Count > 0 ? $", move ends at {moveEnd:0.00}s" : ""));
    }

    // Shortens one tween's duration and delay; returns its new end time.
    static float ScaleTween(Pending p, FsmFloat dur, FsmFloat delay, float f, float minDur, float minDelay)
    {
        float d0 = dur.Value, dl0 = delay.Value;
        float d = Shorter(d0, f, minDur);
        // The delay shrinks by the factor but not below the shortened fade-out, and never above
        // its original. For example, 0.5 s at f = 0.25 with a 0.25 s fade-out becomes 0.25 s.
        float dl = Math.Min(dl0, Math.Max(dl0 * f, minDelay));
        Set(p, dur, d);
        Set(p, delay, dl);
        return dl + d;
    }

    // Once the move's end time is up: the destination must be on the transform, so a tween still running is
    // completed.
    void CheckMove(Current cur)
    {
        cur.Checked = true;
        foreach (var (t, end) in cur.Targets)
        {
            // Destroyed targets are skipped, and so are targets already within 0.01 units of their
            // destination.
            if (t == null || (t.position - end).sqrMagnitude < 0.0001f) continue;
            // Completing with callbacks lets the tween's own end-of-tween effects run. The warning
            // is logged only the first time.
            if (DOTween.Complete(t, true) > 0)
            {
                if (!_warnedComplete)
                {
                    _warnedComplete = true;
                    Core.Log.Warning($"[{Name}] {cur.Plan.Label}: move tween still running at its end time; completed it");
                }
            }
        }
        // Physics is synced now and again for three frames in OnUpdate.
        Physics.SyncTransforms();
        _syncFrames = 3;
    }

    // Shorter factor-first, but never past the original: with an original already under the floor the floor would
    // lengthen it, so the min only follows it down.
    static float Shorter(float orig, float f, float min) => Math.Min(orig, Math.Max(orig * f, Math.Min(orig, min)));

    Pending PendingOnExit(FsmState state)
    {
        // There is one Pending per state instance, reused across runs.
        if (!_restoreOnExit.TryGetValue(state.Pointer, out var p)) _restoreOnExit[state.Pointer] = p = new Pending { State = state };
        return p;
    }

    static void Set(Pending p, FsmFloat f, float v)
    {
        // Only the first Set of a given FsmFloat records its original, so repeated edits still
        // restore the vanilla value.
        if (!p.Floats.Any(l => l.F.Pointer == f.Pointer)) p.Floats.Add((f, f.Value));
        f.Value = v;
    }

    static void Restore(Pending p)
    {
        // Floats that no longer exist are skipped. Clearing the list makes a second Restore do
        // nothing.
        foreach (var (f, v) in p.Floats) if (f != null) f.Value = v;
        p.Floats.Clear();
    }

    void RestoreAll()
    {
        foreach (var p in _restoreOnExit.Values) Restore(p);
        _restoreOnExit.Clear();
        if (_restoreAfterEnter != null) { Restore(_restoreAfterEnter); _restoreAfterEnter = null; }
    }

    Plan? PlanOf(FsmState state)
    {
        var fsm = state.Fsm;
        if (fsm == null) return null;
        // A null result is cached as well, so an FSM that doesn't match is analysed and warned
        // about only once.
        if (_plans.TryGetValue(fsm.Pointer, out var cached)) return cached;
        Plan? plan = null;
        var go = fsm.GameObject;
        if (go != null && go.name.StartsWith(ObjectPrefix, StringComparison.Ordinal))
        {
            try { plan = BuildPlan(fsm, go); }
            catch (Exception e)
            {
                // The exception warning appears only once overall. The mismatch warning below
                // still follows for each such FSM.
                if (!_warnedPlan) Core.Log.Warning($"[{Name}] could not analyse '{FsmHooks.PathOf(go)}': {e.Message}");
                _warnedPlan = true;
            }
            if (plan == null) Core.Log.Warning($"[{Name}] '{FsmHooks.PathOf(go)}' doesn't match the analysed stairs skip; left vanilla");
            else Core.Log.Msg($"[{Name}] covering {plan.Label} ('{plan.Down.Name}' -> {(plan.Warp != null ? "'Warp' -> " : "")}'{plan.Up.Name}')");
        }
        _plans[fsm.Pointer] = plan;
        return plan;
    }

    // Exactly one state must read as `Down`; its `FINISHED` leads to `Up`, optionally through a `Warp` state.
    static Plan? BuildPlan(Fsm fsm, GameObject go)
    {
        var states = fsm.States;
        Plan? plan = null;
        foreach (var s in states)
        {
            if (s?.Actions == null) continue;
            var p = new Plan();
            if (!ReadDown(s, p)) continue;
            // A second candidate down state makes the FSM ambiguous, so it is left vanilla.
            if (plan != null) return null;
            plan = p;
        }
        if (plan == null) return null;

        var next = Follow(fsm, plan.Down);
        if (next == null) return null;
        // If FINISHED doesn't lead straight to an up state, a single Warp state in between is
        // accepted.
        if (!ReadUp(next, plan))
        {
            if (IsWarp(next))
            {
                plan.Warp = next;
                next = Follow(fsm, next);
                if (next == null || !ReadUp(next, plan)) return null;
            }
            else return null;
        }
        if (plan.Moves.Count == 0 && plan.Warp == null) return null;   // a trigger that moves nothing
        plan.Label = Label(go);
        return plan;
    }

    // The down state: exactly one `QuickFreeze`, one scaled-time fade-out without finish event, one scaled-time
    // wait that ends in `FINISHED`, plain move/rotate tweens (moves to a fixed position only) and harmless
    // getters/stores; it leaves only on `FINISHED`.
    static bool ReadDown(FsmState s, Plan p)
    {
        int freezes = 0;
        foreach (var action in s.Actions)
        {
            // Disabled actions don't run, so they neither count nor disqualify the state.
            if (action == null || !action.Enabled) continue;
            var se = action.TryCast<SendEvent>();
            if (se != null)
            {
                if (se.sendEvent?.Name != "QuickFreeze" || !IsZero(se.delay)) return false;
                freezes++;
                continue;
            }
            var fo = action.TryCast<CameraFadeOut>();
            if (fo != null)
            {
                // A second fade-out, real-time mode, a variable-bound time or a finish event each
                // reject the state.
                if (p.FadeOut != null || fo.realTime || !IsConst(fo.time) || HasEvent(fo.finishEvent)) return false;
                p.FadeOut = fo;
                continue;
            }
            var w = action.TryCast<Wait>();
            if (w != null)
            {
                if (p.Wait != null || w.realTime || !IsConst(w.time) || w.finishEvent?.Name != "FINISHED") return false;
                p.Wait = w;
                continue;
            }
            var m = action.TryCast<DotweenMoveTransformTo>();
            if (m != null)
            {
                if (!PlainTween(m.duration, m.setDelay, m.isSpeedBased, m.isTimeIndependent, m.loopsQuantity, (int)m.updateTypeSelect, m.finishEvent)
                    || m.to == null || (m.toObject != null && m.toObject.Value != null)) return false;
                p.Moves.Add(m);
                continue;
            }
            var rt = action.TryCast<DotweenRotateTransformTo>();
            if (rt != null)
            {
                if (!PlainTween(rt.duration, rt.setDelay, rt.isSpeedBased, rt.isTimeIndependent, rt.loopsQuantity, (int)rt.updateTypeSelect, rt.finishEvent)) return false;
                p.Rotates.Add(rt);
                continue;
            }
            // Any other action type disqualifies the state.
            if (action.TryCast<GetFsmGameObject>() == null && action.TryCast<GetPosition>() == null
                    && action.TryCast<GetRotation>() == null && action.TryCast<SetFsmInt>() == null
                    && action.TryCast<PlaySound>() == null)
                return false;
        }
        if (freezes != 1 || p.FadeOut == null || p.Wait == null) return false;
        p.Down = s;
        // p.Down is set before this check. A failing p is simply discarded by BuildPlan.
        return OnlyFinished(s);
    }

    // The up state: exactly one `QuickUnfreeze`, one scaled-time fade-in that ends in `FINISHED`, and `SetFsmInt`
    // stores.
    static bool ReadUp(FsmState? s, Plan p)
    {
        if (s?.Actions == null) return false;
        int unfreezes = 0;
        CameraFadeIn? fi = null;
        foreach (var action in s.Actions)
        {
            if (action == null || !action.Enabled) continue;
            var se = action.TryCast<SendEvent>();
            if (se != null)
            {
                if (se.sendEvent?.Name != "QuickUnfreeze" || !IsZero(se.delay)) return false;
                unfreezes++;
                continue;
            }
            var c = action.TryCast<CameraFadeIn>();
            if (c != null)
            {
                if (fi != null || c.realTime || !IsConst(c.time) || c.finishEvent?.Name != "FINISHED") return false;
                fi = c;
                continue;
            }
            if (action.TryCast<SetFsmInt>() == null) return false;
        }
        if (unfreezes != 1 || fi == null) return false;
        p.Up = s;
        p.FadeIn = fi;
        return true;
    }

    // A teleport state between down and up: one-shot `SetPosition`s (at least one) and `SetRotation`s, getters
    // and `SetFsmInt` stores; it leaves only on `FINISHED`.
    static bool IsWarp(FsmState s)
    {
        if (s?.Actions == null) return false;
        int positions = 0;
        foreach (var action in s.Actions)
        {
            if (action == null || !action.Enabled) continue;
            var sp = action.TryCast<SetPosition>();
            if (sp != null)
            {
                // An every-frame setter keeps running instead of acting once, so it is rejected.
                if (sp.everyFrame) return false;
                positions++;
                continue;
            }
            var sr = action.TryCast<SetRotation>();
            if (sr != null)
            {
                if (sr.everyFrame) return false;
                continue;
            }
            if (action.TryCast<GetFsmGameObject>() == null && action.TryCast<GetPosition>() == null
                    && action.TryCast<GetRotation>() == null && action.TryCast<SetFsmInt>() == null)
                return false;
        }
        if (positions == 0) return false;
        return OnlyFinished(s);
    }

    // A plain tween: constant times, no speed-based, unscaled-time, looping or non-default update behaviour, and
    // no finish event.
    static bool PlainTween(FsmFloat? dur, FsmFloat? delay, FsmBool? speedBased, FsmBool? timeIndependent, FsmInt? loops, int updateType, FsmEvent? finish)
        => IsConst(dur) && IsConst(delay) && dur!.Value > 0f && delay!.Value >= 0f
            && speedBased?.Value != true && timeIndependent?.Value != true
            && (loops == null || loops.Value <= 1) && updateType == 0 && !HasEvent(finish);

    // The state the `FINISHED` transition leads to.
    static FsmState? Follow(Fsm fsm, FsmState s)
    {
        // Only the first FINISHED transition is followed. A missing one yields null.
        foreach (var tr in s.Transitions) if (tr?.EventName == "FINISHED") return fsm.GetState(tr.ToState!);
        return null;
    }

    /// <summary>
    /// The state must have at least one transition, all on FINISHED, so it can't leave by any other
    /// event during the warp.
    /// </summary>
    static bool OnlyFinished(FsmState s) =>
        s.Transitions != null && s.Transitions.Length > 0 && s.Transitions.All(tr => tr != null && tr.EventName == "FINISHED");

    // The trigger's path, quoted, for the log.
    static string Label(GameObject go) => $"'{FsmHooks.PathOf(go)}'";

    static bool HasEvent(FsmEvent? e) => e != null && !string.IsNullOrEmpty(e.Name);
    /// <summary>
    /// A missing delay counts as zero.
    /// </summary>
    static bool IsZero(FsmFloat? f) => f == null || (IsConst(f) && f.Value == 0f);
    /// <summary>
    /// Only literal values pass. A float bound to a named FSM variable is rejected, so the edits
    /// never touch FSM variables.
    /// </summary>
    static bool IsConst(FsmFloat? f) => f != null && (!f.UseVariable || string.IsNullOrEmpty(f.Name));
}
