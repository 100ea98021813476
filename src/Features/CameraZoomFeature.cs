using System;
using System.Collections.Generic;
using BluePrinceQoL.Util;
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using MelonLoader;
using UnityEngine;

namespace BluePrinceQoL.Features;

/// <summary>
/// Faster camera zooms in the puzzle rooms: computer terminals, the dining-room plate
/// (with its eating fade), the utility-closet fuse box (its door and the waits around
/// the zoom), the drawing-room candlestick -> safe and the wall safes / letter lock.
/// The zooms are PlayMaker FSMs: their durations are scaled in place when a state is
/// entered and the original values are remembered so they can be put back.
/// </summary>
public partial class CameraZoomFeature : Feature
{
    private const string PlayerObject = "FPSController - Prince";
    private const string PlayerTweenState = "State 3";
    private const string ComputerRoot = "Computer System";
    private const string OverlayName = "UI OVERLAY CAM";
    private const string CamDistanceVar = "CamDistance";
    private const string PanelRoot = "FUSE BOX";
    private const string PanelCollider = "Fuse Box - First Collider";
    private const string PanelDoor = "S FuseboxDoor";
    private const float PanelResetTime = 15f;
    private const string CandleTrigger = "Trigger";
    private const string CandleRoot = "L1 Candlestick Handle";
    private const string CandlePullState = "The Pull down";
    private const string SafeOpenState = "OPEN + SPAWN";
    private const string LetterLock = "Letters Lock Secret Tunnel";
    /// <summary>
    /// Safe follow-up waits longer than this are not treated as covering the zoom.
    /// </summary>
    private const float SafeMaxConstWait = 2f;
    /// <summary>
    /// Lower bound for scaled durations, so even instant mode leaves them above zero.
    /// </summary>
    private const float Eps = 0.0001f;
    private const float Margin = 0.03f;
    /// <summary>
    /// Lower bound for a scaled terminal FOV fade time.
    /// </summary>
    private const float FovMin = 0.05f;
    /// <summary>
    /// How long after a zoom sender's entry the player's tween may still be scaled.
    /// </summary>
    private const float ArmTime = 1.5f;

    private MelonPreferences_Entry<float>? _speed;
    private MelonPreferences_Entry<bool>? _instant;
    private MelonPreferences_Entry<bool>? _terminals;
    private MelonPreferences_Entry<bool>? _dining;
    private MelonPreferences_Entry<bool>? _eatFade;
    private MelonPreferences_Entry<bool>? _utility;
    private MelonPreferences_Entry<bool>? _candle;
    private MelonPreferences_Entry<bool>? _safes;
    private MelonPreferences_Entry<bool>? _other;

    // What each known state does (cache per state pointer).
    private readonly Dictionary<nint, Info> _states = [];
    // What scope an FSM belongs to (cache per FSM pointer).
    private readonly Dictionary<nint, Scope> _fsmScope = [];
    // Original values per state pointer: put back after the state / on its next entry.
    private readonly Dictionary<nint, List<(FsmFloat, float)>> _restoreAfter = [];
    private readonly Dictionary<nint, List<(FsmFloat, float)>> _restoreOnEntry = [];

    public override string Name => "CameraZoom";
    protected override string Description => "Faster camera zoom onto terminals, the Dining Room plate, the Utility Closet fuse box and the Drawing Room safe (optionally safes, darts, maps ...)";

    // Arming of the player's zoom tween by a zoom sender.
    private nint _armFsm, _armFollow;
    private Wait? _armWait;
    private Scope _armScope;
    private bool _tweenScaled;
    private float _tweenDur;
    private FsmState? _pendingFollow;
    private nint _armAfter;              // reset state after the follow-up; 0 = none
    private Wait? _armAfterWait;
    private float _armUntil = -1;

    // Reset of the panel close-event wait on the sender's own state (scaled when active).
    private nint _resetState;
    private Wait? _resetWait;
    private Scope _resetScope;
    private float _resetUntil = -1;

    private bool _tweenActive;
    private int _syncFrames;
    private bool _warnedPlayer;

