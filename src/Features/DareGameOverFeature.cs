/*
 * Shortens a scripted Game Over sequence by overwriting the float durations of chosen PlayMaker
 * actions just before their states are entered, and can fast-forward the sequence by raising
 * Time.timeScale. OnBeforeEnter classifies each state by FSM name, object name, parent name and
 * state name, caches that Kind per state pointer, shortens constant durations and records the
 * originals in _pending. OnUpdate restores a state's originals once it is no longer active, and
 * scene load or disabling the feature restores all of them. Entering the GameOverStart state marks
 * the scene start and may begin a skip, and entering MenuReady ends it. While skipping, the
 * voiceover is faded out in unscaled time.
 */
using System;
using System.Collections.Generic;
using BluePrinceQoL.Util;
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using UnityEngine;

namespace BluePrinceQoL.Features
{
    // Shorter Dare mode Game Over scene:
    // - the Main Menu button shows up after DareGameOver_MenuDelay seconds instead
    //   of vanilla 10.
    // - optional skip (default OFF): a skip key from DareGameOver_SkipKeys, or
    //   DareGameOver_AutoSkip, runs the scene on a high timeScale until the Main
    //   Menu button is ready, then the previous timeScale comes back. The voiceover
    //   is faded out in real time meanwhile.
    //
    // The PlayMaker action durations are shortened when their state is entered and
    // restored once the state is no longer active, on scene load, or when the
    // feature is toggled off.
    public class DareGameOverFeature : Feature
    {
        private const string GameOverObject = "GAME OVER";
        private const string DareEngineObject = "DARE ENGINE";      // parent of "GAME OVER" and "Wait for Free"
        private const string MenuObject = "Main Menu";
        private const string SelectorObject = "Selector";
        private const string FadeUpObject = "Fade up";
        private const string WaitForFreeObject = "Wait for Free";
        private const string VoPath = "DAY/Music/gameoverVO";
        private const float FastFade = 1f;
        /// <summary>
        /// Lower bound for the menu Wait, so a menu delay preference of 0 or below becomes 0.05 s.
        /// </summary>
        private const float MinDur = 0.05f;
        private const float SkipScale = 10f;        // fast-forward timeScale
        /// <summary>
        /// Compared against realtimeSinceStartup minus _gameOverAt, so the grace period is real
        /// time.
        /// </summary>
        private const float SkipGrace = 0.75f;      // ignore the skip key right after GAME OVER appears
        private const float SkipTimeout = 15f;      // give up the fast-forward after this (real time)
        private const float VoFadeTime = 0.5f;

        private MelonLoader.MelonPreferences_Entry<float> _menuDelay;
        private MelonLoader.MelonPreferences_Entry<string> _skipKeysPref;
        private MelonLoader.MelonPreferences_Entry<bool> _autoSkip;

        // UnityEngine.KeyCode names from DareGameOver_SkipKeys - Mouse0 is the left
        // mouse button. Reparsed both at load and when the preference changes.
        private readonly List<KeyCode> _skipKeys = new List<KeyCode>();

        /// <summary>
        /// Kind for each FsmState, keyed by its native pointer and filled lazily on first entry;
        /// cleared on scene load so every scene classifies its states afresh.
        /// </summary>
        private readonly Dictionary<nint, Kind> _kinds = new Dictionary<nint, Kind>();
        /// <summary>
        /// States whose actions currently hold shortened values, keyed by the same pointer as
        /// _kinds; each entry lists the edited FsmFloats with their original values.
        /// </summary>
        private readonly Dictionary<nint, Pending> _pending = new Dictionary<nint, Pending>();

        private GameObject _gameOver;
        /// <summary>
        /// Real time at which GameOverStart was entered; the skip grace period is measured from it.
        /// </summary>
        private float _gameOverAt;
        /// <summary>
        /// Set once MenuReady is entered; after that neither the skip key nor StartSkip starts a
        /// fast-forward until the next GameOverStart or scene load.
        /// </summary>
        private bool _menuReached;
        private bool _skipping;
        private float _skipAt;
        /// <summary>
        /// timeScale in effect when the skip began; StopSkip puts it back.
        /// </summary>
        private float _savedScale;
        /// <summary>
        /// Stays true after the skip ends, so the voiceover keeps fading; it is cleared only on
        /// scene load or when the voiceover object has no AudioSource.
        /// </summary>
        private bool _muteVo;
        private AudioSource _vo;
        /// <summary>
        /// Scratch list reused by OnUpdate and RestoreAll, because Restore removes entries from
        /// _pending and the dictionary cannot change while it is being enumerated.
        /// </summary>
        private readonly List<nint> _toRestore = new List<nint>();

