using System;
using System.Collections.Generic;
using BluePrinceQoL.Util;
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using MelonLoader;
using UnityEngine;

namespace BluePrinceQoL.Features
{
    // Faster Rotunda turn. The VISUAL FSM's Rotate state turns the room
    // with an iTween and plays the turning sound; the COLLIDER ROTATING
    // FSM's State 1 steps through Wait actions. Both are scaled by the
    // configured speed, and the turning sound is faded out once the
    // faster turn ends.
    public class RotundaFeature : Feature
    {
        /// <summary>
        /// Floor for every scaled duration. Because FadeSounds clamps the fade time to it as well,
        /// the gain division never divides by zero.
        /// </summary>
        private const float MinDur = 0.05f;
        /// <summary>
        /// Speeds above this count as 10. At that speed a 10 s turn takes 1 s.
        /// </summary>
        private const float MaxSpeed = 10f;

        public override string Name => "Rotunda";
        protected override string Description => "Faster Rotunda turn";

        private enum Kind
        {
            None,
            // Button B / FSM / Rotate: the iTween turn and its animator speed.
            Rotate,
            // COLLIDER ROTATING / FSM / State 1: the Wait steps.
            Collider,
        }

        private MelonPreferences_Entry<float> _speed;
        private MelonPreferences_Entry<bool> _fadeSound;
        private MelonPreferences_Entry<float> _fadeTime;

        /// <summary>
        /// Each source is stored with the volume it had when collected, so the gain always
        /// multiplies that volume. It never multiplies the already faded one.
        /// </summary>
        private readonly List<(AudioSource source, float volume)> _sounds = new();
        private readonly StateDurations _durations = new();
        /// <summary>
        /// Classification per native state pointer, with None cached too. Cleared on scene load so
        /// a new scene's states are classified afresh.
        /// </summary>
        private readonly Dictionary<IntPtr, Kind> _kinds = new();

        // The turning sound outlasts the faster turn, so its volume is
        // ramped to zero over the fade time and the sources are stopped.
        // The fade ends at the scaled turn time, or earlier once the
        // Rotate state is no longer active.
        private void FadeSounds()
        {
            if (_turnState == null)
                return;

            // Example: fade 0.6 s. A 0.6 s Rotunda fade time starts lowering the volume 0.6 s
            // before _turnEnd.
            float fade = Mathf.Max(_fadeTime.Value, MinDur);

            // Once the Rotate state has been seen to end, it is no longer queried.
            if (!_turnLeft)
            {
                bool active;
                try
                {
                    // Reading Active on a destroyed state can throw. That counts as the turn
                    // having ended.
                    active = _turnState.Active;
                }
                catch
                {
                    active = false;
                }
                if (!active)
                {
                    _turnLeft = true;
                    // Min keeps an earlier end. Example: end due at 12, state left at 10 with a
                    // 0.6 s fade, so the end becomes 10.6.
                    _turnEnd = Mathf.Min(_turnEnd, Time.time + fade);
                }
            }

            // Example: fade 0.6 s and 0.3 s left, so gain is 0.5 and volumes are halved. With more
            // than 0.6 s left the gain is 1 and nothing is touched.
            float gain = Mathf.Clamp01((_turnEnd - Time.time) / fade);
            if (gain >= 1f)
                return;
            foreach ((AudioSource src, float baseVolume) in _sounds)
            {
                try
                {
                    if (src == null)
                        continue;
                    if (gain <= 0f)
                        src.Stop();
                    else
                        src.volume = baseVolume * gain;
                }
                catch
                {
                    // Destroyed or native failure — not our source to manage.
                }
            }
            // The list and state are dropped only once every source has been stopped. After that
            // FadeSounds returns at once.
            if (gain > 0f)
                return;
            _sounds.Clear();
            _turnState = null;
        }

        /// <summary>
        /// Time.time at which the gain reaches zero.
        /// </summary>
        private float _turnEnd;
        private bool _turnLeft;

        // The Rotunda Rotate state being faded: retained so OnUpdate can
        // notice when the turn has ended while the fade is still running.
        // Null once every fading sound has been stopped.
        private FsmState _turnState;

        protected override void CreatePrefs()
        {
            _speed = Core.Prefs.CreateEntry("Rotunda_Speed", 4f,
                "Rotunda: speed",
                "How many times faster the Rotunda turns (1 = vanilla 10 s, " +
                "at most 10)");

            _fadeSound = Core.Prefs.CreateEntry("Rotunda_FadeSound", true,
                "Rotunda: fade sound",
                "Fade the turning sound out as the faster turn ends " +
                "(the sound is 10 s long)");

            _fadeTime = Core.Prefs.CreateEntry("Rotunda_SoundFadeTime", 0.6f,
                "Rotunda: sound fade time",
                "Seconds the turning sound takes to fade out; the fade ends " +
                "when the room stops");

            FsmHooks.BeforeEnter += OnBeforeEnter;
            FsmHooks.AfterEnter += OnAfterEnter;
        }

        public override void OnSceneLoaded(string sceneName)
        {
            _durations.RestoreAll();
            _kinds.Clear();
            _sounds.Clear();
            _turnState = null;
        }

        public override void OnUpdate()
        {
            _durations.Tick();
            FadeSounds();
        }