    /// <summary>
    /// Events that make a safe follow-up send disqualify it as a plain follow-up.
    /// </summary>
    private static readonly HashSet<string> FreezeEvents = new()
    {
        "CamTarget", "CamWarp", "QuickUnfreeze", "UnFreeze", "Freeze", "QuickFreeze", "InvisFreeze", "Camfreeze",
    };

    public override void OnSceneLoaded(string sceneName)
    {
        // The caches are keyed by native pointers of this scene's objects. Clearing them keeps a
        // new object at a reused address from inheriting an old entry.
        _states.Clear();
        _fsmScope.Clear();
        _restoreAfter.Clear();
        _restoreOnEntry.Clear();
        Disarm();
        ClearReset();
        _tweenActive = false;
        _syncFrames = 0;
    }

    protected override void CreatePrefs()
    {
        _speed = Core.Prefs.CreateEntry("CameraZoom_Speed", 4f,
            "CameraZoom: speed",
            "How many times faster the zoom runs (1 = vanilla, 0 = instant)");
        _instant = Core.Prefs.CreateEntry("CameraZoom_Instant", false,
            "CameraZoom: instant",
            "Skip the zoom entirely (camera jumps to the vanilla end position); overrides Speed");
        _terminals = Core.Prefs.CreateEntry("CameraZoom_Terminals", true,
            "CameraZoom: terminals",
            "Computer terminals (Security, Office, Laboratory, Bomb Shelter, Grotto): zoom in/out and FOV change");
        _dining = Core.Prefs.CreateEntry("CameraZoom_DiningRoom", true,
            "CameraZoom: Dining Room",
            "Dining Room dinner plate: zoom in/out");
        _eatFade = Core.Prefs.CreateEntry("CameraZoom_EatFade", true,
            "CameraZoom: eating fade",
            "Also speed up the 2 s fade to black + 2 s fade back when eating in the Dining Room");
        _utility = Core.Prefs.CreateEntry("CameraZoom_UtilityPanel", true,
            "CameraZoom: Utility Closet panel",
            "Utility Closet fuse box / breaker panel: zoom in/out, its door, and the waits that cover the zoom-out");
        _candle = Core.Prefs.CreateEntry("CameraZoom_DrawingRoomSafe", true,
            "CameraZoom: Drawing Room safe",
            "Drawing Room candlestick: the handle pull, the zoom onto the safe and the panel sliding up to reveal it");
        _safes = Core.Prefs.CreateEntry("CameraZoom_SafesAndLocks", true,
            "CameraZoom: safes and locks",
            "Wall safes (Study, Boudoir, Office, Drawing Room) and the Watch Tower letter lock: zoom in and out, and the handle/door animation after the right code, before the camera pulls back");
        _other = Core.Prefs.CreateEntry("CameraZoom_OtherObjects", false,
            "CameraZoom: other objects",
            "Also speed up identical zooms elsewhere (wall safes, dartboards, Room 46 map, Lab machine, Shrine/Curse menus ...)");
        FsmHooks.BeforeEnter += OnBeforeEnter;
        FsmHooks.AfterEnter += OnAfterEnter;
    }

    /// <summary>The global factor from the prefs: 1 = vanilla, 0 = instant, otherwise 1/speed.</summary>
    private float Factor()
    {
        if (_instant!.Value) return 0f;
        float s = _speed!.Value;
        // Speed 4 gives 0.25 and speed 0 or below gives 0. A speed between 0 and 1 (e.g. 0.5)
        // gives 1, so a zoom is never slowed down.
        return s <= 0f ? 0f : (s > 1f ? 1f / s : 1f);
    }

    /// <summary>Is a scope enabled (module + its pref)?</summary>
    private bool Active(Scope scope)
    {
        // A factor of 1 changes nothing, so every scope counts as off and the durations stay
        // untouched.
        if (!Enabled || Factor() >= 1f) return false;
        return scope switch
        {
            Scope.Terminal => _terminals!.Value,
            Scope.Dining => _dining!.Value,
            Scope.Utility => _utility!.Value,
            Scope.Candle => _candle!.Value,
            Scope.Safe => _safes!.Value,
            Scope.Other => _other!.Value,
            _ => false,
        };
    }

