/*
 * Suppresses the Security room's first-visit video and shortens the camera fades around it, using
 * PlayMaker state-entry hooks plus a per-frame check. Before the room check state runs, the global
 * persistent visited flag is set so the first-visit scene is not chosen. If the video state is
 * still entered, its FSM and time are recorded, and a later OnUpdate forces it into the return
 * state. Fields carry this between calls: the trigger's warp frame, the video entry frame and
 * time, and a flag telling the next return-state entry to shorten its fade-in.
 */
using BluePrinceQoL.Util;
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using UnityEngine;

namespace BluePrinceQoL.Features
{
    /// <summary>Skips the one-time Security room video by marking the room as already visited, and shortens the fades around it.</summary>
    public class SecurityVideoFeature : Feature
    {
        public override string Name => "SecurityVideo";
        protected override string Description => "Skip the video the first time you enter the Security room";
        protected override bool DefaultEnabled => false;

        private const string VideoCam = "VIDEO CAM";
        private const string VideoState = "Security Vid";
        private const string ReturnState = "State 7";
        private const string Trigger = "Enter Trigger - scene";
        private const string TriggerFadeState = "State 5";
        private const string GlobalPersistent = "Global Persitent Manager";
        private const string Flag = "securitydrafted";
        private const string TriggerWarpState = "State 8";
        /// <summary>
        /// Seconds to wait in the video state for the trigger's warp before forcing the return
        /// anyway.
        /// </summary>
        private const float WarpTimeout = 2f;
        /// <summary>
        /// Fade targets for Shorten; the fade out belongs to the trigger's state, the fade in to
        /// the return state.
        /// </summary>
        private const float FadeOut = 0.2f;
        private const float FadeIn = 0.5f;

        /// <summary>
        /// Set by OnAfterEnter when the video starts and cleared by OnUpdate after its single
        /// check.
        /// </summary>
        private Fsm _skipFsm;
        private FsmState _skipState;
        private int _skipFrame;
        /// <summary>
        /// -1 means no recent warp of the trigger has been seen.
        /// </summary>
        private int _warpFrame = -1;
        private float _videoAt;
        private bool _skipped;

        private readonly StateDurations _durations = new StateDurations();

        public override void OnSceneLoaded(string sceneName)
        {
            _durations.RestoreAll();
            _skipFsm = null;
            _skipState = null;
            _skipped = false;
        }

        public override void OnUpdate()
        {
            _durations.Tick();
            // Nothing happens on the frame the video was entered; the check starts on the
            // following frame.
            if (_skipFsm == null || Time.frameCount <= _skipFrame) return;

            // still in the video (else it has left by itself)
            if (_skipFsm.ActiveStateName == _skipState.Name)
            {
                // Without a recorded warp, this waits WarpTimeout seconds of unscaled time;
                // entered at 10.0, the skip happens on the first frame at or after 12.0.
                if (_warpFrame < 0 && Time.unscaledTime - _videoAt < WarpTimeout) return; // wait for the trigger's warp
                // set first: entering the return state shortens its fade-in
                _skipped = true;
                _skipFsm.SetState(ReturnState);
                Core.Log.Msg($"[{Name}] Security video skipped");
            }

            // Reached after a skip or after the video left on its own; the watch is cleared either
            // way, so each video entry is handled at most once.
            _skipFsm = null;
            _skipState = null;
            _warpFrame = -1;
        }

        protected override void CreatePrefs()
        {
            FsmHooks.BeforeEnter += OnBeforeEnter;
            FsmHooks.AfterEnter += OnAfterEnter;
        }

        private static bool IsVideoCam(FsmState s)
        {
            var go = s.Fsm?.GameObject;
            // Only a root-level VIDEO CAM object whose FSM is named FSM qualifies.
            return go != null && go.name == VideoCam && go.transform.parent == null && s.Fsm.Name == "FSM";
        }

        private void OnBeforeEnter(FsmState state)
        {
            // Called before the Enabled check so StateDurations sees every entry.
            _durations.OnEnter(state);
            if (!Enabled) return;

            string name = state.Name;
            if (name == "State 3" && IsRoomCheck(state))
            {
                // The room check reads the visited flag; set it first so the first-visit scene is not played.
                MarkSeen();
            }
            else if (name == TriggerFadeState)
            {
                var go = state.Fsm?.GameObject;
                // Caps the trigger's fade out at FadeOut seconds.
                if (go != null && go.name == Trigger && state.Fsm.Name == "FSM") { Shorten(state, FadeOut); }
            }
            else if (name == ReturnState && _skipped && IsVideoCam(state))
            {
                // Cleared first so only the return entry caused by the skip is shortened.
                _skipped = false;
                Shorten(state, FadeIn);
            }
        }

        private static bool IsRoomCheck(FsmState state)
        {
            var go = state.Fsm?.GameObject;
            // A room check is a State 3 on an object whose name starts with Security and that
            // reads the securitydrafted bool.
            if (go == null || state.Fsm.Name != "FSM" || !go.name.StartsWith("Security", System.StringComparison.Ordinal) || state.Actions == null) return false;
            foreach (var a in state.Actions)
                if (a?.TryCast<GetFsmBool>() is { } gb && gb.variableName?.Value == Flag)
                    return true;
            return false;
        }

        private void MarkSeen()
        {
            var gp = GameObject.Find(GlobalPersistent);
            // The flag is read from the FSM named FSM on the global persistent object.
            var b = FsmUtil.Bool(FsmUtil.Get(gp, "FSM"), Flag);
            if (b == null) { Core.Log.Warning($"[{Name}] Global Persistent '{Flag}' not found; the video will be skipped instead"); return; }
            // Already set, so there is nothing to change or log.
            if (b.Value) return;
            b.Value = true;
            Core.Log.Msg($"[{Name}] Security room placed as already visited (no first-visit scene)");
        }

        private void Shorten(FsmState state, float to)
        {
            _durations.Begin(state);
            foreach (var a in state.Actions)
            {
                if (a == null || !a.Enabled) continue;
                // Passes a factor of zero with the target as the lower bound.
                if (a.TryCast<CameraFadeOut>() is { } o) _durations.Scale(o.time, 0f, to, "FadeOut");
                else if (a.TryCast<CameraFadeIn>() is { } i) _durations.Scale(i.time, 0f, to, "FadeIn");
            }
            var desc = _durations.Commit();
            if (desc != null) Core.Log.Msg($"[{Name}] {state.Fsm?.GameObject?.name} / {state.Name}: {desc}");
        }

        private void OnAfterEnter(FsmState state)
        {
            if (!Enabled) return;

            var trigger = state.Fsm?.GameObject;
            if (state.Name == TriggerWarpState && trigger != null && trigger.name == Trigger && state.Fsm.Name == "FSM")
            {
                // Recorded so OnUpdate can skip without waiting out WarpTimeout.
                _warpFrame = Time.frameCount;
                return;
            }

            if (state.Name != VideoState || !IsVideoCam(state)) return;

            _skipFsm = state.Fsm; _skipState = state;
            _skipFrame = Time.frameCount; _videoAt = Time.unscaledTime;
            // A warp more than 5 frames older than the video entry is dropped, so OnUpdate falls
            // back to the timeout.
            if (_warpFrame >= 0 && Time.frameCount - _warpFrame > 5) _warpFrame = -1; // stale
        }
    }
}
