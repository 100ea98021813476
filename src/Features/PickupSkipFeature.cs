/*
 * Shortens item pickups and the item cards by patching PlayMaker FSM states in place each time one
 * is entered. OnBeforeEnter first undoes whatever the previous entry of that state changed, then
 * gets a cached plan and lets Apply disable actions and overwrite float fields, recording every
 * original in a Pending entry. Plans come from per-FSM analysis in GetInfo, which classifies the
 * owner object as a card by its parent and name prefix, or else looks for an item pickup chain by
 * walking click and fly transitions. OnAfterEnter queues a synthetic "click" for card states, and
 * OnUpdate sends queued clicks and finish events one frame later, holding clicks while a
 * player-freeze delay is still running. A scene load restores every patch and empties all caches.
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
    /// <summary>
    /// Skips item-pickup animations and the "You found" card wait screen.
    ///
    /// Each FSM state is analysed once into a plan: presentation actions to disable, and waits
    /// and delays to shorten. The changes are undone when the state is entered again or the
    /// scene changes.
    /// </summary>
    public class PickupSkipFeature : Feature
    {
        #region Config

        private MelonPreferences_Entry<bool> _skipCards;
        private MelonPreferences_Entry<bool> _skipExtraCards;
        private MelonPreferences_Entry<bool> _skipShopCards;
        private MelonPreferences_Entry<float> _cardExitSpeed;
        private MelonPreferences_Entry<string> _unfreezeKeyPref;
        /// <summary>
        /// Parsed once from _unfreezeKeyPref in CreatePrefs; a name Enum.TryParse cannot read
        /// becomes KeyCode.None, which OnUpdate treats as disabled.
        /// </summary>
        private KeyCode _unfreezeKey;

        public override string Name => "PickupSkip";
        protected override string Description =>
            "Skip item pickup animations and the 'You Found ...' cards (item still granted normally)";

        protected override void CreatePrefs()
        {
            _skipCards = Core.Prefs.CreateEntry(Name + "_SkipFoundCards", true,
                "PickupSkip: skip 'You Found' cards",
                "Auto-dismiss the 'You Found X' / 'You assembled X' item cards"
                + " (item info text is not shown).");
            _skipShopCards = Core.Prefs.CreateEntry(Name + "_SkipShopCards", true,
                "PickupSkip: skip shop cards",
                "Auto-dismiss the 'You Bought X' cards in shops.");
            _skipExtraCards = Core.Prefs.CreateEntry(Name + "_SkipDigShopCards", false,
                "PickupSkip: skip dig cards",
                "Also auto-dismiss 'You Dug Up X' cards; the Dig Engine gets the same click,"
                + " so dug keys/coins/gems arrive at once (less tested)."
                + " Pref name kept for old configs.");
            _cardExitSpeed = Core.Prefs.CreateEntry(Name + "_CardExitSpeed", 4f,
                "PickupSkip: card exit speed",
                "For cards that are not skipped (e.g. 'You Dug Up' with SkipDigShopCards off):"
                + " how many times faster the card slides off the screen after you click it"
                + " (1 = vanilla 1 s, at most 10). The card still waits for your click.");
            _unfreezeKeyPref = Core.Prefs.CreateEntry(Name + "_UnfreezeKey", "F9",
                "PickupSkip: emergency unfreeze key",
                "Sends the player the same 'UnFreeze' a closing card sends, in case a skip"
                + " leaves you unable to move. 'None' disables.");
            if (!Enum.TryParse(_unfreezeKeyPref.Value, true, out _unfreezeKey))
                _unfreezeKey = KeyCode.None;

            // The handlers fire for every FSM state entry and check Enabled themselves, so turning
            // the feature off does not unsubscribe them.
            FsmHooks.BeforeEnter += OnBeforeEnter;
            FsmHooks.AfterEnter += OnAfterEnter;
        }

        public override void OnSceneLoaded(string sceneName)
        {
            // Restore runs before the caches are cleared because the pending entries hold the
            // action and float references that must be put back; Restore also removes each key
            // from _pending, which is why _pending is not cleared here.
            RestoreAll();
            _clicks.Clear();
            _finishes.Clear();
            _plans.Clear();
            _fsms.Clear();
            _holdClicksUntil = 0f;
        }

        // Sends the queued finish events and card clicks a frame after they were queued. Due
        // entries are taken out first: a send re-enters the state hooks that fill these lists.
        public override void OnUpdate()
        {
            if (_unfreezeKey != KeyCode.None && Input.GetKeyDown(_unfreezeKey))
                Unfreeze();

            int frame = Time.frameCount;
            if (_finishes.Count > 0)
            {
                // Item4 < frame means the entry was queued in an earlier frame, so an entry queued
                // during frame 100 is sent in frame 101's update at the earliest.
                var due = _finishes.FindAll(e => e.Item4 < frame);
                _finishes.RemoveAll(e => e.Item4 < frame);
                // An event is only sent if the FSM is still in the state that queued it, so it
                // cannot fire into some unrelated later state.
                foreach (var (state, fsm, ev, _) in due)
                    if (InState(fsm, state))
                        fsm.Event(ev);
            }

            if (_clicks.Count > 0)
            {
                // A delayed Freeze not landed yet: the card waits, until its give-up time.
                bool held = Time.time < _holdClicksUntil;
                float now = Time.unscaledTime;
                // When clicks are held, only entries past their 10 s give-up are taken out, and
                // those are logged and dropped below rather than clicked; e.g. a click queued at
                // unscaled time 5 during a hold lasting until time 20 is dropped at time 15 and
                // left for the player.
                var due = _clicks.FindAll(e => e.Item3 < frame && (!held || now > e.Item4));
                _clicks.RemoveAll(e => e.Item3 < frame && (!held || now > e.Item4));
                foreach (var (state, fsm, _, _) in due)
                {
                    if (!InState(fsm, state))
                        continue;
                    if (held)
                    {
                        if (!_warnedStuck)
                            Core.Log.Warning($"[{Name}] card '{fsm.GameObject?.name}' was not auto-clicked"
                                + " (player freeze still pending); click it to go on");
                        // The warning is logged at most once.
                        _warnedStuck = true;
                        continue;
                    }
                    fsm.Event("click");
                }
            }
        }

        /// <summary>
        /// Compares native pointers, the same key the plan and pending dictionaries use, rather
        /// than wrapper references.
        /// </summary>
        private static bool InState(Fsm fsm, FsmState state)
            => fsm?.ActiveState != null && fsm.ActiveState.Pointer == state.Pointer;

        #endregion

        #region Hooks

        /// <summary>
        /// Keyed by state pointer; states with nothing to patch store Nothing, so each state is
        /// analysed only once per scene.
        /// </summary>
        private readonly Dictionary<nint, Plan> _plans = new();
        /// <summary>
        /// Per-FSM analysis keyed by FSM pointer, shared by all states of that FSM.
        /// </summary>
        private readonly Dictionary<nint, FsmInfo> _fsms = new();
        /// <summary>
        /// State pointer to the originals changed on its last entry, restored on its next entry, on
        /// disable or on scene load.
        /// </summary>
        private readonly Dictionary<nint, Pending> _pending = new();
        /// <summary>
        /// Scratch copy of the _pending keys, needed because Restore removes entries from _pending
        /// while RestoreAll loops over them.
        /// </summary>
        private readonly List<nint> _toRestore = new();

        /// <summary>
        /// State, FSM, frame queued, and unscaled time after which a held click is dropped.
        /// </summary>
        private readonly List<(FsmState, Fsm, int, float)> _clicks = new();
        /// <summary>
        /// State, FSM, event name, and frame queued.
        /// </summary>
        private readonly List<(FsmState, Fsm, string, int)> _finishes = new();
        private float _holdClicksUntil;
        private bool _warnedStuck, _warnedPlan;
        private bool _loggedItem, _loggedCard;

        /// <summary>
        /// The shop and dig toggles only count when the main card toggle is on too; with _skipCards
        /// off, every category returns false.
        /// </summary>
        private bool CatEnabled(int cat)
            => cat switch
            {
                CatShop => _skipCards.Value && _skipShopCards.Value,
                CatMain => _skipCards.Value,
                CatExtra => _skipCards.Value && _skipExtraCards.Value,
                _ => false
            };

        private void OnBeforeEnter(FsmState state)
        {
            var ptr = state.Pointer;

            // Restoring before Apply makes Apply record the game's own values rather than values
            // this class had already patched.
            if (_pending.Count > 0 && _pending.TryGetValue(ptr, out var p))
                Restore(ptr, p);

            // When disabled, all patches are undone and queued events dropped, but cached plans
            // stay for when it is enabled again.
            if (!Enabled)
            {
                if (_pending.Count > 0)
                    RestoreAll();
                _clicks.Clear();
                _finishes.Clear();
                return;
            }

            if (!_plans.TryGetValue(ptr, out var plan))
            {
                // A state whose analysis throws is cached as Nothing, so it plays normally and is
                // not analysed again.
                try
                {
                    plan = BuildPlan(state);
                }
                catch (Exception ex)
                {
                    plan = Nothing;
                    if (!_warnedPlan)
                        Core.Log.Warning($"[{Name}] could not analyse state '{state.Name}': {ex.Message}");
                    _warnedPlan = true;
                }
                _plans[ptr] = plan;
            }

            if (plan == Nothing)
                return;

            Apply(ptr, state, plan);
        }

        private void OnAfterEnter(FsmState state)
        {
            if (!Enabled)
                return;
            if (!_plans.TryGetValue(state.Pointer, out var plan))
                return;

            // Card states auto-click by their card category; DigClick states of the dig engine
            // follow the dig toggle.
            bool click = plan.Click ? CatEnabled(plan.CardCat) : plan.DigClick && CatEnabled(CatExtra);
            if (!click) return;
            _clicks.Add((state, state.Fsm, Time.frameCount, Time.unscaledTime + 10f));
        }

        private void Unfreeze()
        {
            // Looks the player's FSM up again on every key press; a missing player object only
            // logs a warning.
            var player = FsmUtil.Get(GameObject.Find(PlayerPath), "FSM");
            if (player == null)
            {
                Core.Log.Warning($"[{Name}] unfreeze: '{PlayerPath}' FSM not found");
                return;
            }
            Core.Log.Msg($"[{Name}] unfreeze requested (player FSM was in '{player.ActiveStateName}')");
            player.SendEvent("UnFreeze");
        }

        private const string PlayerPath = "__SYSTEM/FPS Home/FPSController - Prince";
        /// <summary>
        /// Card objects are recognised by being direct children of an object with exactly this
        /// name.
        /// </summary>
        private const string CardParent = "You Found Text";

        /// <summary>
        /// Matched against the start of the card object's name, case-insensitively, after leading
        /// quotes and spaces are trimmed.
        /// </summary>
        private static readonly string[] MainCardPrefixes =
            { "You Found", "You assembled", "You Picked Up" };

        private static readonly string[] ExtraCardPrefixes =
            { "You Dug Up" };

        private static readonly string[] ShopCardPrefixes =
            { "You Bought" };

        // Events that freeze the player.
        private static readonly HashSet<string> FreezeEvents = new()
        {
            "Freeze", "QuickFreeze", "InvisFreeze", "Freeze No Retract",
            "PumpFreeze", "Camfreeze", "disablemove"
        };

        private static readonly Plan Nothing = new();
        /// <summary>
        /// Categories are compared by value: where one state activates several cards, the highest
        /// wins, so shop beats dig and dig beats found.
        /// </summary>
        private const int CatNone = 0, CatMain = 1, CatExtra = 2, CatShop = 3;
        /// <summary>
        /// Card waits are cut to this tiny positive time rather than zero.
        /// </summary>
        private const float CardWait = 0.001f;

        private sealed class Plan
        {
            public FsmState State;
            public List<FsmStateAction> Disable;
            public List<(FsmStateAction, string)> Finish;
            public List<FsmFloat> ShortWaits;     // cat > 0: bookkeeping Waits -> tiny
            public List<iTweenScaleTo> Snap;      // item: instant toast close
            public List<FsmFloat> ZeroDelays;     // item: despawn / fly delays -> 0
            public List<(FsmFloat f, int cat)> FreezeZero; // player-freeze delay per its card category
            public List<FsmFloat> FreezeHold;     // freeze delay left as is -> clicks held meanwhile

            public int CardCat;                   // cat > 0: found/extra/shop
            public bool Click;
            // item chain
            public bool Item;
            // dig card
            public List<FsmFloat> DigWaits;
            public bool DigClick;
            public List<FsmFloat> ExitTweens;     // card exit tweens -> sped up
        }

        /// <summary>
        /// Creates the plan on first need, so a state that gathers nothing stays null and becomes
        /// Nothing.
        /// </summary>
        private static Plan PlanFor(ref Plan plan, FsmState state)
            => plan ??= new Plan { State = state };

        /// <summary>
        /// Makes up to three passes: shortening and disabling actions in card and item-chain
        /// states, checking every state for delayed freezes, and finding dig-engine roles in FSMs
        /// that are neither cards nor item chains.
        /// </summary>
        private Plan BuildPlan(FsmState state)
        {
            var fsm = state.Fsm;
            if (fsm == null)
                return Nothing;
            var info = GetInfo(fsm);
            var actions = state.Actions;
            if (actions == null)
                return Nothing;

            Plan plan = null;

            bool item = info.ItemChain != null && info.ItemChain.Contains(state.Name);
            if (item || info.CardCat > 0)
            {
                foreach (var action in actions)
                {
                    if (action == null || !action.Enabled) continue;
                    var tn = TypeName(action);

                    // In card FSMs, constant Waits are shortened, not disabled, so the state still
                    // finishes through its own Wait; Waits backed by a named variable are left
                    // alone.
                    if (info.CardCat > 0 && tn == "Wait")
                    {
                        var wait = action.Cast<Wait>().time;
                        if (IsConst(wait) && wait.Value > CardWait)
                            (PlanFor(ref plan, state).ShortWaits ??= new()).Add(wait);
                        continue;
                    }

                    // Disabling a presentation action stops it from sending its finish event, so
                    // that event name is recorded for Apply to send itself; in item states this is
                    // also where Waits are disabled.
                    if (IsPresentation(tn))
                    {
                        (PlanFor(ref plan, state).Disable ??= new()).Add(action);

                        var name = FinishEventName(action);
                        if (name != null)
                            (PlanFor(ref plan, state).Finish ??= new()).Add((action, name));

                        // The scale tween is disabled, but SnapScale sets its target straight to
                        // the final scale.
                        if (item && tn == "iTweenScaleTo")
                            (PlanFor(ref plan, state).Snap ??= new()).Add(action.Cast<iTweenScaleTo>());
                        continue;
                    }

                    if (item)
                    {
                        if (tn == "PmtDeSpawn")
                        {
                            var f = action.Cast<PmtDeSpawn>().delay;
                            if (IsConst(f) && f.Value > 0f)
                                (PlanFor(ref plan, state).ZeroDelays ??= new()).Add(f);
                            continue;
                        }
                        if (tn == "SendEvent")
                        {
                            var se = action.Cast<SendEvent>();
                            // Only delays on "fly" sends are zeroed; other delayed sends are kept.
                            if (se.sendEvent?.Name == "fly" && IsConst(se.delay) && se.delay.Value > 0f)
                                (PlanFor(ref plan, state).ZeroDelays ??= new()).Add(se.delay);
                            continue;
                        }
                    }
                }

                if (item)
                    PlanFor(ref plan, state).Item = true;

                // States entered by a "click" transition hold the card's exit tweens; their times
                // are shortened only when the card is not being skipped.
                if (info.CardCat > 0 && info.ClickTargets != null && info.ClickTargets.Contains(state.Name))
                {
                    foreach (var action in actions)
                    {
                        if (action == null || !action.Enabled) continue;
                        // Takes the time of a move tween first, otherwise of a scale tween; other
                        // actions give null and IsConst rejects them.
                        var t = action.TryCast<iTweenMoveTo>()?.time ?? action.TryCast<iTweenScaleTo>()?.time;
                        if (IsConst(t) && t.Value > 0f)
                            (PlanFor(ref plan, state).ExitTweens ??= new()).Add(t);
                    }
                }

                if (info.CardCat > 0)
                {
                    PlanFor(ref plan, state).CardCat = info.CardCat;
                    // Click is what makes OnAfterEnter queue a click for this state.
                    foreach (var tr in state.Transitions)
                        if (tr?.EventName == "click") { PlanFor(ref plan, state).Click = true; break; }
                }
            }
            // player-freeze delay, by the card's category where it can be read; held when no
            // card was detected.
            List<FsmFloat> freeze = null;
            int fcat = CatNone;
            // Runs for every state, card or not, to find freeze sends with a positive delay and
            // the highest card category the same state activates.
            foreach (var action in actions)
            {
                if (action == null || !action.Enabled) continue;
                var send = action.TryCast<SendEvent>();
                if (send != null)
                {
                    var ev = send.sendEvent?.Name;
                    if (ev != null && FreezeEvents.Contains(ev)
                        && send.delay != null && !send.delay.IsNone && send.delay.Value > 0f)
                        (freeze ??= new()).Add(send.delay);
                }
                else
                {
                    var ag = action.TryCast<ActivateGameObject>();
                    if (ag != null && ag.activate != null && ag.activate.Value)
                    {
                        int c = CardCategory(Target(fsm, ag.gameObject));
                        if (c > fcat) fcat = c;
                    }
                }
            }
            if (freeze != null)
                foreach (var f in freeze)
                {
                    // A constant delay with a known card category can be zeroed if that category
                    // is skipped; a variable-backed delay, or one in a state that opens no card,
                    // is held instead.
                    if (fcat > CatNone && IsConst(f))
                        (PlanFor(ref plan, state).FreezeZero ??= new())
                            .Add((f, fcat));
                    else
                        (PlanFor(ref plan, state).FreezeHold ??= new())
                            .Add(f);
                }
            // Dig roles are computed at most once per FSM, the first time one of its states
            // activates a dig card; an empty result is cached too, since only null means not yet
            // computed.
            if (info.CardCat == CatNone && info.ItemChain == null)
            {
                if (fcat == CatExtra)
                    info.DigRoles ??= DigRoles(fsm);
                if (info.DigRoles != null && info.DigRoles.TryGetValue(state.Name, out int r))
                {
                    // The click-waiting state is auto-clicked; the card-opening and after-click
                    // states get their constant Waits shortened to CardWait.
                    if (r == DigClickState)
                    {
                        PlanFor(ref plan, state).DigClick = true;
                    }
                    else
                    {
                        foreach (var action in actions)
                        {
                            if (action?.TryCast<Wait>() is not { } w) continue;
                            if (!action.Enabled) continue;
                            if (IsConst(w.time) && w.time.Value > CardWait)
                                (PlanFor(ref plan, state).DigWaits ??= new())
                                    .Add(w.time);
                        }
                    }
                }
            }

            return plan ?? Nothing;
        }

        #endregion

        #region Apply / restore

        // -- pending enable/disable
        private Pending Pend(ref FsmState state, ref Pending p)
            => p ??= new Pending { State = state };

        // -- patch FSM data in place; undone when the state is entered again (or the scene ends)
        private void Apply(nint ptr, FsmState state, Plan plan)
        {
            FsmState st = state;
            Pending pend = null;

            // Item plans apply whenever the feature is enabled; card plans only when their
            // category's toggle is on.
            bool active = plan.Item
                || (plan.CardCat > 0 && CatEnabled(plan.CardCat));
            if (active)
            {
                // Snapping has to come before the disabling below, as SnapScale is skipped for
                // tweens that are already disabled.
                if (plan.Snap != null)
                    foreach (var tw in plan.Snap)
                        if (tw.Enabled) SnapScale(st.Fsm, tw);

                if (plan.Disable != null)
                    foreach (var a in plan.Disable)
                        if (a.Enabled)
                        {
                            // Only actions that were enabled are recorded, so Restore never
                            // enables an action the game had turned off itself.
                            a.Enabled = false;
                            Pend(ref st, ref pend).Actions.Add(a);
                        }

                // At most one finish event is queued per entry, and only from an action this entry
                // actually disabled.
                if (plan.Finish != null && pend != null)
                    foreach (var (act, name) in plan.Finish)
                        if (pend.Actions.Contains(act))
                        {
                            _finishes.Add((st, st.Fsm, name, Time.frameCount));
                            break;
                        }

                // Values already at or below CardWait are neither recorded nor changed.
                if (plan.ShortWaits != null)
                    foreach (var f in plan.ShortWaits)
                        if (f.Value > CardWait)
                        {
                            Pend(ref st, ref pend)
                                .Floats.Add((f, f.Value));
                            f.Value = CardWait;
                        }

                if (plan.ZeroDelays != null)
                    foreach (var f in plan.ZeroDelays)
                        if (f.Value > 0f)
                        {
                            Pend(ref st, ref pend)
                                .Floats.Add((f, f.Value));
                            f.Value = 0f;
                        }

                if (plan.Item && !_loggedItem)
                {
                    _loggedItem = true;
                    Core.Log.Msg($"[{Name}] skipping pickup animation ({st.Fsm?.GameObject?.name} / {st.Name})");
                }
                if (plan.CardCat > 0 && !_loggedCard)
                {
                    _loggedCard = true;
                    Core.Log.Msg($"[{Name}] auto-dismissing card ({st.Fsm?.GameObject?.name})");
                }
            }

            // Example: speed 4 turns a 1 s exit tween into 0.25 s; speed 20 is capped to 10,
            // giving 0.1 s; a 0.3 s tween at 10 gives 0.03 s, raised to the 0.05 s floor; NaN or a
            // speed of 1 or less changes nothing.
            if (plan.ExitTweens != null && !active)
            {
                float mul = _cardExitSpeed.Value;
                if (!float.IsNaN(mul) && mul > 1f)
                {
                    float scale = 1f / Math.Min(mul, 10f);
                    foreach (var f in plan.ExitTweens)
                        if (f.Value > 0f)
                        {
                            Pend(ref st, ref pend)
                                .Floats.Add((f, f.Value));
                            f.Value = Math.Max(f.Value * scale, 0.05f);
                        }
                }
            }

            // With the category skipped, the freeze delay is zeroed so the freeze lands at once;
            // otherwise the delay is kept and auto-clicks are held for it.
            if (plan.FreezeZero != null)
                foreach (var (f, cat) in plan.FreezeZero)
                {
                    if (f.Value <= 0f) continue;
                    if (CatEnabled(cat))
                    {
                        Pend(ref st, ref pend)
                            .Floats.Add((f, f.Value));
                        f.Value = 0f;
                    }
                    else
                    {
                        Hold(f.Value);
                    }
                }
            // Delays that could not be tied to a card category are never changed, only waited out.
            if (plan.FreezeHold != null)
                foreach (var f in plan.FreezeHold)
                        Hold(f.Value);

            // Dig waits are shortened only when the dig toggle is on, even though the roles are
            // found regardless.
            if (plan.DigWaits != null && CatEnabled(CatExtra))
                foreach (var f in plan.DigWaits)
                    if (f.Value > CardWait)
                    {
                        Pend(ref st, ref pend)
                            .Floats.Add((f, f.Value));
                        f.Value = CardWait;
                    }

            // A pending entry is stored only if this entry changed something.
            if (pend != null)
                _pending[ptr] = pend;
        }

        /// <summary>
        /// Moves the click hold forward to cover a freeze delay plus 0.15 s; e.g. at Time.time 10
        /// with delay 0.5 clicks are held until 10.65, and Math.Max keeps a later, shorter delay
        /// from cutting an earlier hold short.
        /// </summary>
        private void Hold(float delay)
        {
            if (delay <= 0f) return;
            _holdClicksUntil = Math.Max(_holdClicksUntil, Time.time + delay + 0.15f);
        }

        private void Restore(nint ptr, Pending p)
        {
            // Removed first so RestoreAll and repeated entries never restore the same entry twice.
            _pending.Remove(ptr);
            foreach (var a in p.Actions)
            {
                // A failing set is ignored so the remaining actions and floats still get restored.
                try { a.Enabled = true; } catch { }
            }
            foreach (var (f, v) in p.Floats)
            {
                try { f.Value = v; } catch { }
            }
        }

        private void RestoreAll()
        {
            _toRestore.Clear();
            _toRestore.AddRange(_pending.Keys);
            foreach (var k in _toRestore)
                Restore(k, _pending[k]);
        }

        // -- static helpers
        private static void SnapScale(Fsm fsm, iTweenScaleTo tw)
        {
            // Looping tweens are left untouched, as there is no single final scale to jump to.
            if (tw.loopType != Il2Cpp.iTween.LoopType.none) return;

            var target = Target(fsm, tw.gameObject);
            if (target == null) return;

            // The target scale is vectorScale added to transformScale's object scale, or
            // vectorScale alone; e.g. vectorScale (1,1,1) with no transformScale gives (1,1,1),
            // and a missing vectorScale counts as zero.
            var by = (tw.vectorScale == null || tw.vectorScale.IsNone) ? Vector3.zero : tw.vectorScale.Value;
            var from = (tw.transformScale != null && !tw.transformScale.IsNone)
                ? tw.transformScale.Value
                : null;

            target.transform.localScale = from != null
                ? from.transform.localScale + by
                : by;
        }

        /// <summary>
        /// Resolves a PlayMaker owner option: UseOwner gives the FSM's own object, otherwise the
        /// object stored in the option.
        /// </summary>
        private static GameObject Target(Fsm fsm, FsmOwnerDefault od)
        {
            if (od == null) return null;
            if (od.OwnerOption == OwnerDefaultOption.UseOwner)
                return fsm?.GameObject;
            return od.GameObject?.Value;
        }

        #endregion

        #region Build-time analysis (runs once per state)

        // cards
        private FsmInfo GetInfo(Fsm fsm)
        {
            // The info is stored before its fields are filled, so the cache holds it even if the
            // analysis below throws.
            var key = fsm.Pointer;
            if (_fsms.TryGetValue(key, out var info))
                return info;

            info = new FsmInfo { Fsm = fsm };
            _fsms[key] = info;

            info.CardCat = CardCategory(fsm.GameObject);
            // Non-card FSMs are checked for an item chain instead; a card FSM never gets one.
            if (info.CardCat == CatNone)
            {
                info.ItemChain = ItemChain(fsm);
                return info;
            }

            // Collects every state reached through a "click" transition anywhere in the card FSM.
            info.ClickTargets = new();
            foreach (var fsmState in fsm.States)
            {
                if (fsmState?.Transitions == null) continue;
                foreach (var tr in fsmState.Transitions)
                    if (tr?.EventName == "click" && !string.IsNullOrEmpty(tr.ToState))
                        info.ClickTargets.Add(tr.ToState);
            }

            return info;
        }

        private static int CardCategory(GameObject go)
        {
            if (go == null) return CatNone;
            var parent = go.transform.parent;
            if (parent == null || parent.name != CardParent) return CatNone;

            // E.g. "'You Found a Key" is trimmed to "You Found a Key" and returns CatMain;
            // prefixes are tried main, then dig, then shop.
            var name = go.name.TrimStart('\'', ' ');
            foreach (var p in MainCardPrefixes)
                if (name.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                    return CatMain;
            foreach (var p in ExtraCardPrefixes)
                if (name.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                    return CatExtra;
            foreach (var p in ShopCardPrefixes)
                if (name.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                    return CatShop;
            return CatNone;
        }

        // Dig card roles by behaviour: state -> 1 opens the card, 2 waits for the click,
        // 3 only waits after the click.
        private static Dictionary<string, int> DigRoles(Fsm fsm)
        {
            // Never returns null, so an FSM with no dig pattern caches an empty map and is not
            // scanned again.
            var roles = new Dictionary<string, int>();
            if (fsm.States == null)
                return roles;

            foreach (var s in fsm.States)
            {
                if (s?.Actions == null) continue;
                // The pattern is a state opening a dig card, FINISHED to a state that only polls
                // for a click, then click to a state that only waits; the third state is optional.
                if (OpensCardCat(fsm, s) != CatExtra) continue;

                var wait = StateOn(fsm, s, "FINISHED");
                if (!PollsClick(wait)) continue;

                roles[s.Name] = DigResult;
                roles[wait.Name] = DigClickState;
                var after = StateOn(fsm, wait, "click");
                if (OnlyWaits(after))
                    roles[after.Name] = DigGrantWait;
            }
            return roles;
        }

        /// <summary>
        /// Returns the highest category among cards this state switches on through enabled
        /// ActivateGameObject actions.
        /// </summary>
        private static int OpensCardCat(Fsm fsm, FsmState s)
        {
            int cat = CatNone;
            foreach (var action in s.Actions)
            {
                if (action?.TryCast<ActivateGameObject>() is not { } ag) continue;
                if (!ag.Enabled || ag.activate == null || !ag.activate.Value) continue;
                int c = CardCategory(Target(fsm, ag.gameObject));
                if (c > cat) cat = c;
            }
            return cat;
        }

        /// <summary>
        /// Follows the first transition on the given event to the state it names; null if there is
        /// none.
        /// </summary>
        private static FsmState StateOn(Fsm fsm, FsmState s, string ev)
        {
            if (s?.Transitions == null) return null;
            foreach (var tr in s.Transitions)
                if (tr != null && tr.EventName == ev && !string.IsNullOrEmpty(tr.ToState))
                    return fsm.GetState(tr.ToState);
            return null;
        }

        /// <summary>
        /// Every transition must be "click", every enabled action must read input
        /// (GetMouseButtonDown or a Rewired action), and at least one must.
        /// </summary>
        private static bool PollsClick(FsmState s)
        {
            if (s?.Actions == null || s.Transitions == null || s.Transitions.Length == 0)
                return false;
            foreach (var tr in s.Transitions)
                if (tr == null || tr.EventName != "click")
                    return false;
            bool hasRead = false;
            foreach (var a in s.Actions)
            {
                if (a == null || !a.Enabled) continue;
                string tn = TypeName(a);
                if (tn == "GetMouseButtonDown" || tn.StartsWith("Rewired", StringComparison.Ordinal))
                    hasRead = true;
                else
                    return false;
            }
            return hasRead;
        }

        /// <summary>
        /// Every transition must be FINISHED, every enabled action must be a Wait, and there must
        /// be at least one Wait.
        /// </summary>
        private static bool OnlyWaits(FsmState s)
        {
            if (s?.Actions == null || s.Transitions == null || s.Transitions.Length == 0)
                return false;
            foreach (var tr in s.Transitions)
                if (tr == null || tr.EventName != "FINISHED")
                    return false;
            bool hasWait = false;
            foreach (var a in s.Actions)
            {
                if (a == null || !a.Enabled) continue;
                if (a.TryCast<Wait>() == null)
                    return false;
                hasWait = true;
            }
            return hasWait;
        }

        // item 
        private static HashSet<string> ItemChain(Fsm fsm)
        {
            // Seeds the walk with the targets of every "click" and "fly" transition in the FSM,
            // then follows all outgoing transitions except hover ones, breadth-first.
            var states = fsm.States;
            if (states == null)
                return null;

            var byName = new Dictionary<string, FsmState>();
            var queue = new Queue<string>();

            foreach (var s in states)
            {
                if (s == null) continue;
                byName[s.Name] = s;
                foreach (var tr in s.Transitions)
                {
                    if (tr == null) continue;
                    if (tr.EventName != "click" && tr.EventName != "fly") continue;
                    if (string.IsNullOrEmpty(tr.ToState)) continue;
                    queue.Enqueue(tr.ToState);
                }
            }

            if (queue.Count == 0)
                return null;

            var chain = new HashSet<string>();
            bool hasSpawn = false;

            while (queue.Count > 0)
            {
                var name = queue.Dequeue();
                if (chain.Contains(name)) continue;
                if (!byName.TryGetValue(name, out var s)) continue;

                bool notItem = false;
                foreach (var action in s.Actions)
                {
                    if (action == null) continue;
                    var tn = TypeName(action);

                    // A state with a mouse-pick action, even a disabled one, is left out of the
                    // chain and not followed further.
                    if (tn == "MousePickEvent")
                    {
                        notItem = true;
                        break;
                    }

                    // A camera fade in any reached state, enabled or not, rejects the whole FSM.
                    if (tn == "CameraFadeOut" || tn == "CameraFadeIn")
                        return null;

                    if (!action.Enabled) continue;
                    if (tn == "PmtDeSpawn")
                    {
                        hasSpawn = true;
                        continue;
                    }
                    if (tn == "SendEvent")
                    {
                        var ev = action.Cast<SendEvent>().sendEvent?.Name;
                        // Counts as a grant if the sent event name contains "pickup" in any case,
                        // or is exactly "Add Coins".
                        if (ev != null && (ev.IndexOf("pickup", StringComparison.OrdinalIgnoreCase) >= 0
                            || ev == "Add Coins"))
                        {
                            hasSpawn = true;
                        }
                        continue;
                    }
                }

                if (notItem) continue;

                chain.Add(name);
                foreach (var tr in s.Transitions)
                {
                    if (tr == null) continue;
                    if (tr.EventName == "hov" || tr.EventName == "hovoff") continue;
                    if (string.IsNullOrEmpty(tr.ToState)) continue;
                    queue.Enqueue(tr.ToState);
                }
            }

            // Without at least one despawn or grant action in a reached state, the FSM is not
            // treated as an item pickup.
            return hasSpawn && chain.Count > 0 ? chain : null;
        }

        #endregion

        #region Card detection

        // types and event fields
        private static bool IsPresentation(string tn)
            => tn == "Wait" || tn.StartsWith("iTween", StringComparison.Ordinal)
               || tn.StartsWith("Dotween", StringComparison.Ordinal);

        /// <summary>
        /// A float counts as constant unless it is bound to a named variable; patching a
        /// variable-backed value would also change the variable elsewhere.
        /// </summary>
        private static bool IsConst(FsmFloat f)
            => f != null && (!f.UseVariable || string.IsNullOrEmpty(f.Name));

        private static string TypeName(FsmStateAction a)
            => a.GetIl2CppType().Name;

        private static readonly string[] FinishFields = { "finishEvent", "finishedEvent" };

        /// <summary>
        /// Reads the first of these fields present on the action's Il2Cpp type, public or not, and
        /// returns its event name if it is set and non-empty.
        /// </summary>
        private static string FinishEventName(FsmStateAction a)
        {
            var t = a.GetIl2CppType();
            foreach (var f in FinishFields)
            {
                var fi = t.GetField(f,
                    Il2CppSystem.Reflection.BindingFlags.Instance
                    | Il2CppSystem.Reflection.BindingFlags.Public
                    | Il2CppSystem.Reflection.BindingFlags.NonPublic);
                if (fi == null) continue;
                var ev = fi.GetValue(a)?.TryCast<FsmEvent>();
                if (ev != null && !string.IsNullOrEmpty(ev.Name))
                    return ev.Name;
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Originals from one entry of one state: actions to enable again and floats with the
        /// values to write back.
        /// </summary>
        private sealed class Pending
        {
            public FsmState State;
            public readonly List<FsmStateAction> Actions = new();
            public readonly List<(FsmFloat f, float v)> Floats = new();
        }

        private sealed class FsmInfo
        {
            public Fsm Fsm;
            public HashSet<string> ItemChain;
            public int CardCat; // 0 none, 1 found, 2 extra, 3 shop

            /// <summary>
            /// Null until a state of this FSM first opens a dig card; after that, state name to
            /// role.
            /// </summary>
            public Dictionary<string, int> DigRoles;
            public HashSet<string> ClickTargets;
        }

        /// <summary>
        /// Role values stored in DigRoles; only DigClickState is checked by name in BuildPlan.
        /// </summary>
        private const int DigResult = 1;
        private const int DigClickState = 2;
        private const int DigGrantWait = 3;
    }
}
