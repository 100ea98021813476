/*
 * Shortens the timed steps of the Secret Garden crank sequence just before a PlayMaker state is
 * entered. Each state is classified once from its FSM name, hosting object, that object's parent
 * and the state name, and the result is cached by native pointer until the next scene load. For a
 * matching state, the fixed-time actions of that step are scaled by one over the speed setting
 * through a StateDurations batch, opened with Begin, filled with Scale and closed with Commit.
 * OnUpdate ticks the same instance, and scene loads call RestoreAll on it.
 */
using BluePrinceQoL.Util;
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using MelonLoader;

namespace BluePrinceQoL.Features
{
    /// <summary>Speeds up the Secret Garden lever → gear-rotation sequence (animations, arrows and wait times) by a configurable factor.</summary>
    public class SecretGardenFeature : Feature
    {
        public override string Name => "SecretGarden";
        protected override string Description => "Faster crank sequence in the Secret Garden (gear, arrows and niche turn faster)";

        /// <summary>
        /// Passed as the lower bound to every Scale call in this class.
        /// </summary>
        private const float MinDur = 0.05f;   // keep the events breathing time
        /// <summary>
        /// Higher settings are capped, so a speed of 20 gives a scale of 1/10 = 0.1, not 0.05.
        /// </summary>
        private const float MaxSpeed = 10f;   // sanity cap on the multiplier

        private readonly StateDurations _durations = new StateDurations();
        /// <summary>
        /// Classification cache keyed by the native state pointer, so Classify runs once per state;
        /// None results are cached too, which keeps later entries of unrelated states cheap.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<System.IntPtr, Kind> _kinds = new System.Collections.Generic.Dictionary<System.IntPtr, Kind>();

        private MelonPreferences_Entry<float> _speed;

        protected override void CreatePrefs()
        {
            // With the default of 4, each matched duration is scaled by 1/4 = 0.25. The cap of 10
            // is applied in OnBeforeEnter, not by the preference.
            _speed = Core.Prefs.CreateEntry("SecretGarden_Speed", 4f, "SecretGarden: speed", "How many times faster the Secret Garden crank sequence runs (1 = vanilla, at most 10)");
            // The hook is subscribed once and stays subscribed; the Enabled check inside
            // OnBeforeEnter decides whether it acts.
            FsmHooks.BeforeEnter += OnBeforeEnter;
        }

        public override void OnSceneLoaded(string sceneName)
        {
            // Scaled durations are undone and cached classifications dropped, so entries are not
            // carried over to the new scene's states.
            _durations.RestoreAll();
            _kinds.Clear();
        }

        public override void OnUpdate()
        {
            _durations.Tick();
        }

        /// <summary>
        /// One value per crank step; None marks any state this feature leaves alone.
        /// </summary>
        private enum Kind { None, GearRotate, GearFade, ArrowTurn, NicheWait, NicheTurn }