    /// <summary>Arm the player's tween scaling for a zoom sender (for ArmTime seconds).</summary>
    private void Arm(FsmState sender, Info info)
    {
        _armFsm = sender.Fsm.Pointer;
        _armFollow = info.Follow;
        _armWait = info.FollowWait;
        _armScope = info.Scope;
        _armAfter = info.After;
        _armAfterWait = info.AfterWait;
        // unscaledTime keeps the window independent of the game's time scale.
        _armUntil = Time.unscaledTime + ArmTime;
        _tweenScaled = false;
        _tweenDur = 0f;
        _pendingFollow = null;
    }

    private void Disarm()
    {
        // Zero means nothing is armed.
        _armFsm = _armFollow = IntPtr.Zero;
        _armWait = null;
        _armScope = Scope.None;
        _armAfter = IntPtr.Zero;
        _armAfterWait = null;
        _armUntil = -1;
        _tweenScaled = false;
        _pendingFollow = null;
    }

    /// <summary>
    /// The player's zoom tween (state "State 3"): the move duration is CamDistance =
    /// float1 * float2, clamped to the clamp's min/max. Both bounds are set to the
    /// scaled duration, and the originals are put back after the state.
    /// </summary>
    private void ScalePlayerTween(FsmState state)
    {
        // Scaling happens once per arming, and only within ArmTime seconds of the sender's entry.
        // Later tween entries run at vanilla speed.
        if (_armFollow == IntPtr.Zero || _tweenScaled || Time.unscaledTime > _armUntil) return;
        // The scope can be switched off between arming and the tween; the arming is then dropped.
        if (!Active(_armScope)) { Disarm(); return; }

        FloatOperator? op = null;
        FloatClamp? clamp = null;
        DotweenMoveTransformTo? move = null;
        foreach (FsmStateAction a in state.Actions)
        {
            if (a == null || !a.Enabled) continue;
            // The first enabled action of each type is used; disabled actions are ignored.
            op ??= a.TryCast<FloatOperator>();
            clamp ??= a.TryCast<FloatClamp>();
            move ??= a.TryCast<DotweenMoveTransformTo>();
        }
        // Any mismatch leaves the zoom vanilla rather than guessing at another layout.
        if (op == null || clamp == null || move == null
            || op.operation != FloatOperator.Operation.Multiply
            || !IsVar(clamp.floatVariable, CamDistanceVar) || !IsVar(move.duration, CamDistanceVar)
            || !IsConst(clamp.minValue) || !IsConst(clamp.maxValue)
            || op.float1 == null || op.float2 == null)
        {
            // The warning is logged only once, since the flag is not reset on scene load.
            if (!_warnedPlayer)
                Core.Log.Warning($"[{Name}] player '{PlayerTweenState}' doesn't look as expected; leaving zooms vanilla");
            _warnedPlayer = true;
            Disarm();
            return;
        }
        // The bounds were checked as inline constants above, so their values can be read directly.
        float lo = clamp.minValue!.Value, hi = clamp.maxValue!.Value;
        float vanilla = Mathf.Clamp(op.float1.Value * op.float2.Value, lo, hi);
        // The Eps floor keeps the duration above zero even in instant mode (factor 0 gives 0.0001
        // s).
        float scaled = Math.Max(vanilla * Factor(), Eps);
        // The originals are recorded before the bounds are overwritten; writing first would store
        // the scaled values as the ones to put back.
        AddRestore(_restoreAfter, state.Pointer, clamp.minValue!, lo);
        AddRestore(_restoreAfter, state.Pointer, clamp.maxValue!, hi);
        // Setting both clamp bounds to the same value forces CamDistance to it whatever the
        // product is. Example: 2 * 1.5 = 3, clamped to [0.5, 2] gives 2, and at speed 4 both
        // bounds become 0.5.
        clamp.minValue!.Value = scaled;
        clamp.maxValue!.Value = scaled;
        _tweenScaled = true;
        _tweenDur = scaled;
        _tweenActive = true;
        Core.Log.Msg($"[{Name}] {_armScope} zoom {vanilla:0.00}s -> {scaled:0.00}s");

        // The follow-up is applied only if its FSM is still in that state. If the state has
        // already been left, its wait is not touched.
        FsmState? follow = _pendingFollow;
        _pendingFollow = null;
        // A follow-up that was entered before the tween got scaled is applied now.
        if (follow != null && follow.Fsm?.ActiveState != null
            && follow.Fsm.ActiveState.Pointer == follow.Pointer)
            ApplyFollow(follow);
    }

