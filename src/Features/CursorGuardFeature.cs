/*
 * Turns hidden-cursor writes into crosshair writes while the player can move, and keeps the main
 * menu pointer visible. A PlayMaker hook calls OnBeforeEnter just before each state is entered. On
 * first sight, each state gets a cached plan: its constant SetFsmInt actions that write 0 to
 * "NewCursor", unless the owning FSM looks like cutscene or freeze logic. If the player is free,
 * the plan's writes aimed at the Global Manager are switched to 2 and recorded in _pending under
 * the state's pointer. They are set back when that state is entered again, when the feature is
 * disabled, or when a scene loads. Separately, OnUpdate watches the main menu's mouse FSM for a
 * limited time and forces pointer redraws.
 */
using MelonLoader;

using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;

using BluePrinceQoL.Util;

namespace BluePrinceQoL.Features
{
    /// <summary>
    /// Keeps the crosshair visible while the player can move. Some objects hide the cursor
    /// while their own animation plays (examining a Parlor box's keyholes, for example). When
    /// such a state is entered and the player is free to move, its hidden-cursor writes are
    /// turned into the crosshair. They are put back when the same state is entered again.
    /// The main menu pointer is kept visible too, since the game hides it until the menu has
    /// faded in.
    /// </summary>
    public class CursorGuardFeature : Feature
    {
        public CursorGuardFeature() : base() { }

        public override string Name { get => "CursorGuard"; }
        protected override string Description => "Keep the crosshair visible while you can move (objects that hide it during their own animation, e.g. Parlor box keyholes)";

        private MelonPreferences_Entry<bool> _log;
        private MelonPreferences_Entry<bool> _mainMenu;

        private const string PlayerPath = "__SYSTEM/FPS Home/FPSController - Prince";
        private const string PlayerObject = "FPSController - Prince";
        private const string PlayerCamera = "FirstPersonCharacter";
        private const string GmObject = "Global Manager";
        private const string CursorVar = "NewCursor";
        /// <summary>
        /// Values written into the "NewCursor" int; only SetFsmInt actions whose constant equals
        /// Hidden are ever rewritten, and only to Crosshair.
        /// </summary>
        private const int Hidden = 0;
        private const int Crosshair = 2;

        // player FSM states in which the player can move
        private static readonly System.Collections.Generic.HashSet<string> PlayerFreeStates = new System.Collections.Generic.HashSet<string>
        {
            "State 1", "State 7", "State 14", "State 17",
        };

        // events that freeze the player; the Player-only ones count only when they may be sent to the player
        private static readonly System.Collections.Generic.HashSet<string> FreezeEvents = new System.Collections.Generic.HashSet<string>
        {
            "Freeze", "QuickFreeze", "InvisFreeze", "Freeze No Retract",
            "PumpFreeze", "Camfreeze", "disablemove", "disablemovefoundation", "CamTarget", "CamWarp",
        };
        /// <summary>
        /// These count only when MaybePlayer says the SendEvent could reach the player object,
        /// since the same names may be sent to other objects harmlessly.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> PlayerOnlyFreezeEvents = new System.Collections.Generic.HashSet<string>
        {
            "disable", "enable", "Update",
        };

        // runs and cutscenes do their thing with the player frozen behind a black screen
        private static readonly System.Collections.Generic.HashSet<string> ExcludingActions = new System.Collections.Generic.HashSet<string>
        {
            "SetMainCamera", "CameraFadeOut", "CameraFadeIn", "SetMouseCursor2",
        };

        /// <summary>
        /// Per-state analysis result; the shared Nothing instance marks states that need no rewrite
        /// and is compared by reference.
        /// </summary>
        private sealed class Plan
        {
            public FsmState State;
            public System.Collections.Generic.List<SetFsmInt> Hides;
        }

        /// <summary>
        /// One state entry's rewrites; Values holds the exact FsmInt objects changed so Restore can
        /// set them back.
        /// </summary>
        private sealed class Pending
        {
            public FsmState State;
            public Fsm Fsm;
            public readonly System.Collections.Generic.List<FsmInt> Values = new System.Collections.Generic.List<FsmInt>();
        }

        /// <summary>
        /// Nothing has a null Hides list, so callers must test for it by reference before
        /// iterating.
        /// </summary>
        private static readonly Plan Nothing = new Plan();
        private const string MenuMouseManager = "MOUSE MANAGER";
        private const string MenuIdleState = "Cursor Check";
        private const int MenuPointerCursor = 1;
        // how long after the main menu loads its pointer is watched
        private const float MenuWatch = 30f;
        // menu FSM states that hide the pointer; entering one forces a redraw
        private readonly System.ValueTuple<string, string>[] _menuHiders = new[]
        {
            ("Menu System/Main selector enabler", "Enable"),
            ("Main Camera/Music", "Wait for Mouse"),
        };
        /// <summary>
        /// -1 means the menu is not being watched; otherwise an unscaledTime deadline.
        /// </summary>
        private float _menuUntil = -1f;
        private Il2Cpp.PlayMakerFSM _menuMouse;
        /// <summary>
        /// Parallel to _menuHiders by index: the found FSM and the last active state name seen for
        /// it.
        /// </summary>
        private readonly Il2Cpp.PlayMakerFSM[] _hiderFsms = new Il2Cpp.PlayMakerFSM[2];
        private readonly string[] _hiderSeen = new string[2];
        private bool _redraw;
        private float _nextHiderSearch;

