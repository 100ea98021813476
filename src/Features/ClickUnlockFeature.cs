/*
 * Shortens the click lock-out waits in PlayMaker state machines on the player controller and the
 * Global Manager. After a state is entered, a matching unfreeze or wait state is classified once
 * per state pointer; if it has exactly one suitable Wait leading to the expected done state, a
 * Pending record goes into the player or Global Manager slot. Each frame OnUpdate passes both
 * slots through Step. Gate reports whether the draft UI and player state allow shortening yet, and
 * ApplyFallback overwrites a Wait's time with a tiny value. RestoreFallback puts that value back
 * on re-entry, replacement or scene load.
 */
using System;
using System.Collections.Generic;
using BluePrinceQoL.Util;
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using MelonLoader;
using UnityEngine;

namespace BluePrinceQoL.Features
{
    public partial class ClickUnlockFeature : Feature
    {
        /// <summary>
        /// Matched against the owner object's name; PlayerPath then confirms the full hierarchy
        /// path and is also used to look the player FSM up directly.
        /// </summary>
        private const string PlayerObject = "FPSController - Prince";
        private const string PlayerPath = "__SYSTEM/FPS Home/FPSController - Prince";
        private const string GmObject = "Global Manager";
        private const string DraftUiPath = "__SYSTEM/THE DRAFT/anchor/DRAFT UI";
        private const string DraftIdleState = "Listener";
        /// <summary>
        /// A wait state is accepted only if its FINISHED transition leads to the matching done
        /// state.
        /// </summary>
        private const string PlayerDoneState = "State 7";
        private const string GmDoneState = "State 41";
        private const string UnfreezeState = "UNFROZEN 2";
        private const string FadeUnfreezeState = "UNFROZEN 3";
        private const string QuickUnfreezeState = "UNFROZEN";

        private const int MinFrames = 2;

        private const int FallbackFrames = 5;
        /// <summary>
        /// Written into Wait.time by ApplyFallback; RestoreFallback recognises it within 1e-7, so
        /// it only restores a value still equal to this.
        /// </summary>
        private const float FallbackTime = 0.0001f;

        /// <summary>
        /// Global Manager states whose single wait ends in GmDoneState; entering one creates a
        /// crosshair record.
        /// </summary>
        private static readonly HashSet<string> GmWaitStates = new HashSet<string> { "State 40", "State 42", "State 43" };
        /// <summary>
        /// Player states that count as unlocked; Gate needs the player FSM in one of these before a
        /// crosshair record may be shortened.
        /// </summary>
        private static readonly HashSet<string> PlayerUnlockedStates = new HashSet<string> { "State 7", "State 14", "State 17" };

        private MelonPreferences_Entry<float> _delay;
        private MelonPreferences_Entry<bool> _afterDrafts;
        private MelonPreferences_Entry<bool> _quick;
        private MelonPreferences_Entry<bool> _crosshair;
        private MelonPreferences_Entry<bool> _log;

        /// <summary>
        /// One slot per kind; a new entry of the same kind restores and replaces the old record.
        /// </summary>
        private Pending _player, _gm;
        /// <summary>
        /// Keyed by native state pointer; states that fail classification are stored as an empty
        /// Info, so Classify runs once per state.
        /// </summary>
        private readonly Dictionary<IntPtr, Info> _states = new Dictionary<IntPtr, Info>();
        private Fsm _playerFsm, _draftFsm;
        /// <summary>
        /// Unscaled time before which DraftFsm won't search again.
        /// </summary>
        private float _nextDraftSearch;
        /// <summary>
        /// Each warning is logged once; these flags are not reset on scene load.
        /// </summary>
        private bool _warnedDraft, _warnedShape, _warnedFallback;
        private int _releases;

        public override string Name => "ClickUnlock";
        protected override string Description => "Shorter click lock-out after closing cards, menus and documents (camera/crosshair come back sooner)";