        private sealed class Pending
        {
            public FsmState State;
            public readonly List<(FsmFloat Var, float Value)> Floats = new List<(FsmFloat, float)>();
        }

        private enum Kind
        {
            None,
            GameOverStart,  // GAME OVER / pre fade 7
            MusicFade,      // Wait for Free / State 4: fades the music
            MenuWait,       // Main Menu / Selector State 1: delay before the button shows
            MenuFadeUp,     // Main Menu / Fade up / State 2
            MenuReady,      // Main Menu / Selector State 3: in-menu, nothing left to shorten
            MenuExit,       // Main Menu / Selector State 6 (Exit)
        }

        public override string Name => "DareGameOver";
        protected override string Description => "Shorter Dare mode Game Over scene: Main Menu button sooner, and a key to fast-forward the poem";

        protected override void CreatePrefs()
        {
            _menuDelay = Core.Prefs.CreateEntry("DareGameOver_MenuDelay", 3f,
                "DareGameOver: menu delay",
                "Seconds after the Game Over screen appears before the Main Menu button shows (vanilla: 10)");

            _skipKeysPref = Core.Prefs.CreateEntry("DareGameOver_SkipKeys", "Space,Return,Escape,Mouse0",
                "DareGameOver: skip keys",
                "Keys that fast-forward the poem to the Game Over screen " +
                "(UnityEngine.KeyCode names, comma separated; Mouse0 = left click). " +
                "Empty = no skip key");

            _autoSkip = Core.Prefs.CreateEntry("DareGameOver_AutoSkip", false,
                "DareGameOver: auto skip",
                "Always fast-forward the poem, without pressing a key");

            // Parsed once here so the keys are ready before any change event fires.
            ParseKeys();
            _skipKeysPref.OnEntryValueChanged.Subscribe((_, _) => ParseKeys());

            // Subscribed once and never removed; both handlers check Enabled or the cached Kind
            // themselves.
            FsmHooks.BeforeEnter += OnBeforeEnter;
            FsmHooks.AfterEnter += OnAfterEnter;
        }