        /// <summary>
        /// Keyed by native pointers, which are only meaningful within one scene, so OnSceneLoaded
        /// clears these caches.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<nint, Plan> _plans = new System.Collections.Generic.Dictionary<nint, Plan>();
        private readonly System.Collections.Generic.Dictionary<nint, bool> _fsmExcluded = new System.Collections.Generic.Dictionary<nint, bool>();
        private readonly System.Collections.Generic.Dictionary<nint, Pending> _pending = new System.Collections.Generic.Dictionary<nint, Pending>();
        /// <summary>
        /// Scratch list for RestoreAll, because Restore removes entries from _pending while its
        /// keys would be enumerated.
        /// </summary>
        private readonly System.Collections.Generic.List<nint> _tmp = new System.Collections.Generic.List<nint>();
        private Fsm _playerFsm;
        private float _nextPlayerSearch;
        /// <summary>
        /// Counts rewrites so the first three are logged even with the log preference off.
        /// </summary>
        private int _swaps;
        private bool _warnedPlan;

        protected override void CreatePrefs()
        {
            _mainMenu = Core.Prefs.CreateEntry("CursorGuard_MainMenu", true, "CursorGuard: main menu pointer",
                "Show the mouse pointer as soon as the main menu loads (the game hides it until the menu has faded in)");
            _log = Core.Prefs.CreateEntry("CursorGuard_Log", false, "CursorGuard: log",
                "Log every hidden-cursor write that is turned into the crosshair (the first 3 are always logged)");
            // The handler stays subscribed while disabled so leftover rewrites can still be
            // undone.
            FsmHooks.BeforeEnter += OnBeforeEnter;
        }

        public override void OnSceneLoaded(string sceneName)
        {
            // Pending values are set back before the caches are dropped; values whose objects went
            // away with the old scene are caught in Restore.
            RestoreAll();
            _plans.Clear();
            _fsmExcluded.Clear();
            _playerFsm = null;
            _nextPlayerSearch = 0f;
            // For example, a menu load at unscaledTime 5 keeps the pointer watched until 35.
            _menuUntil = sceneName == "Main Menu" ? UnityEngine.Time.unscaledTime + MenuWatch : -1f;
            _menuMouse = null;
            _redraw = false;
            _nextHiderSearch = 0f;
            for (int i = 0; i < _hiderFsms.Length; i++)
            {
                _hiderFsms[i] = null;
                _hiderSeen[i] = null;
            }
        }

        private void OnBeforeEnter(FsmState state)
        {
            var ptr = state.Pointer;

            // the state is entered again - put its original values back. Must run even
            // while disabled, so toggling off mid-animation cannot strand our crosshair
            if (_pending.Count > 0 && _pending.TryGetValue(ptr, out var old))
                Restore(ptr, old);

            // While disabled, nothing new is rewritten and every outstanding rewrite is undone.
            if (!Enabled)
            {
                if (_pending.Count > 0) RestoreAll();
                return;
            }

            if (!_plans.TryGetValue(ptr, out var plan))
            {
                // A failed analysis is cached as Nothing so it is never retried for that state,
                // and only the first failure is logged.
                try { plan = BuildPlan(state); }
                catch (System.Exception ex)
                {
                    plan = Nothing;
                    if (!_warnedPlan) Core.Log.Warning($"[{Name}] could not analyse state '{state.Name}': {ex.Message}");
                    _warnedPlan = true;
                }
                _plans[ptr] = plan;
            }
            if (plan == Nothing) return;
            var fsm = state.Fsm;
            // Player freedom is checked on every entry, not cached with the plan, because the same
            // state may be entered while the player is frozen.
            if (fsm == null || !PlayerFree()) return;

            Pending pending = null;
            foreach (var a in plan.Hides)
            {
                // Each setValue belongs to its action, so changing it changes what the action
                // writes. Only writes still at 0 whose target resolves to the Global Manager are
                // switched. The restore above runs first, so values are back at 0 before they are
                // tested here.
                if (!a.Enabled) continue;
                var v = a.setValue;
                if (v == null || v.Value != Hidden) continue;
                var go = fsm.GetOwnerDefaultTarget(a.gameObject);
                if (go == null || go.name != GmObject) continue;
                v.Value = Crosshair;
                (pending ?? (pending = new Pending { State = state, Fsm = fsm })).Values.Add(v);
            }
            if (pending == null) return;

            _pending[ptr] = pending;
            if (_log.Value || _swaps < 3)
                Core.Log.Msg($"[{Name}] keeping the crosshair: {FsmHooks.PathOf(fsm.GameObject)} :: {fsm.Name} :: {state.Name}");
            _swaps++;
        }