        protected override void CreatePrefs()
        {
            _delay = Core.Prefs.CreateEntry("ClickUnlock_Delay", 0.1f, "ClickUnlock: delay",
                "Seconds after an unfreeze before you can click the world again (vanilla: 0.99 after cards/menus, 0.6 after drafts). Never less than two frames, whatever the value.");
            _afterDrafts = Core.Prefs.CreateEntry("ClickUnlock_AfterDrafts", true, "ClickUnlock: after drafts",
                "Also shorten the 0.4 s lock after walking through a freshly drafted door (still waits for the draft screen to reset)");
            _quick = Core.Prefs.CreateEntry("ClickUnlock_AfterZooms", true, "ClickUnlock: after zooms",
                "Also shorten the 0.1 s after a quick unfreeze (leaving a safe, terminal or other zoomed-in object) to two frames, so the crosshair comes back as soon as the camera is back");
            _crosshair = Core.Prefs.CreateEntry("ClickUnlock_Crosshair", true, "ClickUnlock: crosshair",
                "Also bring the crosshair back as soon as clicking works again (Global Manager cursor waits: 1.1 s cards, 0.8 s dig cards, 2 s drafts)");
            _log = Core.Prefs.CreateEntry("ClickUnlock_Log", false, "ClickUnlock: log",
                "Log every shortened lock and why one is held back (for testing; the first 3 are always logged)");

            // The handlers run even while the feature is disabled, so classification and player
            // FSM caching continue; the Enabled check comes later.
            FsmHooks.BeforeEnter += OnBeforeEnter;
            FsmHooks.AfterEnter += OnAfterEnter;
        }

        public override void OnSceneLoaded(string sceneName)
        {
            // Anything still in flight across a level load gets its original time back here.
            RestoreFallback(_player);
            RestoreFallback(_gm);
            _player = _gm = null;
            // Cached Info and FSM references belong to the old scene's objects, so they are
            // dropped and looked up again.
            _states.Clear();
            _playerFsm = null;
            _draftFsm = null;
            // Lets the next DraftFsm call search at once instead of waiting out the old throttle.
            _nextDraftSearch = 0f;
        }

        private float Delay()
        {
            float d = _delay.Value;
            // NaN and negative values become 0, e.g. -1 gives 0 and 0.25 stays 0.25.
            return (float.IsNaN(d) || d < 0f) ? 0f : d;
        }

        private void OnBeforeEnter(FsmState state)
        {
            // Re-entering a pending state: nothing of the old countdown may leak into the new one.
            if (_player?.Shortened != null && state.Pointer == _player.State.Pointer)
            {
                // Only records with a shortened timer are handled here; a plain record is replaced
                // when OnAfterEnter runs for the new entry.
                RestoreFallback(_player);
                _player = null;
            }

            if (_gm?.Shortened != null && state.Pointer == _gm.State.Pointer)
            {
                RestoreFallback(_gm);
                _gm = null;
            }
        }

        private void OnAfterEnter(FsmState state)
        {
            string name = state.Name;
            // Cheap name filter before the cache lookup; all three unfreeze names belong to the
            // player FSM.
            bool unfreeze = name == UnfreezeState || name == FadeUnfreezeState || name == QuickUnfreezeState;
            bool unlocked = PlayerUnlockedStates.Contains(name);
            bool gm = GmWaitStates.Contains(name);
            if (!unfreeze && !unlocked && !gm)
                return;

            Info info = InfoOf(state);
            // Remembers the player FSM from any classified player state, before the Wait and
            // Enabled checks, so Gate rarely has to search for it.
            if (info.Kind == Kind.Player)
                _playerFsm = state.Fsm;
            if (info.Wait == null)
                return;
            if (!Enabled)
                return;
            // Each preference opts one kind of lock out; the draft unfreeze, zoom unfreeze and
            // crosshair cases are checked separately.
            if (info.Kind == Kind.Player && name == FadeUnfreezeState && !_afterDrafts.Value)
                return;
            if (info.Kind == Kind.Player && name == QuickUnfreezeState && !_quick.Value)
                return;
            if (info.Kind == Kind.Gm && !_crosshair.Value)
                return;

            var pending = new Pending
            {
                Kind = info.Kind,
                Fsm = state.Fsm,
                State = state,
                Wait = info.Wait,
                Frame = Time.frameCount,
                EntryTime = Time.time,
                Vanilla = info.Wait.time?.Value ?? 0f,
            };
            if (info.Kind == Kind.Player)
            {
                // The record being replaced gets its time back first, so no Wait is left at
                // FallbackTime.
                RestoreFallback(_player);
                _player = pending;
            }
            else
            {
                RestoreFallback(_gm);
                _gm = pending;
            }
        }