    /// <summary>Drop the panel-close wait reset (it's applied already or the state left).</summary>
    private void ClearReset()
    {
        _resetState = IntPtr.Zero;
        _resetWait = null;
        _resetScope = Scope.None;
        _resetUntil = -1;
    }

    /// <summary>Scale the panel-close wait reset once, on entry of the sender's own state.</summary>
    private void ApplyPanelReset(FsmState state)
    {
        FsmFloat? resetTime = _resetWait?.time;
        Scope resetScope = _resetScope;
        // The reset is cleared before the checks, so it is one-shot even when the scope is off or
        // the wait is not constant.
        ClearReset();
        if (!IsConst(resetTime) || !Active(resetScope)) return;
        float reset = resetTime!.Value, f = Math.Max(reset * Factor(), Eps);
        // A wait at or below Eps can't get shorter; it is left as is.
        if (f >= reset) return;
        AddRestore(_restoreOnEntry, state.Pointer, resetTime, reset);
        resetTime.Value = f;
    }

    /// <summary>Scale the constant delays of the state's SendEvent actions.</summary>
    private void ScaleDelays(FsmState state)
    {
        float factor = Factor();
        foreach (FsmStateAction a in state.Actions)
        {
            SendEvent? send = a?.TryCast<SendEvent>();
            if (send == null || !send.Enabled || !IsConst(send.delay)) continue;
            float d = send.delay.Value, f = d * factor;
            // Zero delays are skipped. At factor 1 nothing is scaled or recorded.
            if (d <= 0f || f >= d) continue;
            AddRestore(_restoreAfter, state.Pointer, send.delay, d);
            send.delay.Value = f;
        }
    }

    /// <summary>The fuse box door: its Float Clamp slide (not every frame) or its DOTween rotation.</summary>
    private void ScaleDoor(FsmState state)
    {
        float factor = Factor();
        foreach (FsmStateAction a in state.Actions)
        {
            if (a == null || !a.Enabled) continue;
            FloatClamp? clamp = a.TryCast<FloatClamp>();
            if (clamp != null && !clamp.everyFrame && IsConst(clamp.minValue) && IsConst(clamp.maxValue))
            {
                AddRestore(_restoreAfter, state.Pointer, clamp.minValue, clamp.minValue.Value);
                AddRestore(_restoreAfter, state.Pointer, clamp.maxValue, clamp.maxValue.Value);
                // Unlike the other scalers, the clamp bounds are scaled without an f >= d check;
                // both are floored at Eps.
                clamp.minValue.Value = Math.Max(clamp.minValue.Value * factor, Eps);
                clamp.maxValue.Value = Math.Max(clamp.maxValue.Value * factor, Eps);
            }
            else if (a.TryCast<DotweenRotateTransformTo>() is { } rotate && IsConst(rotate.duration))
            {
                float d = rotate.duration.Value, f = Math.Max(d * factor, Eps);
                if (f >= d) continue;
                // This duration is put back on the state's next entry, not when it is left, unlike
                // the clamp bounds above.
                AddRestore(_restoreOnEntry, state.Pointer, rotate.duration, d);
                rotate.duration.Value = f;
            }
        }
    }