        /// <summary>
        /// Lets OnUpdate run while disabled so it can undo rewrites.
        /// </summary>
        public override bool UpdateWhenDisabled => true;

        public override void OnUpdate()
        {
            if (!Enabled)
            {
                RestoreAll(); // switched off mid-animation: put the hidden cursor back
                return;
            }
            if (_menuUntil >= 0f) MenuPointer();
        }

        private void MenuPointer()
        {
            // Turning the preference off or passing the deadline ends the watch for this scene.
            if (!_mainMenu.Value || UnityEngine.Time.unscaledTime > _menuUntil)
            {
                _menuUntil = -1f;
                _menuMouse = null;
                return;
            }
            if (_menuMouse == null)
            {
                // Only root objects of the active scene are scanned, once per frame until the
                // manager exists.
                foreach (var root in UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects())
                    if (root != null && root.name == MenuMouseManager) { _menuMouse = FsmUtil.Get(root, "FSM"); break; }
                if (_menuMouse == null) return; // keep watching until it spawns
            }
            WatchHiders();
            // A redraw happens only while the mouse FSM idles in "Cursor Check", and either the
            // pointer is hidden or a hider state was just entered.
            if (_menuMouse.ActiveStateName != MenuIdleState) return; // going through a step is fine
            if (UnityEngine.Cursor.visible && !_redraw) return; // not hiding - leave it alone
            _redraw = false;
            var current = FsmUtil.Int(_menuMouse, CursorVar);
            var target = FsmUtil.Int(_menuMouse, "CurrentCursor");
            // If either int is missing, watching stops for this scene instead of retrying each
            // frame.
            if (current == null || target == null) { _menuUntil = -1f; return; }
            // A NewCursor of 0 or less is replaced by the pointer cursor, 1. CurrentCursor is then
            // set to -1 so it no longer matches NewCursor.
            if (current.Value <= 0) current.Value = MenuPointerCursor;
            target.Value = -1; // force a redraw
            if (_log.Value) Core.Log.Msg($"[{Name}] main menu pointer redrawn (cursor {current.Value})");
        }

        private void WatchHiders()
        {
            // Missing FSMs are searched for at most every 0.25 seconds; ones already found are
            // polled every frame.
            bool find = UnityEngine.Time.unscaledTime >= _nextHiderSearch;
            if (find) _nextHiderSearch = UnityEngine.Time.unscaledTime + 0.25f;
            for (int i = 0; i < _menuHiders.Length; i++)
            {
                if (_hiderFsms[i] == null)
                {
                    if (!find) continue;
                    _hiderFsms[i] = FsmUtil.Get(UnityEngine.GameObject.Find(_menuHiders[i].Item1), "FSM");
                    if (_hiderFsms[i] == null) continue;
                }
                var s = _hiderFsms[i].ActiveStateName;
                // Comparing with the last seen name makes a redraw fire once on entering a hider
                // state, not on every frame spent in it.
                if (s == _hiderSeen[i]) continue;
                _hiderSeen[i] = s;
                if (s == _menuHiders[i].Item2) _redraw = true;
            }
        }

        private void Restore(nint ptr, Pending p)
        {
            // Only values still at Crosshair go back to Hidden, so a value the game has changed
            // since is kept.
            _pending.Remove(ptr);
            foreach (var v in p.Values)
            {
                try { if (v.Value == Crosshair) v.Value = Hidden; }
                catch { /* value disposed - the object is gone with its scene */ }
            }
        }

        private void RestoreAll()
        {
            if (_pending.Count == 0) return;
            _tmp.Clear();
            // Keys are copied first because Restore removes each one from _pending.
            foreach (var k in _pending.Keys) _tmp.Add(k);
            foreach (var k in _tmp) Restore(k, _pending[k]);
        }

        /// <summary>
        /// The player counts as free only if all of these hold: the FSM was found, it is in a
        /// movement state, "currently frozen" exists and is false, and the main camera is the
        /// player's.
        /// </summary>
        private bool PlayerFree()
        {
            var player = PlayerFsm();
            if (player == null) return false;
            var active = player.ActiveStateName;
            if (active == null || !PlayerFreeStates.Contains(active)) return false;
            var frozen = player.Variables?.GetFsmBool("currently frozen");
            if (frozen == null || frozen.Value) return false; // null = variable renamed -> be conservative
            var cam = UnityEngine.Camera.main;
            // Another main camera, such as one used in a cutscene, counts as not free.
            return cam != null && cam.gameObject.name == PlayerCamera;
        }