        private void ParseKeys()
        {
            // Clearing first makes each parse a full replacement. For "Space, Mouse0;Foo" the
            // split gives Space, Mouse0 and Foo: the first two are added and Foo logs a warning. A
            // null value counts as empty and leaves the list empty, so only auto skip can start a
            // fast-forward.
            _skipKeys.Clear();
            foreach (string t in (_skipKeysPref.Value ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // KeyCode.None parses successfully but is rejected, so it is reported as unknown
                // like any bad name.
                if (Enum.TryParse(t.Trim(), ignoreCase: true, out KeyCode k) && k != KeyCode.None)
                {
                    _skipKeys.Add(k);
                }
                else
                {
                    Core.Log.Warning($"[{Name}] unknown key '{t}' in DareGameOver_SkipKeys");
                }
            }
        }

        public override void OnSceneLoaded(string sceneName)
        {
            // Runs before the state restore so the saved timeScale comes back even if the scene
            // changes mid-skip.
            StopSkip("scene load");
            RestoreAll();
            _kinds.Clear();
            _gameOver = null;
            _menuReached = false;
            _muteVo = false;
            _vo = null; // the next Game Over scene gets a new voiceover object
        }

        // Runs before PlayMaker enters the state, so the shortened values are the ones its actions use.
        private void OnBeforeEnter(FsmState state)
        {
            IntPtr key = state.Pointer;

            if (_pending.Count > 0)
            {
                // Re-entering a state restores its earlier edit first, so Shorten reads the
                // original durations again and a changed menu delay takes effect.
                if (_pending.TryGetValue(key, out Pending p))
                {
                    Restore(key, p);
                }

                if (!Enabled)
                {
                    RestoreAll(); // disabled mid-run: leave no edited action behind
                }
            }

            // Classification runs even while the feature is disabled, so each state is inspected
            // only once per scene.
            if (!_kinds.TryGetValue(key, out Kind kind))
            {
                kind = Classify(state);
                _kinds[key] = kind;
            }

            if (kind == Kind.None || !Enabled)
            {
                return;
            }

            switch (kind)
            {
                case Kind.GameOverStart:
                    // Remembered so OnUpdate can tell whether the Game Over object is still active
                    // in the hierarchy.
                    _gameOver = state.Fsm?.GameObject;
                    _gameOverAt = Time.realtimeSinceStartup;
                    _menuReached = false;
                    Core.Log.Msg($"[{Name}] Game Over scene started");
                    if (_autoSkip.Value)
                    {
                        StartSkip();
                    }
                    return;

                case Kind.MenuReady:
                    return; // compared only, nothing to shorten

                default:
                {
                    // Reached by MusicFade, MenuWait, MenuFadeUp and MenuExit; each action is
                    // tested against the types expected for that Kind, and the first cast that
                    // matches handles it.
                    var pend = new Pending { State = state };
                    var log = new List<string>();
                    foreach (FsmStateAction a in state.Actions)
                    {
                        if (a == null || !a.Enabled)
                        {
                            continue;
                        }

                        switch (kind)
                        {
                            case Kind.MusicFade:
                                if (a.TryCast<Wait>() is Wait w1) { Shorten(pend, w1.time, FastFade, "Wait", log); continue; }
                                if (a.TryCast<TrackFadeToVolumeAction>() is TrackFadeToVolumeAction tf) { Shorten(pend, tf.fadeTime, FastFade, "music fade", log); continue; }
                                continue;
                            case Kind.MenuWait:
                                // With the default delay of 3 a 10 s Wait becomes 3 s; a delay of
                                // 0 gives 0.05 s.
                                if (a.TryCast<Wait>() is Wait w2) { Shorten(pend, w2.time, Math.Max(_menuDelay.Value, MinDur), "Wait", log); continue; }
                                continue;
                            case Kind.MenuFadeUp:
                                if (a.TryCast<DotweenEaseColor>() is DotweenEaseColor dc) { Shorten(pend, dc.duration, FastFade, "fade up", log); continue; }
                                continue;
                            case Kind.MenuExit:
                                if (a.TryCast<CameraFadeOut>() is CameraFadeOut cf) { Shorten(pend, cf.time, FastFade, "FadeOut", log); continue; }
                                if (a.TryCast<DotweenAudioMixer>() is DotweenAudioMixer am) { Shorten(pend, am.duration, FastFade, "Audio", log); continue; }
                                continue;
                        }
                    }

                    // No entry is kept when nothing was edited, so OnUpdate has nothing to restore
                    // for this state.
                    if (pend.Floats.Count == 0)
                    {
                        return; // already at/below the target
                    }

                    _pending[key] = pend;
                    Core.Log.Msg($"[{Name}] {state.Fsm?.GameObject?.name} / {state.Name}: {string.Join(", ", log)}");
                    return;
                }
            }
        }

        // Ends the fast-forward once the Main Menu button is ready.
        private void OnAfterEnter(FsmState state)
        {
            // Runs after entry, so by the time the skip stops the menu state has already started
            // at the raised timeScale.
            if (!_kinds.TryGetValue(state.Pointer, out Kind kind) || kind != Kind.MenuReady)
            {
                return;
            }

            _menuReached = true;
            StopSkip("Main Menu button ready");
        }

        // Cleanup of edited actions, the real-time voiceover fade, and the optional skip key.
        public override void OnUpdate()
        {
            // restore the actions of states that are no longer active (or are gone)
            if (_pending.Count > 0)
            {
                _toRestore.Clear();
                foreach (var kv in _pending)
                {
                    bool alive;
                    // Reading Active on a state whose native object is gone can throw; that case
                    // is treated as inactive, so its values are still put back.
                    try { alive = kv.Value.State.Active; } catch { alive = false; }
                    if (!alive)
                    {
                        _toRestore.Add(kv.Key);
                    }
                }
                // Restoring happens in a second pass because Restore removes the key from
                // _pending.
                foreach (var k in _toRestore)
                {
                    Restore(k, _pending[k]);
                }
            }

            if (_muteVo)
            {
                FadeVo();
            }

            bool inGameOver = _gameOver != null && _gameOver.activeInHierarchy;

            if (_skipping)
            {
                if (!inGameOver)
                {
                    StopSkip("Game Over scene ended");
                    return;
                }
                // Real time is used because scaled time runs ten times faster during the skip.
                if (Time.realtimeSinceStartup - _skipAt > SkipTimeout)
                {
                    StopSkip("timeout");
                }
                return;
            }

            // Skip keys are only read while the Game Over object is active, before the menu is
            // reached, and when at least one key is configured.
            if (!inGameOver || _menuReached || _skipKeys.Count == 0)
            {
                return;
            }

            if (Time.realtimeSinceStartup - _gameOverAt < SkipGrace)
            {
                return;
            }

            foreach (KeyCode k in _skipKeys)
            {
                // GetKeyDown is true only on the frame the key goes down, so holding a key starts
                // the skip once.
                if (Input.GetKeyDown(k))
                {
                    StartSkip();
                    return;
                }
            }
        }

        private void StartSkip()
        {
            if (_skipping || _menuReached)
            {
                return;
            }
            _savedScale = Time.timeScale;
            Time.timeScale = SkipScale;
            _skipping = true;
            _skipAt = Time.realtimeSinceStartup;
            // Voiceover fading starts here, and StopSkip does not undo it.
            _muteVo = true;
            Core.Log.Msg($"[{Name}] fast-forwarding to the Game Over screen");
        }

        private void StopSkip(string why)
        {
            if (!_skipping)
            {
                return;
            }
            _skipping = false;
            // timeScale is put back only if it still equals SkipScale; if other code changed it
            // during the skip, that value is kept.
            if (Mathf.Approximately(Time.timeScale, SkipScale))
            {
                Time.timeScale = _savedScale;
            }
            Core.Log.Msg($"[{Name}] fast-forward stopped ({why}) after {Time.realtimeSinceStartup - _skipAt:0.0}s");
        }

        private void FadeVo()
        {
            if (_vo == null)
            {
                GameObject go = GameObject.Find(VoPath);
                // The object may not exist yet, so _muteVo stays true and the lookup is tried
                // again next frame.
                if (go == null)
                {
                    return;
                }
                _vo = go.GetComponent<AudioSource>();
                if (_vo == null)
                {
                    _muteVo = false;
                    return;
                }
            }
            if (!_vo.isPlaying)
            {
                return;
            }
            // Unscaled time keeps the fade speed independent of the skip. The step is 0.24 divided
            // by VoFadeTime per real second, so a volume of 1 drops by 0.48 each second and
            // reaches zero after about 2.1 s.
            _vo.volume = Mathf.MoveTowards(_vo.volume, 0f, Time.unscaledDeltaTime * 0.24f / VoFadeTime);
            if (_vo.volume <= 0f)
            {
                _vo.Stop();
            }
        }

        // Only constant values are edited; values bound to a named variable are left alone.
        private static void Shorten(Pending pend, FsmFloat v, float target, string what, List<string> log)
        {
            // A float bound to a named variable may be shared with other states, and writing it
            // here would change them too.
            if (!IsConst(v))
            {
                return;
            }
            float orig = v.Value;
            // A 10 s Wait with target 3 is recorded as (var, 10) and set to 3; a 0.5 s Wait with
            // target 1 is left alone.
            if (orig <= target)
            {
                return;
            }
            pend.Floats.Add((v, orig));
            v.Value = target;
            log.Add($"{what} {orig:0.##}s -> {target:0.##}s");
        }

        private void Restore(IntPtr ptr, Pending p)
        {
            // Removed before writing, so the entry is gone even if every write fails.
            _pending.Remove(ptr);
            foreach ((FsmFloat v, float o) in p.Floats)
            {
                try
                {
                    v.Value = o;
                }
                catch { /* action disposed */ }
            }
        }

        private void RestoreAll()
        {
            if (_pending.Count == 0)
            {
                return;
            }
            _toRestore.Clear();
            // Keys are copied first because Restore removes each one from _pending.
            _toRestore.AddRange(_pending.Keys);
            foreach (var k in _toRestore)
            {
                Restore(k, _pending[k]);
            }
        }

        private static Kind Classify(FsmState state)
        {
            Fsm fsm = state.Fsm;
            // Only state machines named "FSM" are considered, which skips other FSMs on the same
            // objects.
            if (fsm == null || fsm.Name != "FSM")
            {
                return Kind.None;
            }

            GameObject go = fsm.GameObject;
            if (go == null)
            {
                return Kind.None;
            }
            // The parent name tells apart objects with common names such as "Main Menu" or "Fade
            // up".
            GameObject parent = go.transform.parent != null ? go.transform.parent.gameObject : null;
            string parentName = parent != null ? parent.name : null;
            string s = state.Name;

            switch (go.name)
            {
                case GameOverObject when parentName == DareEngineObject:
                    return s == "pre fade 7" ? Kind.GameOverStart : Kind.None;
                case WaitForFreeObject when parentName == DareEngineObject:
                    return s == "State 4" ? Kind.MusicFade : Kind.None;
                case MenuObject when parentName == SelectorObject:
                    return s switch
                    {
                        "State 1" => Kind.MenuWait,
                        "State 3" => Kind.MenuReady,
                        "State 6" => Kind.MenuExit,
                        _ => Kind.None,
                    };
                case FadeUpObject when parentName == MenuObject:
                    return s == "State 2" ? Kind.MenuFadeUp : Kind.None;
                default:
                    return Kind.None;
            }
        }

        private static bool IsConst(FsmFloat f)
        {
            // A float counts as constant when it does not use a variable, or when it is flagged as
            // using one but has no variable name.
            return f != null && (!f.UseVariable || string.IsNullOrEmpty(f.Name));
        }
    }
}
