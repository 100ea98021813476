/*
 * Speeds up the game's PlayMaker-driven locked-door key animation without taking over the key
 * spend, and adds optional USE/EXIT hotkeys for the popup. CreatePrefs reads the settings and
 * subscribes to FsmHooks state-entry events. InfoOf classifies each FSM state once, by shape
 * rather than by name alone, and caches the result per scene. OnUpdate does three things each
 * frame: it advances pending entries, finishes a key-count check two frames after it starts, and
 * drives hotkey presses. OnSceneLoaded writes back any shortened timers and drops every cached FSM
 * reference.
 */
using System;
using System.Collections.Generic;
using BluePrinceQoL.Util;
using Il2Cpp;
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace BluePrinceQoL.Features
{
    // ─────────────────────────────────────────────────────────────────────
    // Locked-door key + keyboard shortcuts
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Runs the key animation of the locked-door popup faster (key fly-in,
    /// key turn, popup close). The key is still spent by the game itself;
    /// a spend check compares the key count before and after. Optional
    /// hotkeys press USE and EXIT on the popup.
    /// </summary>
    public partial class DoorKeySpeedFeature : Feature
    {
        /// <summary>
        /// Both suffixes are matched with EndsWith against the object's full hierarchy path, so any
        /// parent above the overlay camera is accepted.
        /// </summary>
        private const string RootSuffix = "UI OVERLAY CAM/Locked Door";
        private const string KeySuffix = "UI OVERLAY CAM/Locked Door/Fly In Folders/Key Fly In/Standard Key";
        private const string DraftUiPath = "__SYSTEM/THE DRAFT/anchor/DRAFT UI";
        /// <summary>
        /// Gate only passes while the draft UI's FSM sits in this state.
        /// </summary>
        private const string DraftIdleState = "Listener";
        private const string KeyManagerPath = "__SYSTEM/HUD/Keys";
        private const string KeyManagerFsm = "Key Manager";
        private const string KeyMoveState = "State 2";
        private const string KeyTurnState = "State 3";
        /// <summary>
        /// Name of the key FSM's spending state; Spends also requires that state to send an event
        /// with this same name.
        /// </summary>
        private const string SpendState = "Open Sesame";
        private const string RootStartState = "State 5";
        private const string RootCloseState = "State 3";
        private const string RootHideState = "State 4";
        private const float MinMoveWait = 0.02f;
        private const float MinTurnWait = 0.1f;
        private const float MinClose = 0.25f;
        private const float MinTween = 0.05f;
        private const int MinFramesMove = 1;
        private const int MinFramesTurn = 2;
        private const int MinFramesClose = 2;
        /// <summary>
        /// FallbackTime is what ApplyFallback writes into a stuck Wait; RestoreFallback compares
        /// against it to tell whether its own write is still in place.
        /// </summary>
        private const int FallbackFrames = 5;
        private const float FallbackTime = 0.0001f;
        /// <summary>
        /// Hotkeys are ignored until the popup has been open for 0.25 s of unscaled time, and a
        /// queued press is dropped 0.5 s after it was made.
        /// </summary>
        private const float HotkeyMinOpen = 0.25f;
        private const float HotkeyGiveUp = 0.5f;

        /// <summary>
        /// Index 0 is the two-button layout, index 1 the three-button one; USE maps to the 1st
        /// button and EXIT to the 3rd, and Hotkeys takes the first path whose object is active.
        /// </summary>
        private static readonly string[] UseButtons = { "2 Button Spread/USE BUTTON", "3 Button Spread/1ST BUTTON" };
        private static readonly string[] ExitButtons = { "2 Button Spread/EXIT BUTTON", "3 Button Spread/3RD BUTTON" };

        private MelonPreferences_Entry<float> _speed;
        private MelonPreferences_Entry<bool> _hotkeys;
        private MelonPreferences_Entry<bool> _log;
        private MelonPreferences_Entry<string> _useKeyPref;
        private MelonPreferences_Entry<string> _exitKeyPref;

        /// <summary>
        /// Keyed by the FsmState's native pointer; unrecognised states are stored as an empty Info
        /// (Kind None), so each state is analysed only once per scene.
        /// </summary>
        private readonly Dictionary<nint, Info> _states = new Dictionary<nint, Info>();
        private readonly List<Pending> _pending = new List<Pending>();
        /// <summary>
        /// FsmFloat variables paired with their original values, written back by RestoreAfter.
        /// </summary>
        private readonly List<(FsmFloat, float)> _restoreAfter = new List<(FsmFloat, float)>();
        private nint _restoreAfterState;
        private nint _runFsm;
        private SpendCheck _spend;
        private Press _press;
        private Fsm _draftFsm;
        private Fsm _keyMgr;
        private float _nextDraftSearch;
        private float _nextKeySearch;
        private GameObject _rootGo;
        /// <summary>
        /// Starts far in the past so the open-time check never blocks on its own before a popup is
        /// seen.
        /// </summary>
        private float _rootOpenedAt = -100f;
        private KeyCode _useKey = KeyCode.Return;
        private KeyCode _exitKey = KeyCode.Backspace;
        /// <summary>
        /// One-shot warning flags; unlike the cached references they are not reset on scene load.
        /// </summary>
        private bool _warnedShape;
        private bool _warnedDraft;
        private bool _warnedKeyMgr;
        private bool _warnedFallback;
        /// <summary>
        /// While this is below 3, FinishSpendCheck logs successful spends even with logging turned
        /// off.
        /// </summary>
        private int _runs;

        public override string Name => "DoorKeySpeed";

        protected override string Description =>
            "Faster key animation on locked doors (key spend and door logic unchanged), optional USE/EXIT hotkeys";

        /// <summary>
        /// The hotkey names are parsed only here; Hotkeys reads the parsed _useKey/_exitKey fields,
        /// not the preference entries.
        /// </summary>
        protected override void CreatePrefs()
        {
            _speed = Core.Prefs.CreateEntry(Name + "_Speed", 4f, "DoorKeySpeed: speed",
                "How many times faster the key animation on locked doors runs (1 = vanilla, 0 = as fast as safely possible: ~0.15 s from USE to the draft). The key is still spent by the game, once, before the door opens.");
            _hotkeys = Core.Prefs.CreateEntry(Name + "_Hotkeys", false, "DoorKeySpeed: hotkeys",
                "Keyboard shortcuts for the locked-door popup: UseKey presses USE (or the 1st button), ExitKey presses EXIT");
            _useKeyPref = Core.Prefs.CreateEntry(Name + "_UseKey", "Return", "DoorKeySpeed: USE key", "UnityEngine.KeyCode name");
            _exitKeyPref = Core.Prefs.CreateEntry(Name + "_ExitKey", "Backspace", "DoorKeySpeed: EXIT key", "UnityEngine.KeyCode name");
            _log = Core.Prefs.CreateEntry(Name + "_Log", false, "DoorKeySpeed: log",
                "Log every shortened key animation, key spend check and hold-back (the first 3 are always logged)");
            _useKey = ParseKey(_useKeyPref.Value, KeyCode.Return);
            _exitKey = ParseKey(_exitKeyPref.Value, KeyCode.Backspace);
            FsmHooks.BeforeEnter += OnBeforeEnter;
            FsmHooks.AfterEnter += OnAfterEnter;
        }

        /// <summary>
        /// Trims the text and matches case-insensitively, rejecting KeyCode.None: " return " gives
        /// Return, while "Foo" logs a warning and returns the default. Enum.TryParse also accepts
        /// numeric strings.
        /// </summary>
        private KeyCode ParseKey(string s, KeyCode def)
        {
            if (!string.IsNullOrWhiteSpace(s) && Enum.TryParse(s.Trim(), true, out KeyCode key) && key != KeyCode.None)
                return key;
            Core.Log.Warning($"[{Name}] unknown key '{s}', using {def}");
            return def;
        }

        public override void OnSceneLoaded(string sceneName)
        {
            // Originals are written back before the references are dropped, so no shortened timer
            // outlives the scene that owned it.
            RestoreAfter();
            foreach (Pending p in _pending)
                RestoreFallback(p);
            _pending.Clear();
            _states.Clear();
            _runFsm = IntPtr.Zero;
            _spend = null;
            _press = null;
            _draftFsm = _keyMgr = null;
            _nextDraftSearch = _nextKeySearch = 0f;
            _rootGo = null;
            _rootOpenedAt = -100f;
        }

        /// <summary>
        /// Maps the speed setting to a time multiplier. 4 gives 0.25, and 0 or less gives 0. Values
        /// between 0 and 1 give 1, so the animation is never slower than vanilla. NaN gives 1, and
        /// +Infinity gives 1/∞ = 0.
        /// </summary>
        private float Factor()
        {
            float speed = _speed.Value;
            if (float.IsNaN(speed)) return 1f;
            if (speed <= 0f) return 0f;
            if (speed > 1f) return 1f / speed;
            return 1f;
        }

        public override void OnUpdate()
        {
            if (_pending.Count > 0)
            {
                // Runs back to front so RemoveAt doesn't skip the next entry; an entry is dropped
                // when Step returns false.
                for (int i = _pending.Count - 1; i >= 0; i--)
                {
                    if (!Step(_pending[i]))
                        _pending.RemoveAt(i);
                }
            }
            // A check started on frame 100 is finished on frame 102, which gives the game's own
            // key spend time to land first.
            if (_spend != null && Time.frameCount > _spend.Frame + 1)
                FinishSpendCheck();
            if (_hotkeys.Value)
                Hotkeys();
        }

        /// <summary>
        /// A failing write is ignored so the remaining variables are still restored; the list and
        /// its owning state pointer are then cleared.
        /// </summary>
        private void RestoreAfter()
        {
            foreach ((FsmFloat variable, float orig) in _restoreAfter)
            {
                try { variable.Value = orig; } catch { }
            }
            _restoreAfter.Clear();
            _restoreAfterState = IntPtr.Zero;
        }

        /// <summary>
        /// Returns null when it is clear to proceed, otherwise a reason for logging. Both FSM
        /// lookups are throttled, so a "not found" result can be temporary.
        /// </summary>
        private string Gate()
        {
            Fsm draft = DraftFsm();
            if (draft == null) return "DRAFT UI not found";
            string draftState = draft.ActiveStateName;
            if (draftState != DraftIdleState) return "DRAFT UI in '" + draftState + "'";
            Fsm keyMgr = KeyMgr();
            if (keyMgr == null) return "Key Manager not found";
            FsmState active = keyMgr.ActiveState;
            // Requires the Key Manager's active state to accept an "Update" event; if there is no
            // active state, the message shows an empty name.
            if (active == null || !HasTransition(active, "Update"))
                return "Key Manager in '" + active?.Name + "'";
            return null;
        }

        /// <summary>
        /// Only a literal wait time is shortened, never one bound to a named variable, so a shared
        /// variable isn't overwritten. The original value is kept on the Pending entry for
        /// RestoreFallback.
        /// </summary>
        private void ApplyFallback(Pending p)
        {
            FsmFloat time = p.Wait.time;
            if (!IsConst(time)) return;
            if (!_warnedFallback)
                Core.Log.Warning($"[{Name}] '{p.State.Name}' didn't finish after its timer was fast-forwarded; shortening its time instead");
            _warnedFallback = true;
            p.Shortened = time;
            p.ShortenedOrig = time.Value;
            time.Value = FallbackTime;
        }

        /// <summary>
        /// Writes the original back only if the value still equals FallbackTime (within 1e-7),
        /// leaving any later change alone. Clearing Shortened makes repeated calls do nothing.
        /// </summary>
        private static void RestoreFallback(Pending p)
        {
            if (p?.Shortened == null) return;
            try
            {
                if (Math.Abs(p.Shortened.Value - FallbackTime) < 1e-07f)
                    p.Shortened.Value = p.ShortenedOrig;
            }
            catch { }
            p.Shortened = null;
        }

        private static string Label(Kind k)
        {
            switch (k)
            {
                case Kind.KeyMove: return "key fly-in";
                case Kind.KeyTurn: return "key turn (spend + door Go next)";
                // Spend, RootStart and None also fall through to this label.
                default: return "popup close";
            }
        }

        /// <summary>
        /// Discards any unfinished earlier check first. Nothing is recorded when the FSM's "STOP
        /// time" bool is set or the KEYS variable can't be reached. KEY LOCK is kept so
        /// FinishSpendCheck can excuse an unchanged count.
        /// </summary>
        private void StartSpendCheck(FsmState state)
        {
            _spend = null;
            FsmBool stopTime = state.Fsm.Variables?.GetFsmBool("STOP time");
            if (stopTime != null && stopTime.Value) return;
            Fsm keyMgr = KeyMgr();
            FsmInt keys = keyMgr?.Variables?.GetFsmInt("KEYS");
            if (keys == null) return;
            _spend = new SpendCheck
            {
                Before = keys.Value,
                Frame = Time.frameCount,
                Keys = keys,
                KeyLock = keyMgr.Variables.GetFsmBool("KEY LOCK")
            };
        }

        /// <summary>
        /// Clears _spend before reading, so each check runs at most once. For example, 3 -&gt; 2 is
        /// logged as spent. 3 -&gt; 3 with KEY LOCK off warns. A count that started at 0, or any
        /// case with the lock on, stays silent. A failing read abandons the check.
        /// </summary>
        private void FinishSpendCheck()
        {
            SpendCheck check = _spend;
            _spend = null;
            int after;
            try { after = check.Keys.Value; }
            catch { return; }
            bool locked = check.KeyLock != null && check.KeyLock.Value;
            if (after == check.Before - 1)
            {
                if (_log.Value || _runs < 3)
                    Core.Log.Msg($"[{Name}] key spent: {check.Before} -> {after}");
            }
            else if (!locked && check.Before > 0)
            {
                Core.Log.Warning($"[{Name}] key count {check.Before} -> {after} after the door key animation (expected {check.Before - 1})");
            }
        }

        private void Hotkeys()
        {
            // Only one press is in flight at a time; while one is queued, new key presses are not
            // read.
            if (_press != null)
            {
                StepPress();
                return;
            }
            bool use = Input.GetKeyDown(_useKey);
            // If both keys go down on the same frame, USE wins.
            bool exit = !use && Input.GetKeyDown(_exitKey);
            if (!use && !exit) return;
            GameObject root = _rootGo;
            if (root == null || !root.activeInHierarchy) return;
            if (Time.unscaledTime - _rootOpenedAt < HotkeyMinOpen) return;
            string rootState = FsmUtil.Get(root, "FSM")?.Fsm?.ActiveStateName;
            // No press is sent while the popup FSM is in its close or hide state.
            if (rootState == RootCloseState || rootState == RootHideState) return;

            foreach (string path in use ? UseButtons : ExitButtons)
            {
                Transform button = root.transform.Find(path);
                if (button == null || !button.gameObject.activeInHierarchy) continue;
                PlayMakerFSM fsm = FsmUtil.Get(button.gameObject, "FSM");
                FsmState active = fsm?.Fsm?.ActiveState;
                // If the first active button has no active state, the method stops instead of
                // trying the other layout's path.
                if (active == null) return;
                // A button not yet clickable is first sent "hov" when its state accepts it; the
                // queued press then waits until the button reaches a clickable state.
                if (!Clickable(active))
                {
                    if (!HasTransition(active, "hov")) return;
                    fsm.Fsm.Event("hov");
                }
                // The frame is recorded so the click is sent on a later frame, never on the one
                // where the key went down.
                _press = new Press
                {
                    Fsm = fsm,
                    Go = button.gameObject,
                    Label = path,
                    Frame = Time.frameCount,
                    GiveUpAt = Time.unscaledTime + HotkeyGiveUp
                };
                return;
            }
        }

        /// <summary>
        /// The press is dropped on timeout, when the button object is gone or inactive, or when its
        /// FSM has no active state. It stays queued while the state isn't clickable yet, and
        /// "click" is sent exactly once.
        /// </summary>
        private void StepPress()
        {
            Press press = _press;
            if (Time.frameCount <= press.Frame) return;
            if (Time.unscaledTime > press.GiveUpAt || press.Go == null || !press.Go.activeInHierarchy)
            {
                _press = null;
                return;
            }
            FsmState active = press.Fsm?.Fsm?.ActiveState;
            if (active == null)
            {
                _press = null;
                return;
            }
            if (!Clickable(active)) return;
            _press = null;
            press.Fsm.Fsm.Event("click");
            if (_log.Value)
                Core.Log.Msg("[" + Name + "] hotkey -> " + press.Label);
        }

        /// <summary>
        /// A state counts as clickable if it accepts "click" and doesn't also move on by itself
        /// through FINISHED.
        /// </summary>
        private static bool Clickable(FsmState s) =>
            HasTransition(s, "click") && !HasTransition(s, "FINISHED");

        /// <summary>
        /// Cached until the next scene load; a failed lookup is retried at most once per second of
        /// unscaled time, and a warning is logged only once.
        /// </summary>
        private Fsm DraftFsm()
        {
            if (_draftFsm != null) return _draftFsm;
            if (Time.unscaledTime < _nextDraftSearch) return null;
            _nextDraftSearch = Time.unscaledTime + 1f;
            _draftFsm = FsmUtil.Find(DraftUiPath, "FSM")?.Fsm;
            if (_draftFsm == null && !_warnedDraft)
            {
                _warnedDraft = true;
                Core.Log.Warning($"[{Name}] '{DraftUiPath}' not found; key animations keep the vanilla key turn");
            }
            return _draftFsm;
        }

        private Fsm KeyMgr()
        {
            if (_keyMgr != null) return _keyMgr;
            if (Time.unscaledTime < _nextKeySearch) return null;
            _nextKeySearch = Time.unscaledTime + 1f;
            // Looks up the object first, then its PlayMakerFSM named "Key Manager".
            _keyMgr = FsmUtil.Get(GameObject.Find(KeyManagerPath), KeyManagerFsm)?.Fsm;
            if (_keyMgr == null && !_warnedKeyMgr)
            {
                _warnedKeyMgr = true;
                Core.Log.Warning($"[{Name}] '{KeyManagerPath}' Key Manager not found; key animations keep the vanilla key turn");
            }
            return _keyMgr;
        }

        /// <summary>
        /// An exception from Classify is logged and treated like an unrecognised state, so a bad
        /// state is not re-analysed on every entry.
        /// </summary>
        private Info InfoOf(FsmState state)
        {
            if (_states.TryGetValue(state.Pointer, out Info info))
                return info;
            try
            {
                info = Classify(state);
            }
            catch (Exception ex)
            {
                info = null;
                Core.Log.Warning($"[{Name}] could not analyse state '{state.Name}': {ex.Message}");
            }
            if (info == null)
                info = new Info();
            _states[state.Pointer] = info;
            return info;
        }

        private Info Classify(FsmState state)
        {
            Fsm fsm = state.Fsm;
            GameObject go = fsm?.GameObject;
            // Only FSMs named "FSM" whose state has an action list are considered.
            if (go == null || fsm.Name != "FSM" || state.Actions == null)
                return null;
            string goName = go.name;
            string stateName = state.Name;

            if (goName == "Standard Key")
            {
                if (!FsmHooks.PathOf(go).EndsWith(KeySuffix, StringComparison.Ordinal))
                    return null;
                switch (stateName)
                {
                    // The fly-in is accepted only with exactly one Wait leading to the turn state
                    // and one move tween without a finish event. The same FSM's spend state must
                    // also really spend a key.
                    case KeyMoveState:
                    {
                        Wait wait = SoleWait(state, KeyTurnState);
                        DotweenMoveTransformTo move = Sole<DotweenMoveTransformTo>(state);
                        if (wait == null || move == null || IsEvent(move.finishEvent) || !Spends(fsm.GetState(SpendState)))
                            return Bad(state);
                        return new Info { Kind = Kind.KeyMove, Wait = wait, Move = move };
                    }
                    // The turn needs one Wait leading to the spend state and one rotate tween with
                    // no finish event of its own.
                    case KeyTurnState:
                    {
                        Wait wait = SoleWait(state, SpendState);
                        DotweenRotateTransformTo rotate = Sole<DotweenRotateTransformTo>(state);
                        if (wait == null || rotate == null || IsEvent(rotate.finishEvent))
                            return Bad(state);
                        return new Info { Kind = Kind.KeyTurn, Wait = wait, Rotate = rotate };
                    }
                    case SpendState:
                        if (!Spends(state))
                            return Bad(state);
                        return new Info { Kind = Kind.Spend };
                    default:
                        return null;
                }
            }

            if (goName == "Locked Door" && FsmHooks.PathOf(go).EndsWith(RootSuffix, StringComparison.Ordinal))
            {
                // The popup's start state is recognised by name alone, with no shape checks.
                if (stateName == RootStartState)
                    return new Info { Kind = Kind.RootStart };
                if (stateName == RootCloseState)
                {
                    // The close state needs one Wait leading to the hide state and a SendEvent
                    // "Go".
                    Wait wait = SoleWait(state, RootHideState);
                    if (wait == null || !SendsEvent(state, "Go"))
                        return Bad(state);
                    return new Info { Kind = Kind.Close, Wait = wait };
                }
            }
            return null;
        }

        /// <summary>
        /// Warns once for all states, then returns null, so the state is cached as Kind None and
        /// left vanilla.
        /// </summary>
        private Info Bad(FsmState state)
        {
            if (!_warnedShape)
                Core.Log.Warning($"[{Name}] '{FsmHooks.PathOf(state.Fsm.GameObject)}' state '{state.Name}' doesn't look as expected; left vanilla");
            _warnedShape = true;
            return null;
        }

        /// <summary>
        /// The state must have exactly one transition, FINISHED to next, and exactly one enabled
        /// Wait. That Wait must run on game time, have a literal time and fire FINISHED. Zero Waits
        /// or a second Wait gives null.
        /// </summary>
        private static Wait SoleWait(FsmState state, string next)
        {
            Il2CppReferenceArray<FsmTransition> transitions = state.Transitions;
            if (transitions == null || transitions.Length != 1 || transitions[0] == null
                || transitions[0].EventName != "FINISHED" || transitions[0].ToState != next)
                return null;
            Wait found = null;
            foreach (FsmStateAction action in state.Actions)
            {
                if (action == null || !action.Enabled) continue;
                Wait wait = action.TryCast<Wait>();
                if (wait == null) continue;
                if (found != null || wait.realTime || !IsConst(wait.time) || wait.finishEvent?.Name != "FINISHED")
                    return null;
                found = wait;
            }
            return found;
        }

        /// <summary>
        /// Disabled actions are skipped; returns null when no action or more than one action casts
        /// to T.
        /// </summary>
        private static T Sole<T>(FsmState state) where T : FsmStateAction
        {
            T found = null;
            foreach (FsmStateAction action in state.Actions)
            {
                if (action == null || !action.Enabled) continue;
                T typed = action.TryCast<T>();
                if (typed == null) continue;
                if (found != null) return null;
                found = typed;
            }
            return found;
        }

        /// <summary>
        /// The state must have an enabled SetFsmInt writing -1 to a variable named "Adjustment
        /// Amount". It must also send both "Update" and the spend state's own name as events.
        /// </summary>
        private static bool Spends(FsmState s)
        {
            if (s?.Actions == null) return false;
            bool minusOne = false;
            foreach (FsmStateAction action in s.Actions)
            {
                SetFsmInt set = action?.TryCast<SetFsmInt>();
                if (set != null && set.Enabled
                    && set.variableName?.Value == "Adjustment Amount"
                    && set.setValue != null && set.setValue.Value == -1)
                    minusOne = true;
            }
            return minusOne && SendsEvent(s, "Update") && SendsEvent(s, SpendState);
        }

        /// <summary>
        /// Only enabled SendEvent actions count; the match is on the event name only.
        /// </summary>
        private static bool SendsEvent(FsmState s, string ev)
        {
            foreach (FsmStateAction action in s.Actions)
            {
                SendEvent send = action?.TryCast<SendEvent>();
                if (send != null && send.Enabled && send.sendEvent?.Name == ev)
                    return true;
            }
            return false;
        }

        private static bool HasTransition(FsmState s, string ev)
        {
            Il2CppReferenceArray<FsmTransition> transitions = s.Transitions;
            if (transitions == null) return false;
            foreach (FsmTransition t in transitions)
            {
                if (t != null && t.EventName == ev)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A null event or one with an empty name counts as no event.
        /// </summary>
        private static bool IsEvent(FsmEvent e) => e != null && !string.IsNullOrEmpty(e.Name);

        /// <summary>
        /// True for a literal value, or for a variable reference with no name.
        /// </summary>
        private static bool IsConst(FsmFloat f) =>
            f != null && (!f.UseVariable || string.IsNullOrEmpty(f.Name));

        /// <summary>
        /// Cached classification of one state; Wait, Move and Rotate are filled only for the kinds
        /// that use them.
        /// </summary>
        private sealed class Info
        {
            public Kind Kind;
            public Wait Wait;
            public DotweenMoveTransformTo Move;
            public DotweenRotateTransformTo Rotate;
        }

        /// <summary>
        /// One tracked state entry, processed each frame until Step returns false. Shortened and
        /// ShortenedOrig are set by ApplyFallback and cleared by RestoreFallback.
        /// </summary>
        private sealed class Pending
        {
            public Kind Kind;
            public Fsm Fsm;
            public FsmState State;
            public Wait Wait;
            public float Target;
            public int MinFrames;
            public int Frame;
            public float EntryTime;
            public bool Released;
            public int ReleasedFrame;
            public FsmFloat Shortened;
            public float ShortenedOrig;
            public bool Blocked;
        }

        /// <summary>
        /// Snapshot of the Key Manager's KEYS count and the frame it was taken on, plus its KEY
        /// LOCK flag.
        /// </summary>
        private sealed class SpendCheck
        {
            public int Before;
            public int Frame;
            public FsmInt Keys;
            public FsmBool KeyLock;
        }

        /// <summary>
        /// A queued hotkey click: the button's FSM, its object, the path for logging, the frame it
        /// was queued on and an unscaled-time deadline.
        /// </summary>
        private sealed class Press
        {
            public PlayMakerFSM Fsm;
            public GameObject Go;
            public string Label;
            public int Frame;
            public float GiveUpAt;
        }

        /// <summary>
        /// None is the default and marks states that are left vanilla.
        /// </summary>
        private enum Kind
        {
            None,
            KeyMove,
            KeyTurn,
            Spend,
            RootStart,
            Close
        }
    }
}