        private void OnBeforeEnter(FsmState state)
        {
            // OnEnter is called for every entered state before the Enabled check, so
            // StateDurations sees each entry even while the feature is off.
            _durations.OnEnter(state);
            if (!Enabled)
            {
                // While disabled, durations changed earlier are restored on the next state entry
                // instead of waiting for a scene load.
                _durations.RestoreAll();
                return;
            }

            var ptr = state.Pointer;
            if (!_kinds.TryGetValue(ptr, out var kind))
            {
                kind = Classify(state);
                _kinds[ptr] = kind;
            }
            if (kind == Kind.None) return;

            float speedMul = _speed.Value;
            // A setting of 1 is vanilla and lower values would slow the sequence down, so both,
            // like NaN, return before Begin and change nothing.
            if (float.IsNaN(speedMul) || speedMul <= 1f) return;
            // Example: speed 4 gives 0.25, so a 2 second rotation goes to Scale as 2 with factor
            // 0.25 and a 0.05 floor.
            float scale = 1f / System.Math.Min(speedMul, MaxSpeed);

            // Begin must come before the Scale calls and Commit after them; null or disabled
            // actions are skipped.
            _durations.Begin(state);

            foreach (var action in state.Actions)
            {
                if (action == null || !action.Enabled) continue;

                switch (kind)
                {
                    case Kind.GearRotate:
                        // the dotween gear rotations that are not speed-based
                        if (action.TryCast<DotweenRotateTransformTo>() is {} gear && !IsSpeedBased(gear.isSpeedBased))
                            _durations.Scale(gear.duration, scale, MinDur, "gear");
                        // and the waits between / around them
                        else if (action.TryCast<Wait>() is {} wait)
                            _durations.Scale(wait.time, scale, MinDur, "Wait");
                        break;
                    // Camera fades around the gear step use the same factor as the rotations.
                    case Kind.GearFade:
                        if (action.TryCast<CameraFadeOut>() is {} cfo) _durations.Scale(cfo.time, scale, MinDur, "FadeOut");
                        else if (action.TryCast<CameraFadeIn>() is {} cfi) _durations.Scale(cfi.time, scale, MinDur, "FadeIn");
                        break;
                    // Arrows with a set, positive speed value are left alone; only those driven by
                    // their time field are scaled.
                    case Kind.ArrowTurn:
                        // iTweenRotateAdd turning the arrow over a fixed time
                        if (action.TryCast<iTweenRotateAdd>() is {} arrow && (arrow.speed == null || arrow.speed.IsNone || arrow.speed.Value <= 0f))
                            _durations.Scale(arrow.time, scale, MinDur, "arrow");
                        break;
                    // In niche wait states only Wait actions are scaled; other actions run
                    // unchanged.
                    case Kind.NicheWait:
                        if (action.TryCast<Wait>() is {} nicheWait) _durations.Scale(nicheWait.time, scale, MinDur, "Wait");
                        break;
                    case Kind.NicheTurn:
                        // the niche’s own spin
                        if (action.TryCast<DotweenRotateTransformTo>() is {} niche && !IsSpeedBased(niche.isSpeedBased))
                            _durations.Scale(niche.duration, scale, MinDur, "niche");
                        break;
                }
            }

            // Commit closes the batch opened by Begin; a non-null description is logged with the
            // object and state names.
            var desc = _durations.Commit();
            if (desc != null)
                Core.Log.Msg($"[{Name}] {state.Fsm?.GameObject?.name} / {state.Name}: {desc}");
        }

        /// <summary>
        /// A missing or None FsmBool counts as not speed based, so such rotations are scaled.
        /// </summary>
        private static bool IsSpeedBased(FsmBool b) => b != null && !b.IsNone && b.Value;

        /// <summary>
        /// Decides which crank-sequence step this state is. Matched on the hosting object and its parent,
        /// the owning FSM (all three live in state machines named “FSM”), and the state name.
        /// </summary>
        private static Kind Classify(FsmState state)
        {
            var fsm = state.Fsm;
            // Any failed check returns None, which the caller caches for this state.
            if (fsm == null || fsm.Name != "FSM") return Kind.None;
            var go = fsm.GameObject;
            if (go == null) return Kind.None;
            var parentName = go.transform.parent != null ? go.transform.parent.name : null;
            string stateName = state.Name?.Trim();

            switch (go.name)
            {
                case "Fountain Gear 1":
                case "Fountain Gear 2":
                case "Secret Found Gear 3":
                    // Gear 3 must sit under SECRET LEVER and gears 1 and 2 under _GAMEPLAY; the
                    // same names elsewhere are ignored.
                    if (go.name == "Secret Found Gear 3" ? parentName != "SECRET LEVER" : parentName != "_GAMEPLAY") return Kind.None;
                    if (stateName != null && stateName.EndsWith(" 2"))   // the " 2" copy of a state is treated like the original
                        stateName = stateName.Substring(0, stateName.Length - 2);
                    // Example: "Rotate Gear 2" is stripped to "Rotate Gear" and classifies as
                    // GearRotate.
                    switch (stateName)
                    {
                        case "Rotate Gear": return Kind.GearRotate;
                        case "Main Camera Fade Out": case "Arriow Camera Fade In": case "Arrow Camera Fade Out": return Kind.GearFade;
                        default: return Kind.None;
                    }
                case "SH Medium Arrow":
                case "SH Long Arrow":
                case "SH Short Arrow":
                    // Unlike the gears, arrow state names ending in " 2" are rejected here rather
                    // than stripped, so those copies are not sped up.
                    return parentName == "L1 Secret Garden Fountain" && stateName != null && stateName.StartsWith("Rotata by 90") && !stateName.EndsWith(" 2")
                        ? Kind.ArrowTurn : Kind.None;
                case "C Rotating Niche":
                    // The niche only counts when parented to Position 1.
                    if (parentName != "Position 1") return Kind.None;
                    switch (stateName)
                    {
                        case "2.7 Sec Wait": case "State 7": case "Wait": case "1 second Wait": return Kind.NicheWait;
                        case "Face North": case "Face South": case "Face East": case "Face West": return Kind.NicheTurn;
                        default: return Kind.None;
                    }
                default:
                    return Kind.None;
            }
        }
    }
}