    /// <summary>The candlestick's DOTween moves/rotations: duration and start delay.</summary>
    private void ScaleCandleTweens(FsmState state)
    {
        float factor = Factor();
        foreach (FsmStateAction a in state.Actions)
        {
            if (a == null || !a.Enabled) continue;
            FsmFloat duration, delay;
            FsmBool speedBased;
            if (a.TryCast<DotweenRotateTransformTo>() is { } rotate)
            {
                duration = rotate.duration;
                delay = rotate.setDelay;
                speedBased = rotate.isSpeedBased;
            }
            else if (a.TryCast<DotweenMoveTransformTo>() is { } move)
            {
                duration = move.duration;
                delay = move.setDelay;
                speedBased = move.isSpeedBased;
            }
            else continue;
            // Speed-based tweens have no duration to scale.
            if (speedBased != null && !speedBased.IsNone && speedBased.Value) continue;
            foreach (FsmFloat f in new[] { duration, delay })
            {
                if (!IsConst(f) || f.Value <= 0f) continue;
                AddRestore(_restoreAfter, state.Pointer, f, f.Value);
                // A start delay may drop to 0, but a duration never drops below Eps. At factor 0,
                // a 0.5 s delay becomes 0 and a 1 s duration becomes 0.0001 s.
                f.Value = Math.Max(f.Value * factor, ReferenceEquals(f, delay) ? 0f : Eps);
            }
        }
    }

    /// <summary>The terminal's FOV change (kept above FovMin).</summary>
    private void ScaleFov(FsmState state)
    {
        float factor = Factor();
        foreach (FsmStateAction a in state.Actions)
        {
            EnableFOVOffsetAction? fov = a?.TryCast<EnableFOVOffsetAction>();
            if (fov == null || !fov.Enabled || !IsConst(fov.FadeTime)) continue;
            // The FOV fade never goes below FovMin. At factor 0, a 1 s fade becomes 0.05 s, and a
            // fade already at or below 0.05 s is left alone.
            float d = fov.FadeTime.Value, f = Math.Max(d * factor, FovMin);
            if (f >= d) continue;
            AddRestore(_restoreAfter, state.Pointer, fov.FadeTime, d);
            fov.FadeTime.Value = f;
        }
    }

    /// <summary>The eating fade to black and back.</summary>
    private void ScaleFades(FsmState state)
    {
        float factor = Factor();
        foreach (FsmStateAction a in state.Actions)
        {
            if (a == null || !a.Enabled) continue;
            // A fade-out action is looked up first and then a fade-in; IsConst rejects a null
            // time.
            FsmFloat? time = a.TryCast<CameraFadeOut>()?.time ?? a.TryCast<CameraFadeIn>()?.time;
            if (!IsConst(time)) continue;
            float d = time!.Value, f = Math.Max(d * factor, Eps);
            if (f >= d) continue;
            AddRestore(_restoreOnEntry, state.Pointer, time, d);
            time.Value = f;
        }
    }

    /// <summary>Info for a candidate state, classifying and caching it on first look.</summary>
    private Info InfoOf(FsmState state)
    {
        if (_states.TryGetValue(state.Pointer, out var info)) return info;
        // A state that matches nothing is stored as a Kind.None Info, so it is not classified
        // again on every entry.
        info = Classify(state) ?? new Info();   // cache negatives too
        _states[state.Pointer] = info;
        return info;
    }