        private void OnBeforeEnter(FsmState state)
        {
            _durations.OnEnter(state);
            if (!Enabled)
            {
                // A disabled feature puts back, on the next state entry, every duration it changed
                // earlier.
                _durations.RestoreAll();
                return;
            }

            if (!_kinds.TryGetValue(state.Pointer, out Kind kind))
            {
                kind = Classify(state);
                _kinds[state.Pointer] = kind;
            }
            if (kind == Kind.None)
                return;

            float speed = _speed.Value;
            // NaN fails the <= test and would survive Math.Min, so it is rejected explicitly.
            // Speeds of 1 or less leave the state as it is.
            if (float.IsNaN(speed) || speed <= 1f)
                return;
            speed = Math.Min(speed, MaxSpeed);
            // Example: speed 4 gives scale 0.25, so a 10 s turn takes 2.5 s.
            float scale = 1f / speed;

            _durations.Begin(state);
            foreach (FsmStateAction action in state.Actions)
            {
                if (action == null || !action.Enabled)
                    continue;

                if (kind == Kind.Rotate)
                {
                    // A time-driven iTween: its `time` is scaled.
                    var turn = action.TryCast<iTweenRotateBy>();
                    // A tween with a positive speed runs at its own rate, so only a time-driven
                    // one is scaled.
                    if (turn != null &&
                        (turn.speed == null || turn.speed.IsNone ||
                         turn.speed.Value <= 0f))
                    {
                        _durations.Scale(turn.time, scale, MinDur, "turn");
                        continue;
                    }
                    // The animator runs faster by the same factor.
                    var animatorSpeed = action.TryCast<SetAnimatorSpeed>();
                    // Multiplied rather than divided. Example: animator speed 1 becomes 4 at speed
                    // 4, matching the shortened tween.
                    if (animatorSpeed != null && !animatorSpeed.speed.IsNone && animatorSpeed.speed.Value > 0f)
                        _durations.Set(animatorSpeed.speed, animatorSpeed.speed.Value * speed);
                }
                else
                {
                    var wait = action.TryCast<Wait>();
                    if (wait != null)
                        _durations.Scale(wait.time, scale, MinDur, "collider Wait");
                }
            }

            string log = _durations.Commit();
            if (log != null)
                Core.Log.Msg($"[{Name}] {state.Fsm?.GameObject?.name} / {state.Name}: {log}");
        }

        // After the Rotate state has entered, collect the audio sources that
        // are playing its clips and schedule their fade for the end of the
        // scaled turn.
        private void OnAfterEnter(FsmState state)
        {
            // Same speed condition as OnBeforeEnter, so no fade is scheduled for a turn that was
            // not sped up.
            if (!Enabled || !_fadeSound.Value || _speed.Value <= 1f)
                return;
            // Relies on OnBeforeEnter having classified the state already during this entry.
            if (!_kinds.TryGetValue(state.Pointer, out Kind kind) || kind != Kind.Rotate)
                return;

            var clips = new List<IntPtr>();
            // Read after OnBeforeEnter has scaled the tween, so this is the faster turn time.
            float turn = 0f;
            foreach (FsmStateAction action in state.Actions)
            {
                if (action == null || !action.Enabled)
                    continue;
                var play = action.TryCast<PlaySound>();
                if (play?.clip?.Value != null)
                {
                    clips.Add(play.clip.Value.Pointer);
                    continue;
                }
                var turnRotate = action.TryCast<iTweenRotateBy>();
                if (turnRotate != null && turnRotate.time != null)
                    turn = turnRotate.time.Value;
            }
            if (clips.Count == 0 || turn <= 0f)
                return;

            // Stop any fade still running from the previous turn.
            foreach ((AudioSource src, float _) in _sounds)
            {
                try
                {
                    if (src != null)
                        src.Stop();
                }
                catch
                {
                    // Gone already.
                }
            }
            _sounds.Clear();
            // Example: a 2.5 s turn entered at t = 100 fades to silence at 102.5, starting at
            // 101.9 with a 0.6 s fade.
            _turnEnd = Time.time + turn;
            _turnLeft = false;

            // A source belongs to the turn when its clip's native pointer is one of the state's
            // PlaySound clips.
            foreach (AudioSource src in UnityEngine.Object.FindObjectsOfType<AudioSource>())
            {
                if (src == null || !src.isPlaying || src.clip == null)
                    continue;
                // Fade only sounds that are at their start: the turning
                // sound begins with the state, other sources playing the
                // same clip may already be further along.
                if (src.time > 0.5f)
                    continue;
                if (!clips.Contains(src.clip.Pointer))
                    continue;
                _sounds.Add((src, src.volume));
            }
            // With no matching source, nothing is kept and FadeSounds stays idle.
            _turnState = _sounds.Count > 0 ? state : null;
        }

        /// <summary>
        /// A state counts only when object name, parent name, FSM name "FSM" and state name all
        /// match. Anything else is None.
        /// </summary>
        private static Kind Classify(FsmState state)
        {
            Fsm fsm = state.Fsm;
            if (fsm == null || fsm.Name != "FSM")
                return Kind.None;
            UnityEngine.GameObject go = fsm.GameObject;
            if (go == null)
                return Kind.None;
            UnityEngine.Transform parent = go.transform.parent;
            string parentName = parent != null ? parent.name : null;
            switch (go.name)
            {
                case "Button B" when parentName == "Rotunda Button B" && state.Name == "Rotate":
                    return Kind.Rotate;
                case "COLLIDER ROTATING" when parentName == "_COLLIDERS" && state.Name == "State 1":
                    return Kind.Collider;
            }
            return Kind.None;
        }
    }
}