        public override void OnUpdate()
        {
            // Each slot is replaced by whatever Step returns for it.
            _player = Step(_player);
            _gm = Step(_gm);
        }

        // Returns why a lock can't be shortened yet, or null to shorten it.
        private string Gate(Pending p)
        {
            // Both kinds need the draft UI found and idle in "Listener"; otherwise the reason
            // string holds the lock.
            Fsm draft = DraftFsm();
            if (draft == null)
                return "DRAFT UI not found";
            string draftState = draft.ActiveStateName;
            if (draftState != DraftIdleState)
                return "DRAFT UI in '" + draftState + "'";

            // A crosshair record also needs the player unlocked and not frozen.
            if (p.Kind == Kind.Gm)
            {
                Fsm fsm = _playerFsm ?? (_playerFsm = FsmUtil.Find(PlayerPath, "FSM")?.Fsm);
                if (fsm == null)
                    return "player FSM not found";
                string playerState = fsm.ActiveStateName;
                if (playerState == null || !PlayerUnlockedStates.Contains(playerState))
                    return "player in '" + playerState + "'";
                // A missing "currently frozen" variable counts as not frozen.
                FsmBool frozen = fsm.Variables?.GetFsmBool("currently frozen");
                if (frozen != null && frozen.Value)
                    return "player frozen";
            }
            return null;
        }

        private void ApplyFallback(Pending p)
        {
            FsmFloat time = p.Wait.time;
            if (time == null || (time.UseVariable && !string.IsNullOrEmpty(time.Name)))
                return; // already gone, or its timer is someone else's
            if (!_warnedFallback)
                Core.Log.Warning($"[{Name}] '{p.State.Name}' didn't finish after its timer was fast-forwarded; shortening its time instead");
            _warnedFallback = true;

            // Keeps the FsmFloat and its value so RestoreFallback can undo the overwrite.
            p.Shortened = time;
            p.ShortenedOrig = time.Value;
            time.Value = FallbackTime;
        }

        private static void RestoreFallback(Pending p)
        {
            // Accepts null. If the value has since changed from FallbackTime, the new value is
            // kept; the record is cleared either way.
            if (p?.Shortened == null)
                return;
            if (Math.Abs(p.Shortened.Value - FallbackTime) < 1e-7f)
                p.Shortened.Value = p.ShortenedOrig;
            p.Shortened = null;
        }

        /// <summary>
        /// Cached once found; while missing, it is searched at most once per unscaled second, e.g.
        /// a miss at 10.2 s makes calls return null until 11.2 s.
        /// </summary>
        private Fsm DraftFsm()
        {
            if (_draftFsm != null)
                return _draftFsm;
            if (Time.unscaledTime < _nextDraftSearch)
                return null;
            _nextDraftSearch = Time.unscaledTime + 1f;

            _draftFsm = FsmUtil.Find(DraftUiPath, "FSM")?.Fsm;
            if (_draftFsm == null && !_warnedDraft)
            {
                _warnedDraft = true;
                Core.Log.Warning($"[{Name}] '{DraftUiPath}' not found; click locks stay vanilla until it is");
            }
            return _draftFsm;
        }

        private static string Label(Pending p)
        {
            // Log text, e.g. a Global Manager record in "State 40" gives "crosshair (State 40)".
            return p.Kind != Kind.Player
                ? "crosshair (" + p.State.Name + ")"
                : p.State.Name == FadeUnfreezeState
                    ? "unlock after draft"
                    : p.State.Name == QuickUnfreezeState ? "unlock after zoom" : "unlock after unfreeze";
        }

        /// <summary>The single timed wait just before a lock-out state (cached per state).</summary>
        private Info InfoOf(FsmState state)
        {
            if (_states.TryGetValue(state.Pointer, out Info info))
                return info;

            // Unmatched states cache as Kind None with no Wait, which OnAfterEnter ignores.
            info = Classify(state) ?? new Info();
            _states[state.Pointer] = info;
            return info;
        }