        private Fsm PlayerFsm()
        {
            // Once found, the player FSM is reused. While missing, it is searched for at most once
            // a second.
            if (_playerFsm != null) return _playerFsm;
            if (UnityEngine.Time.unscaledTime < _nextPlayerSearch) return null;
            _nextPlayerSearch = UnityEngine.Time.unscaledTime + 1f; // the player object appears after its scene
            return _playerFsm = FsmUtil.Find(PlayerPath, "FSM")?.Fsm;
        }

        /// <summary>
        /// Keeps enabled SetFsmInt actions that write a constant 0 to "NewCursor" in an FSM named
        /// "FSM" or left unnamed.
        /// </summary>
        private Plan BuildPlan(FsmState state)
        {
            var fsm = state.Fsm;
            var actions = state.Actions;
            if (fsm == null || actions == null) return Nothing;

            System.Collections.Generic.List<SetFsmInt> hides = null;
            foreach (var a in actions)
            {
                if (a == null || !a.Enabled) continue;
                var s = a.TryCast<SetFsmInt>();
                if (s == null) continue;
                if (s.variableName?.Value != CursorVar) continue;
                if (s.fsmName != null && !string.IsNullOrEmpty(s.fsmName.Value) && s.fsmName.Value != "FSM") continue;
                var v = s.setValue;
                // A setValue bound to a named variable is not a constant, so its runtime value is
                // unknown here.
                if (v == null || (v.UseVariable && !string.IsNullOrEmpty(v.Name))) continue; // non-constant
                if (v.Value == Hidden) (hides ?? (hides = new System.Collections.Generic.List<SetFsmInt>())).Add(s);
            }
            // The per-FSM exclusion scan runs only for states that have candidate writes, and its
            // result is cached by FsmExcluded.
            if (hides == null || FsmExcluded(fsm)) return Nothing;
            return new Plan { State = state, Hides = hides };
        }

        /// <summary>
        /// Caches ComputeExcluded per FSM pointer, so each FSM is scanned at most once per scene.
        /// </summary>
        private bool FsmExcluded(Fsm fsm)
        {
            var ptr = fsm.Pointer;
            if (_fsmExcluded.TryGetValue(ptr, out var known)) return known;
            return _fsmExcluded[ptr] = ComputeExcluded(fsm);
        }

        /// <summary>
        /// Excludes the player, the Global Manager and the draft UI, anything under "UI OVERLAY
        /// CAM", and FSMs with no owner or no states. It also excludes an FSM if any enabled action
        /// in any of its states is a listed camera or cursor action, or sends a freeze event.
        /// </summary>
        private static bool ComputeExcluded(Fsm fsm)
        {
            var go = fsm.GameObject;
            if (go == null) return true;
            var owner = go.name;
            if (owner == PlayerObject || owner == GmObject || owner == "DRAFT UI") return true;

            for (var t = go.transform; t != null; t = t.parent)
                if (t.name == "UI OVERLAY CAM") return true;

            var states = fsm.States;
            if (states == null) return true;
            foreach (var st in states)
            {
                if (st?.Actions == null) continue;
                foreach (var a in st.Actions)
                {
                    if (a == null || !a.Enabled) continue;
                    // Matches on the Il2Cpp type's short name, so same-named actions from other
                    // namespaces also match.
                    var type = a.GetIl2CppType().Name;
                    if (ExcludingActions.Contains(type)) return true;
                    if (type == nameof(SendEvent))
                    {
                        var se = a.Cast<SendEvent>();
                        var ev = se.sendEvent?.Name;
                        if (ev == null) continue;
                        if (FreezeEvents.Contains(ev)) return true;
                        if (PlayerOnlyFreezeEvents.Contains(ev) && MaybePlayer(fsm, se.eventTarget)) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Says whether a SendEvent might reach the player. BroadcastAll does, other non-GameObject
        /// target kinds do not, and a GameObject target does if it cannot be resolved or its name
        /// starts with "FPSController".
        /// </summary>
        private static bool MaybePlayer(Fsm fsm, FsmEventTarget et)
        {
            if (et == null) return false;
            if (et.target == FsmEventTarget.EventTarget.BroadcastAll) return true;
            if (et.target != FsmEventTarget.EventTarget.GameObject && et.target != FsmEventTarget.EventTarget.GameObjectFSM)
                return false;
            UnityEngine.GameObject t;
            try { t = fsm.GetOwnerDefaultTarget(et.gameObject); }
            catch { return true; }
            return t == null || t.name.StartsWith("FPSController", System.StringComparison.Ordinal);
        }
    }
}