    /// <summary>Recognize a candidate state: the player tween, a zoom sender, the eat fade or a panel/safe/candle step.</summary>
    private Info? Classify(FsmState state)
    {
        Fsm? fsm = state.Fsm;
        GameObject? go = fsm?.GameObject;
        if (go == null || state.Actions == null) return null;
        string n = go.name;
        if (n == PlayerObject)
        {
            // On the player, only the FSM named "FSM" is handled.
            if (fsm!.Name != "FSM") return null;
            return new Info { Kind = state.Name == PlayerTweenState ? Kind.PlayerTween : Kind.PlayerOther };
        }
        if (n == ComputerRoot)
        {
            Transform? p = go.transform.parent;
            // Only the computer root placed directly under the overlay camera counts.
            if (p == null || p.name != OverlayName) return null;
            if (!HasAction<EnableFOVOffsetAction>(state)) return null;
            return new Info { Kind = Kind.ComputerRoot };
        }
        if (SendsCamTarget(state))
        {
            Scope scope = ScopeOf(fsm!, go);
            var (follow, wait) = FollowOf(state, scope);
            // Without a follow-up wait the state is not a sender, and it is cached as a negative.
            if (follow == null) return null;
            var info = new Info { Kind = Kind.Sender, Scope = scope, Follow = follow.Pointer, FollowWait = wait };
            // Panel zooms with a constant wait and safe zooms: the reset wait after the follow-up.
            if (scope == Scope.Utility && IsConst(wait!.time) || scope == Scope.Safe)
            {
                var (after, afterWait) = PanelResetOf(follow, scope);
                if (after != null)
                {
                    info.After = after.Pointer;
                    info.AfterWait = afterWait;
                }
            }
            return info;
        }
        if ((HasAction<CameraFadeOut>(state) || HasAction<CameraFadeIn>(state))
            && ScopeOf(fsm!, go) == Scope.Dining)
            return new Info { Kind = Kind.DiningFade, Scope = Scope.Dining };
        // The fuse box's delayed sends around the zoom.
        if (n == PanelCollider && ScopeOf(fsm!, go) == Scope.Utility && HasDelayedSend(state))
            return new Info { Kind = Kind.PanelDelay, Scope = Scope.Utility };
        // The wall-safe opening after the right code.
        if (n.StartsWith("Digits", StringComparison.Ordinal) && fsm!.Name == "FSM"
            && state.Name == SafeOpenState && ScopeOf(fsm, go) == Scope.Safe)
            return new Info { Kind = Kind.SafeOpen, Scope = Scope.Safe };
        // The candlestick pull and the zoom onto the safe.
        if (n == CandleTrigger && IsUnder(go, CandleRoot) && fsm!.Name == "FSM"
            && (state.Name == CandlePullState || FollowIsCandleZoom(state)))
            return new Info { Kind = Kind.CandleTweens, Scope = Scope.Candle };
        // The panel door: a Float Clamp slide or a DOTween rotation.
        if (n == PanelDoor && IsUnder(go, PanelRoot)
            && (HasAction<FloatClamp>(state) || HasAction<DotweenRotateTransformTo>(state)))
            return new Info { Kind = Kind.PanelDoor, Scope = Scope.Utility };
        return null;
    }

    /// <summary>Is the state the FINISHED target of a CamTarget sender in its own FSM?</summary>
    private static bool FollowIsCandleZoom(FsmState state)
    {
        if (state.Fsm?.States == null) return false;
        foreach (FsmState s in state.Fsm.States)
        {
            // A CamTarget sender is any state in the same FSM whose FINISHED transition leads
            // here.
            if (s?.Actions == null || !SendsCamTarget(s)) continue;
            if (FinishedTarget(s)?.Pointer == state.Pointer) return true;
        }
        return false;
    }

    /// <summary>Does the state have a SendEvent with a constant delay above zero?</summary>
    private static bool HasDelayedSend(FsmState state)
    {
        foreach (FsmStateAction a in state.Actions!)
        {
            SendEvent? send = a?.TryCast<SendEvent>();
            if (send == null || !send.Enabled) continue;
            if (IsConst(send.delay) && send.delay.Value > 0f) return true;
        }
        return false;
    }

    /// <summary>Is the GameObject's direct parent named parentName?</summary>
    private static bool IsUnder(GameObject go, string parentName)
    {
        Transform? p = go.transform.parent;
        return p != null && p.name == parentName;
    }

    /// <summary>
    /// The reset wait after a zoom's follow-up: the follow-up's FINISHED target, holding
    /// one constant, non-real-time wait and otherwise only int/property sets. For safes,
    /// an immediate QuickUnfreeze after the wait of a sequence state passes too.
    /// </summary>
    private static (FsmState?, Wait?) PanelResetOf(FsmState follow, Scope scope)
    {
        FsmState? target = FinishedTarget(follow);
        if (target?.Actions == null) return default;
        Wait? wait = null;
        foreach (FsmStateAction a in target.Actions)
        {
            if (a == null || !a.Enabled) continue;
            Wait? w = a.TryCast<Wait>();
            if (w != null)
            {
                // A second wait or a real-time one means there is no single scalable reset.
                if (wait != null || w.realTime) return default;
                wait = w;
            }
            else if (a.TryCast<SetFsmInt>() == null && a.TryCast<SetProperty>() == null)
            {
                // For safes, an immediate QuickUnfreeze is allowed only after the wait, in a
                // sequence state, where it runs once the wait is over.
                if (scope == Scope.Safe && wait != null && target.IsSequence
                    && a.TryCast<SendEvent>() is { } e && !e.everyFrame
                    && e.sendEvent?.Name == "QuickUnfreeze" && IsConst(e.delay) && e.delay.Value <= 0f)
                    continue;
                return default;
            }
        }
        return IsConst(wait?.time) ? (target, wait) : default;
    }