        private Info Classify(FsmState state)
        {
            Fsm fsm = state.Fsm;
            GameObject owner = fsm?.GameObject;
            // Only FSMs named "FSM" are considered.
            if (owner == null || fsm.Name != "FSM")
                return null;

            string name = state.Name;
            if (owner.name == PlayerObject)
            {
                if (FsmHooks.PathOf(owner) != PlayerPath)
                    return null;
                // Other player states still get Kind Player so OnAfterEnter records the player
                // FSM, but with no Wait nothing is tracked.
                if (name != UnfreezeState && name != FadeUnfreezeState && name != QuickUnfreezeState)
                    return new Info { Kind = Kind.Player };
                Wait wait = SoleWait(state, PlayerDoneState);
                if (wait == null)
                    WarnShape($"player '{name}'");
                // An odd player shape keeps Kind Player with a null Wait, while an odd Global
                // Manager shape returns null; neither gets tracked.
                return new Info { Kind = Kind.Player, Wait = wait };
            }

            if (owner.name == GmObject && GmWaitStates.Contains(name))
            {
                Wait wait = SoleWait(state, GmDoneState);
                // The Global Manager done state must hold only SetFsmInt actions, or the wait is
                // left alone.
                if (wait != null && !OnlySetFsmInt(fsm.GetState(GmDoneState)))
                    wait = null;
                if (wait == null)
                {
                    WarnShape($"Global Manager '{name}'");
                    return null;
                }
                return new Info { Kind = Kind.Gm, Wait = wait };
            }
            return null;
        }

        private static Wait SoleWait(FsmState state, string next)
        {
            // Needs the first FINISHED transition to go to next, and exactly one enabled Wait that
            // uses game time, has a time value and finishes with FINISHED. No Wait, or two enabled
            // Waits, gives null.
            if (state.Actions == null || state.Transitions == null)
                return null;

            string finish = null;
            foreach (var t in state.Transitions)
            {
                if (t != null && t.EventName == "FINISHED")
                {
                    finish = t.ToState;
                    break;
                }
            }
            if (finish != next)
                return null;

            Wait found = null;
            foreach (var a in state.Actions)
            {
                if (a == null || !a.Enabled)
                    continue;
                Wait w = a.TryCast<Wait>();
                if (w == null)
                    continue;
                if (found != null || w.realTime || w.time == null)
                    return null; // two timers, or one we'd be messing with
                if (w.finishEvent == null || w.finishEvent.Name != "FINISHED")
                    return null;
                found = w;
            }
            return found;
        }

        private static bool OnlySetFsmInt(FsmState s)
        {
            // Null state gives false; an empty action list gives true; null and disabled actions
            // are ignored.
            if (s?.Actions == null)
                return false;
            foreach (var a in s.Actions)
            {
                if (a != null && a.Enabled && a.TryCast<SetFsmInt>() == null)
                    return false;
            }
            return true;
        }

        private void WarnShape(string what)
        {
            // Only the first unexpected shape is reported, whichever FSM it came from.
            if (_warnedShape)
                return;
            _warnedShape = true;
            Core.Log.Warning($"[{Name}] {what} doesn't look as expected; leaving that wait vanilla");
        }

        /// <summary>
        /// Classification result for one state; a null Wait means it is never shortened.
        /// </summary>
        private sealed class Info
        {
            public Kind Kind;
            public Wait Wait;
        }

        /// <summary>
        /// One tracked lock: entry frame and game time, the Wait's time at entry, and the FsmFloat
        /// ApplyFallback overwrote with its prior value.
        /// </summary>
        private sealed class Pending
        {
            public Kind Kind;
            public Fsm Fsm;
            public FsmState State;
            public Wait Wait;
            public int Frame;
            public float EntryTime;
            public bool Released;
            public int ReleasedFrame;
            public float Vanilla;
            public FsmFloat Shortened;
            public float ShortenedOrig;
            public bool Blocked;
        }

        /// <summary>
        /// None marks states this feature leaves alone.
        /// </summary>
        private enum Kind { None, Player, Gm }
    }
}