    /// <summary>The state a state's FINISHED transition leads to (null if none).</summary>
    private static FsmState? FinishedTarget(FsmState state)
    {
        if (state.Transitions == null) return null;
        foreach (FsmTransition tr in state.Transitions)
            if (tr != null && tr.EventName == "FINISHED")
                return string.IsNullOrEmpty(tr.ToState) ? null : state.Fsm.GetState(tr.ToState);
        return null;
    }

    /// <summary>Does the state send CamTarget (the start of a camera zoom)?</summary>
    private static bool SendsCamTarget(FsmState state)
    {
        foreach (FsmStateAction action in state.Actions!)
        {
            SendEvent? send = action?.TryCast<SendEvent>();
            if (send == null || !send.Enabled) continue;
            if (send.sendEvent?.Name == "CamTarget") return true;
        }
        return false;
    }

    private Scope ScopeOf(Fsm fsm, GameObject go)
    {
        if (_fsmScope.TryGetValue(fsm.Pointer, out Scope cached)) return cached;
        Scope result = Scope.Other;
        string n = go.name;
        // The first match wins, so a terminal click trigger is never classed as anything else.
        if (n == "Click Trigger" && OpensTerminal(fsm)) result = Scope.Terminal;
        else if (n == PanelCollider && IsUnder(go, PanelRoot)) result = Scope.Utility;
        else if (n == CandleTrigger && IsUnder(go, CandleRoot)) result = Scope.Candle;
        else if (IsSafe(go)) result = Scope.Safe;
        else if (n is "C - Dining Room Dishes" or "Course Trigger" ||
                 (n.StartsWith("C - ", StringComparison.Ordinal) && n.EndsWith("Dish Click", StringComparison.Ordinal)))
        {
            // The dining names count only under a path containing "Dining Room"; elsewhere they
            // stay Other.
            if (FsmHooks.PathOf(go).Contains("Dining Room")) result = Scope.Dining;
        }
        // Every result is cached per FSM, Other included.
        _fsmScope[fsm.Pointer] = result;
        return result;
    }

    /// <summary>Is the object one of the wall safes (a Digits object under a "Safe" path) or the letter lock?</summary>
    private static bool IsSafe(GameObject go)
    {
        string n = go.name;
        if (n == LetterLock) return true;
        Transform? parent = go.transform.parent;
        // The Digits object itself, or a "First Collider" directly under a Digits object.
        Transform? digits = n.StartsWith("Digits", StringComparison.Ordinal)
            ? go.transform
            : n == "First Collider" && parent != null && parent.name.StartsWith("Digits", StringComparison.Ordinal)
                ? parent
                : null;
        if (digits == null) return false;
        // The path test ignores case.
        return FsmHooks.PathOf(digits.gameObject).Contains("Safe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Does this FSM lead to a computer terminal ("Wait for Exit 2" gets the computer root child)?</summary>
    private static bool OpensTerminal(Fsm fsm)
    {
        FsmState state = fsm.GetState("Wait for Exit 2");
        if (state?.Actions == null) return false;
        foreach (FsmStateAction a in state.Actions)
        {
            GetChild? g = a?.TryCast<GetChild>();
            if (g?.childName != null && g.childName.Value == ComputerRoot) return true;
        }
        return false;
    }

    /// <summary>
    /// Follow a zoom sender to its FINISHED target and look for the single wait there
    /// that covers the zoom (only actions that don't interfere beside it).
    /// </summary>
    private static (FsmState?, Wait?) FollowOf(FsmState sender, Scope scope)
    {
        FsmState? followUp = FinishedTarget(sender);
        if (followUp?.Actions == null) return default;
        Wait? wait = null;
        foreach (FsmStateAction action in followUp.Actions)
        {
            if (action == null || !action.Enabled) continue;
            Wait? w = action.TryCast<Wait>();
            if (w != null)
            {
                // A second wait or a real-time one: no follow-up found.
                if (wait != null || w.realTime) return default;
                wait = w;
                continue;
            }
            // One-off float operations pass; per-frame ones end the scan.
            FloatOperator? op = action.TryCast<FloatOperator>();
            if (op != null)
            {
                // One-off float operations pass; per-frame ones end the scan.
                if (!op.everyFrame) continue;
                return default;
            }
            FloatClamp? clamp = action.TryCast<FloatClamp>();
            if (clamp != null)
            {
                if (!clamp.everyFrame) continue;
                return default;
            }
            if (action.TryCast<SetFsmInt>() != null) continue;
            // In the fuse box, any one-off send passes except another CamTarget.
            if (scope == Scope.Utility && action.TryCast<SendEvent>() is { } utilitySend && !utilitySend.everyFrame
                && utilitySend.sendEvent?.Name != "CamTarget")
                continue;
            // For safes, only immediate sends pass, and none of the freeze or camera events. A
            // send with no event name passes.
            if (scope == Scope.Safe && action.TryCast<SendEvent>() is { } safeSend && !safeSend.everyFrame
                && IsConst(safeSend.delay) && safeSend.delay.Value <= 0f
                && !FreezeEvents.Contains(safeSend.sendEvent?.Name ?? ""))
                continue;
            if (scope == Scope.Candle
                && (action.TryCast<ActivateGameObject>() != null || action.TryCast<DotweenMoveTransformTo>() != null))
                continue;
            return default;
        }
        // A wait on CamDistance is accepted in every scope. Constant waits are accepted only for
        // Dining and Utility, and for safes up to SafeMaxConstWait (a 3 s safe wait is rejected).
        if (wait?.time == null) return default;
        if (IsVar(wait.time, CamDistanceVar)) return (followUp, wait);
        if (scope is Scope.Dining or Scope.Utility && IsConst(wait.time)) return (followUp, wait);
        if (scope == Scope.Safe && IsConst(wait.time) && wait.time.Value <= SafeMaxConstWait) return (followUp, wait);
        return default;
    }

    /// <summary>Does the state contain an action of this exact (IL2CPP) type?</summary>
    private static bool HasAction<T>(FsmState state) where T : FsmStateAction
    {
        foreach (FsmStateAction? a in state.Actions!)
            if (a != null && a.Enabled && a.TryCast<T>() != null) return true;
        return false;
    }

    /// <summary>Remember a variable's original value for one state (once per variable).</summary>
    private static void AddRestore(Dictionary<nint, List<(FsmFloat, float)>> d, nint state, FsmFloat f, float orig)
    {
        if (!d.TryGetValue(state, out var list)) d[state] = list = [];
        // Only the first original per variable is kept, so a second scaling before the restore
        // cannot record an already scaled value as the original.
        foreach ((FsmFloat v, float _) in list) if (v.Pointer == f.Pointer) return;
        list.Add((f, orig));
    }

    /// <summary>Is the float an inline constant (no variable)?</summary>
    private static bool IsConst(FsmFloat? f)
        => f != null && (!f.UseVariable || string.IsNullOrEmpty(f.Name));

    /// <summary>Is the float a reference to this FSM variable?</summary>
    private static bool IsVar(FsmFloat? f, string name)
        => f != null && f.UseVariable && f.Name == name;

    /// <summary>
    /// A default Info has Kind.None and Scope.None and marks a state that is not handled.
    /// </summary>
    private sealed class Info
    {
        public Kind Kind;
        public Scope Scope;
        public nint Follow;
        public Wait? FollowWait;
        public nint After;
        public Wait? AfterWait;
    }

    private enum Kind
    {
        None = 0,
        PlayerTween = 1,
        PlayerOther = 2,
        ComputerRoot = 3,
        Sender = 4,
        DiningFade = 5,
        PanelDelay = 6,
        PanelDoor = 7,
        CandleTweens = 8,
        SafeOpen = 9,
    }

    private enum Scope
    {
        None = 0,
        Terminal = 1,
        Dining = 2,
        Utility = 3,
        Candle = 4,
        Safe = 5,
        Other = 6,
    }
}
