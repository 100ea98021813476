/*
 * Scales the game's music by one factor: 0 when muted, otherwise the clamped volume pref. OnUpdate
 * runs its steps in a fixed order, each guarded by Step. The mute key is handled first, then the
 * factor is applied to every mixer that exposes the "Music" parameter, then mixer-bypassing music
 * sources are found, then the cloned Music slider is synced, then a delayed prefs save runs.
 * OnLateUpdate scales the found sources after the game's own updates. OnSceneLoaded drops every
 * cached mixer, source, root and menu row, so the timed scans rebuild them, while OnGUI draws the
 * mute toast.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BluePrinceQoL.Util;
using MelonLoader;
using UnityEngine;
using UnityEngine.Audio;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace BluePrinceQoL.Features
{
    // Game music volume and mute
    //
    // Music routed through a mixer is scaled with its exposed parameter
    // "Music" (-80 dB floor). A few tracks (main menu, Blackbridge music box)
    // bypass the mixer and are scaled directly on their AudioSources.
    //
    //   MusicVolume_Volume = 1.0        music multiplier, as shown on the
    //                                   Music slider in Settings > Volume
    //   MusicVolume_Muted  = false      F11 (MusicVolume_MuteKey) toggles; moving
    //                                   the QoL Music slider unmutes
    //   MusicVolume_UnroutedMusic = true   also scale the mixer-bypassing tracks
    //   MusicVolume_IncludeCutscenes = false  move the Music-group cutscene video
    //                                   track to Master so it stays at vanilla
    //   MusicVolume_ExtraSources = Main Camera/Music;Main Camera/Music/Curse
    //                                   Music;Main Camera/Music/Dare Muisic
    //
    // Mixer levels: read every frame, remember one baseline per mixer
    // instance, write baseline + dB(factor) only when the factor changes or
    // the game set a level of its own, which then becomes the new baseline.
    //
    // Muted: write -80 dB; the remembered baseline comes back on unmute.
    public partial class MusicVolumeFeature : Feature
    {
        /// <summary>
        /// Preferred pick for _mixer among the found mixers; when no mixer has this name, the first
        /// one found is used instead.
        /// </summary>
        private const string MixerName = "Master Mixer";
        private const string MusicParam = "Music";
        /// <summary>
        /// Written when the factor is 0 (muted). It also floors the computed level, e.g. baseline
        /// -30 dB with factor 0.001 gives -90, which is clamped to -80.
        /// </summary>
        private const float MinDb = -80f;
        /// <summary>
        /// Interval in seconds between mixer searches once one is found, and between
        /// unrouted-source scans after the early scans.
        /// </summary>
        private const float RescanEvery = 10f;

        private MelonPreferences_Entry<float> _volume;
        private MelonPreferences_Entry<bool> _muted;
        private MelonPreferences_Entry<bool> _unrouted;
        private MelonPreferences_Entry<bool> _cutscenes;
        private MelonPreferences_Entry<bool> _toastPref;
        private MelonPreferences_Entry<bool> _menuRow;
        private MelonPreferences_Entry<string> _muteKeyPref;
        private MelonPreferences_Entry<string> _extraPref;
        /// <summary>
        /// Ordinal, so matching against FsmHooks.PathOf is exact and case-sensitive; filled once
        /// from the ';'-separated pref.
        /// </summary>
        private HashSet<string> _extraPaths = new HashSet<string>(StringComparer.Ordinal);

        private Hotkey _muteKey;
        /// <summary>
        /// Only acts with a Ctrl key held; HandleKeys checks it before the mute key so Ctrl+F11
        /// doesn't also toggle mute.
        /// </summary>
        private KeyCode _diagKey = KeyCode.F11; // + Left/Right Ctrl: dump music state

        /// <summary>
        /// Every loaded mixer that exposes "Music"; destroyed ones are removed in ApplyMixer.
        /// </summary>
        private readonly List<AudioMixer> _mixers = new List<AudioMixer>();
        private AudioMixer _mixer;
        /// <summary>
        /// Unscaled time of the next allowed FindMixers; 0 forces a search on the next ApplyMixer.
        /// </summary>
        private float _nextMixerSearch;
        /// <summary>
        /// Not reset on scene load, so a refused SetFloat is warned about once per session.
        /// </summary>
        private bool _warnedParam;
        // one baseline per mixer, keyed by its native pointer
        private readonly Dictionary<nint, MixerState> _mixerState = new Dictionary<nint, MixerState>();
        /// <summary>
        /// Written is false until the first write; Last is the dB this code last set; Baseline is
        /// the game's own level; Factor is the factor last applied.
        /// </summary>
        private sealed class MixerState
        {
            public bool Written;
            public float Last;
            public float Baseline;
            /// <summary>
            /// -1 lies outside the 0..1 range of Factor, so the first pass always compares unequal
            /// and writes.
            /// </summary>
            public float Factor = -1f;
        }

        // cutscene video routing between the Music and Master groups
        private AudioMixerGroup _musicGroup;
        private AudioMixerGroup _masterGroup;
        private bool _warnedGroups;
        private AudioSource _cutsceneSrc;
        private const string CutsceneSourcePath = "Audio for Cam";

        // bootstrap tracks that live outside any TrackGroup
        private const string MusicRootPath = "DAY/Music";
        /// <summary>
        /// Seconds between rechecks of the music roots for sources that appeared after they were
        /// scanned.
        /// </summary>
        private const float FastScanEvery = 0.25f;
        /// <summary>
        /// Transforms whose whole subtree is rechecked every FastScanEvery for new unrouted
        /// sources.
        /// </summary>
        private readonly List<Transform> _musicRoots = new List<Transform>();
        private float _nextFastScan;
        /// <summary>
        /// Counts attached sources; the first 12 are logged by path, the 13th logs a single notice,
        /// the rest nothing.
        /// </summary>
        private int _logged;

        // after each scene load, rescan at rising delays so menu music (which
        // can start late) is caught early
        private static readonly float[] EarlyScans = new float[] { 0.5f, 2f, 5f, 10f };
        /// <summary>
        /// Unscaled time of the last scene load; the early scan delays are measured from it.
        /// </summary>
        private float _sceneLoadedAt;
        /// <summary>
        /// Index of the next EarlyScans entry; EarlyScans.Length means the early scans are done.
        /// </summary>
        private int _earlyScanIdx;

        // unrouted music sources being scaled, one baseline each
        private readonly List<Scaled> _scaled = new List<Scaled>();
        /// <summary>
        /// Native pointers of every source ever attached, so Attach never adds the same source
        /// twice.
        /// </summary>
        private readonly HashSet<nint> _scaledSources = new HashSet<nint>();
        private float _nextScan;

        /// <summary>
        /// Per-source counterpart of MixerState, on the linear AudioSource.volume instead of dB.
        /// </summary>
        private sealed class Scaled
        {
            public AudioSource Src;
            public bool Written;
            public float Last;
            public float Baseline;
        }

        /// <summary>
        /// Prefix of every pref key and the tag in every log line.
        /// </summary>
        public override string Name => "MusicVolume";

        protected override string Description => "Separate music volume and mute (a Music slider in the game's Volume settings, F11 mutes).";

        /// <summary>
        /// Creates the prefs in Core.Prefs and parses the mute key and extra source paths from
        /// their values.
        /// </summary>
        protected override void CreatePrefs()
        {
            var cat = Core.Prefs;
            _volume = cat.CreateEntry(Name + "_Volume", 1f, "MusicVolume: volume", "Music volume, 0 to 1 (1 = vanilla), as shown on the Music slider in Settings > Volume. Linear amplitude: 0.5 is about -6 dB.");
            _muted = cat.CreateEntry(Name + "_Muted", false, "MusicVolume: muted", "Current mute state (toggled by the mute key; moving the Music slider unmutes).");
            _muteKeyPref = cat.CreateEntry(Name + "_MuteKey", "F11", "MusicVolume: mute key", "Toggles mute. UnityEngine.KeyCode name, optionally with Shift+/Ctrl+/Alt+ in front. Listed modifiers must be held; other modifiers are ignored (Shift is the game's stroll key).");
            _menuRow = cat.CreateEntry(Name + "_MenuSlider", true, "MusicVolume: Music slider in settings", "Add a Music slider under the game's master volume slider (main menu and pause menu Settings > Volume).");
            _unrouted = cat.CreateEntry(Name + "_UnroutedMusic", true, "MusicVolume: unrouted music", "Also scale music that bypasses the mixer: main menu music and the Blackbridge grotto track.");
            _extraPref = cat.CreateEntry(Name + "_ExtraSources", "Main Camera/Music;Main Camera/Music/Curse Music;Main Camera/Music/Dare Muisic", "MusicVolume: extra music sources", "Full hierarchy paths (separated by ';') of AudioSources without a mixer group that count as music. Defaults are the main menu tracks. Add 'Gear Room Sound' paths etc. here if wanted.");
            _cutscenes = cat.CreateEntry(Name + "_IncludeCutscenes", false, "MusicVolume: include cutscene videos", "Cutscene videos (intro, Alzara, endings...) play narration, effects and music as one track on the Music mixer group. false = move that track to the Master group so it stays at vanilla volume when music is muted.");
            _toastPref = cat.CreateEntry(Name + "_ShowToast", true, "MusicVolume: show toast", "Show 'Music 40%' / 'Music muted' briefly when the mute key is pressed.");
            // An unparsable key text falls back to plain F11 with no modifiers required.
            _muteKey = Hotkey.Parse(_muteKeyPref.Value, new Hotkey(KeyCode.F11, false, false, false), Name);
            // "a; ;b " gives "a" and "b": empty parts are dropped and each path is trimmed.
            foreach (var p in (_extraPref.Value ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                _extraPaths.Add(p);
        }

        // what the music is scaled by: 0 when muted, else the volume
        private float Factor => _muted.Value ? 0f : Mathf.Clamp01(_volume.Value);

        /// <summary>
        /// A key plus the modifiers that must be held with it.
        /// </summary>
        private readonly struct Hotkey
        {
            private readonly KeyCode _key;
            private readonly bool _shift, _ctrl, _alt;
            public Hotkey(KeyCode key, bool shift, bool ctrl, bool alt) { _key = key; _shift = shift; _ctrl = ctrl; _alt = alt; }

            /// <summary>
            /// Splits on '+'; modifier words and the key name are case-insensitive, e.g.
            /// "ctrl+Shift+F5" gives F5 with Ctrl and Shift. A later non-modifier part replaces the
            /// key, and a part that isn't a KeyCode name sets it back to 0, so "Ctrl+F5+foo" or
            /// "Shift" alone returns the fallback.
            /// </summary>
            public static Hotkey Parse(string text, Hotkey fallback, string feature)
            {
                bool shift = false, ctrl = false, alt = false;
                KeyCode key = 0;
                foreach (var part in (text ?? "").Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    switch (part.ToLowerInvariant())
                    {
                        case "shift": shift = true; break;
                        case "ctrl": case "control": ctrl = true; break;
                        case "alt": alt = true; break;
                        default:
                            if (!Enum.TryParse(part, true, out key)) key = 0;
                            break;
                    }
                }
                // KeyCode 0 is None: no usable key was named.
                if (key == 0)
                {
                    Core.Log.Warning($"[{feature}] can't parse hotkey '{text}', using the default");
                    return fallback;
                }
                return new Hotkey(key, shift, ctrl, alt);
            }

            /// <summary>
            /// True only on the frame the key goes down while each listed modifier is held.
            /// Unlisted modifiers aren't checked, so "F11" also fires with Shift or Ctrl held.
            /// </summary>
            public bool Down()
            {
                if (!Input.GetKeyDown(_key)) return false;
                if (_shift && !Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift)) return false;
                if (_ctrl && !Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl)) return false;
                if (_alt && !Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt)) return false;
                return true;
            }
        }

        /// <summary>
        /// Cached mixers, sources, roots and menu rows are dropped, and the baselines with them, so
        /// the next scans rebuild them for the new scene. _failedHosts is cleared so settings
        /// screens get another try. These two scene names expect a Volume settings screen, which
        /// ScanMenus warns about if none is found. The first unrouted scan is scheduled 0.5 s after
        /// load.
        /// </summary>
        public override void OnSceneLoaded(string sceneName)
        {
            // drop everything cached; the scans pick it up again
            _mixer = null;
            _mixers.Clear();
            _mixerState.Clear();
            _musicGroup = _masterGroup = null;
            _cutsceneSrc = null;
            _nextMixerSearch = 0f;
            _nextCutsceneSearch = 0f;
            _scaled.Clear();
            _scaledSources.Clear();
            _musicRoots.Clear();
            _rows.Clear();
            _failedHosts.Clear();
            _expectMenu = sceneName == "Main Menu" || sceneName == "Mount Holly Estate";
            _sceneLoadedAt = Time.unscaledTime;
            _earlyScanIdx = 0;
            _nextScan = _sceneLoadedAt + EarlyScans[0];
        }

        // each step logs its first two errors, then goes quiet
        private readonly int[] _stepErrors = new int[5];

        /// <summary>
        /// Keys run first so a mute toggle reaches ApplyMixer in the same frame. Each step runs
        /// inside Step, so one failing step doesn't stop the others.
        /// </summary>
        public override void OnUpdate()
        {
            Step(HandleKeys, 0);
            Step(ApplyMixer, 1);
            Step(ApplyUnrouted, 2);
            Step(SyncMenuRows, 3);
            // MarkDirty with delay 0 sets _saveAt to this frame's time, so a key toggle is saved
            // at the end of this same OnUpdate.
            if (_saveDirty && Time.unscaledTime >= _saveAt) Step(SavePrefs, 4);
        }

        /// <summary>
        /// Error counter per step index: the 1st and 2nd errors are logged with their stack, the
        /// 2nd adds a "suppressed" line, and later errors are silent.
        /// </summary>
        private void Step(Action a, int i)
        {
            try { a(); }
            catch (Exception ex)
            {
                if (++_stepErrors[i] <= 2)
                    Core.Log.Error($"[{Name}] {a.Method.Name}: {ex}");
                if (_stepErrors[i] == 2)
                    Core.Log.Error($"[{Name}] {a.Method.Name}: further errors suppressed");
            }
        }

        /// <summary>
        /// Ctrl+F11 only dumps diagnostics; otherwise the mute key flips the mute pref, schedules a
        /// save and shows the toast.
        /// </summary>
        private void HandleKeys()
        {
            if (Input.GetKeyDown(_diagKey) && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)))
            {
                LogDiagnostics();
                return;
            }
            if (!_muteKey.Down()) return;
            _muted.Value = !_muted.Value;
            MarkDirty();
            ShowToast();
        }

        private string _toast;
        private float _toastUntil;
        private GUIStyle _toastStyle;
        private int _toastFont = -1;

        /// <summary>
        /// Shows the result of the toggle for 1.6 s, e.g. volume 0.4 unmuted gives "Music 40%". The
        /// pref lets it be turned off.
        /// </summary>
        private void ShowToast()
        {
            if (!_toastPref.Value) return;
            _toast = _muted.Value
                ? "Music muted"
                : $"Music {Mathf.RoundToInt(Mathf.Clamp01(_volume.Value) * 100f)}%";
            _toastUntil = Time.unscaledTime + 1.6f;
        }

        /// <summary>
        /// Re-runs cutscene routing with the new state. The delay debounces the save, since each
        /// call pushes _saveAt further out.
        /// </summary>
        private void MarkDirty(float delay = 0f)
        {
            RouteCutscenes();
            _saveDirty = true;
            _saveAt = Time.unscaledTime + delay;
        }

        private bool _saveDirty;
        private float _saveAt;

        /// <summary>
        /// Clears the flag before writing, so SyncMenuRows' save-on-close and the timed step don't
        /// both write the same change.
        /// </summary>
        private void SavePrefs()
        {
            _saveDirty = false;
            MelonPreferences.Save();
        }

        /// <summary>
        /// Applies the factor to each known mixer's Music level. It only writes when the factor
        /// changed or the game set its own level.
        /// </summary>
        private void ApplyMixer()
        {
            // While no mixer is known, it searches every 2 s and returns in between. Once some are
            // found, it searches again every 10 s and applies the factor every frame. E.g. with
            // none found at t=0, nothing happens at t=1 and the next search is at t=2.
            if (_mixers.Count == 0 || Time.unscaledTime >= _nextMixerSearch)
            {
                if (Time.unscaledTime < _nextMixerSearch) return;
                _nextMixerSearch = Time.unscaledTime + (_mixers.Count == 0 ? 2f : RescanEvery);
                FindMixers();
                if (_mixers.Count == 0) return;
            }

            float factor = Factor;
            // Runs backwards so RemoveAt doesn't skip the next entry.
            for (int i = _mixers.Count - 1; i >= 0; i--)
            {
                var mixer = _mixers[i];
                if (mixer == null) { _mixers.RemoveAt(i); continue; }
                if (!mixer.GetFloat(MusicParam, out float cur)) continue; // param not on this mixer
                // one baseline per mixer instance: levels differ between instances
                if (!_mixerState.TryGetValue(mixer.Pointer, out var st)) _mixerState[mixer.Pointer] = st = new MixerState();
                // a level we didn't write (scene load, the game's own fades)
                // becomes the new baseline
                bool externalOrTrack = !st.Written || Mathf.Abs(cur - st.Last) > 0.01f;
                if (externalOrTrack) st.Baseline = cur;
                // muted goes to the floor; otherwise baseline plus the factor in dB
                if (externalOrTrack || factor != st.Factor)
                {
                    // Factors at or below 0.0001 skip Log10, which would go toward minus infinity
                    // at 0, and go straight to the floor.
                    float db = factor <= 0.0001f ? MinDb : Mathf.Max(MinDb, st.Baseline + 20f * Mathf.Log10(factor));
                    // Skips SetFloat when the level is already within 0.001 dB. A false return
                    // from SetFloat is warned about only once.
                    if (Mathf.Abs(db - cur) > 0.001f && !mixer.SetFloat(MusicParam, db) && !_warnedParam)
                    {
                        _warnedParam = true;
                        Core.Log.Warning($"[{Name}] SetFloat('{MusicParam}') refused by mixer '{mixer.name}'");
                    }
                    // Recorded even when no write was needed, so the next frame compares against
                    // this level.
                    st.Last = db; st.Written = true; st.Factor = factor;
                }
            }
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns mixers not tied to a scene. Duplicates are found by
        /// native pointer, and mixers without "Music" are skipped. _mixer is picked only while it
        /// is null, so it stays until the next scene load.
        /// </summary>
        private void FindMixers()
        {
            int before = _mixers.Count;
            foreach (var m in Resources.FindObjectsOfTypeAll<AudioMixer>())
            {
                if (m == null || !m.GetFloat(MusicParam, out var db)) continue;
                bool have = false;
                foreach (var e in _mixers)
                    if (e != null && e.Pointer == m.Pointer) { have = true; break; }
                if (have) continue;
                _mixers.Add(m);
                Core.Log.Msg($"[{Name}] mixer '{m.name}' #{_mixers.Count} found, '{MusicParam}' = {db:0.##} dB");
            }
            if (_mixer == null && _mixers.Count > 0)
            {
                _mixer = _mixers[0];
                foreach (var m in _mixers)
                    if (m.name == MixerName) { _mixer = m; break; }
            }
            // Entries are only removed in ApplyMixer, so a changed count here means new mixers
            // were found.
            if (_mixers.Count != before) RouteCutscenes();
        }

        /// <summary>
        /// Runs the timed scans, then the fast recheck of music roots.
        /// </summary>
        private void ApplyUnrouted()
        {
            if (Time.unscaledTime >= _nextScan)
            {
                // Scans fall at 0.5, 2, 5 and 10 s after load, then every 10 s. lastEarlyScan is
                // true only on the 10 s scan, when _earlyScanIdx is 3 before the increment.
                bool lastEarlyScan = _earlyScanIdx == EarlyScans.Length - 1;
                if (_earlyScanIdx < EarlyScans.Length) _earlyScanIdx++;
                _nextScan = _earlyScanIdx < EarlyScans.Length
                    ? _sceneLoadedAt + EarlyScans[_earlyScanIdx]
                    : Time.unscaledTime + RescanEvery;
                // Cutscene routing is refreshed on every scan, even when unrouted scaling and the
                // menu row are off.
                RouteCutscenes();
                if (_unrouted.Value) Scan();
                if (_menuRow.Value) ScanMenus(lastEarlyScan);
            }
            // sources can appear under a music root after it was scanned;
            // recheck the roots often
            if (_unrouted.Value && _musicRoots.Count > 0 && Time.unscaledTime >= _nextFastScan)
            {
                _nextFastScan = Time.unscaledTime + FastScanEvery;
                for (int i = _musicRoots.Count - 1; i >= 0; i--)
                {
                    if (_musicRoots[i] == null) { _musicRoots.RemoveAt(i); continue; }
                    AttachAll(_musicRoots[i]);
                }
            }
        }

        // after the game's own updates, so the scaled volume is what plays
        public override void OnLateUpdate()
        {
            // With unrouted scaling off, attached sources get factor 1, so they return to their
            // baselines instead of staying scaled.
            float factor = _unrouted.Value ? Factor : 1f;
            for (int i = _scaled.Count - 1; i >= 0; i--)
            {
                var s = _scaled[i];
                if (s.Src == null) { _scaled.RemoveAt(i); continue; }
                float cur = s.Src.volume;
                // a volume the game set itself becomes the baseline
                if (!s.Written || Mathf.Abs(cur - s.Last) > 0.0005f) s.Baseline = cur;
                float target = s.Baseline * factor;
                if (Mathf.Abs(target - cur) > 0.0005f) s.Src.volume = target;
                s.Last = target;
                s.Written = true;
            }
        }

        /// <summary>
        /// Music roots come from three places: TrackGroups in loaded scenes, their sources parent
        /// when it sits outside the group, and DAY/Music. GameObject.Find only finds an active
        /// DAY/Music. Extra paths are matched only against sources that have no mixer group.
        /// </summary>
        private void Scan()
        {
            foreach (var m in Resources.FindObjectsOfTypeAll<Il2CppCosimo.Music.TrackGroup>())
            {
                // scene.IsValid() is false for prefab and asset objects outside a loaded scene, so
                // those are skipped.
                if (m == null || !m.gameObject.scene.IsValid()) continue;
                AddMusicRoot(m.transform);
                // the sources parent may sit outside the group
                var p = m._sourcesParent;
                if (p != null && !p.IsChildOf(m.transform)) AddMusicRoot(p);
            }

            // bootstrap tracks (DAY/Music) live outside any TrackGroup: watch the
            // root and attach every source under it
            var root = GameObject.Find(MusicRootPath);
            if (root != null) AddMusicRoot(root.transform);

            // configured extra sources
            if (_extraPaths.Count == 0) return;
            foreach (var s in Resources.FindObjectsOfTypeAll<AudioSource>())
            {
                // Sources with a mixer group are already covered by the mixer's Music level.
                if (s == null || s.outputAudioMixerGroup != null) continue;
                var go = s.gameObject;
                if (go.scene.IsValid() && _extraPaths.Contains(FsmHooks.PathOf(go)))
                    Attach(s);
            }
        }

        /// <summary>
        /// Skips t when it is an existing root or lies under one. Transform.IsChildOf is also true
        /// for the transform itself.
        /// </summary>
        private void AddMusicRoot(Transform t)
        {
            foreach (var r in _musicRoots)
                if (r != null && (r.Pointer == t.Pointer || t.IsChildOf(r))) return;
            _musicRoots.Add(t);
            // attach what is there now
            AttachAll(t);
        }

        /// <summary>
        /// Includes inactive children, but only sources without a mixer group.
        /// </summary>
        private void AttachAll(Transform root)
        {
            foreach (var s in root.GetComponentsInChildren<AudioSource>(true))
                if (s != null && s.outputAudioMixerGroup == null) Attach(s);
        }

        /// <summary>
        /// HashSet.Add returns false for a pointer seen before, so a source gets one Scaled entry
        /// and one baseline.
        /// </summary>
        private void Attach(AudioSource src)
        {
            if (!_scaledSources.Add(src.Pointer)) return;
            _scaled.Add(new Scaled { Src = src });
            if (_logged++ < 12)
                Core.Log.Msg($"[{Name}] scaling volume of '{FsmHooks.PathOf(src.gameObject)}'");
            else if (_logged == 13)
                Core.Log.Msg($"[{Name}] (further scaled sources not logged)");
        }

        // Ctrl+F11: log mixer levels and playing sources
        private void LogDiagnostics()
        {
            // First line: the factor and each known mixer's current Music level, numbered in
            // _mixers order as in the "found" log.
            var sb = new StringBuilder($"[{Name}] diagnostics: factor={Factor:0.##} mixers=");
            for (int i = 0; i < _mixers.Count; i++)
            {
                var m = _mixers[i];
                if (m == null) continue;
                m.GetFloat(MusicParam, out float db);
                sb.Append($"#{i + 1} '{m.name}' {MusicParam}={db:0.#}dB; ");
            }
            Core.Log.Msg(sb.ToString());

            // Then one line per playing source: its group, the number of the known mixer that
            // group feeds, or UNKNOWN when that mixer isn't in _mixers, plus its volume and
            // whether it is scaled.
            int n = 0;
            foreach (var s in Resources.FindObjectsOfTypeAll<AudioSource>())
            {
                if (s == null || !s.isPlaying) continue;
                var group = s.outputAudioMixerGroup;
                string g = group == null ? "(no group)" : group.name;
                int mixerIdx = -1;
                if (group != null && group.audioMixer != null)
                {
                    for (int i = 0; i < _mixers.Count; i++)
                        if (_mixers[i] != null && _mixers[i].Pointer == group.audioMixer.Pointer)
                        { mixerIdx = i + 1; break; }
                }
                string mix = group == null ? "" : mixerIdx > 0 ? $" mixer#{mixerIdx}" : " mixer UNKNOWN";
                bool scaled = _scaledSources.Contains(s.Pointer);
                Core.Log.Msg($"[{Name}]   '{FsmHooks.PathOf(s.gameObject)}' clip='{(s.clip != null ? s.clip.name : "-")}' " +
                             $"group={g}{mix} vol={s.volume:0.###}{(scaled ? " (scaled)" : "")}");
                n++;
            }
            Core.Log.Msg($"[{Name}] {n} playing sources");
        }

        // ---- settings menu slider ---------------------------------------

        private readonly List<MenuRow> _rows = new List<MenuRow>();
        /// <summary>
        /// Native pointers of settings hosts where building the row failed or returned null; they
        /// aren't retried until the next scene load.
        /// </summary>
        private readonly HashSet<nint> _failedHosts = new HashSet<nint>();
        private const string RowName = "Volume Slider (QoL Music)";
        private const string MusicLabelName = "QoL Music Label";
        private const string MasterLabelName = "QoL Master Label";
        private bool _expectMenu;   // a Volume settings screen should exist in this scene
        /// <summary>
        /// One menu warning per session; it isn't reset on scene load.
        /// </summary>
        private bool _warnedMenu;

        /// <summary>
        /// Shown is the slider value last set or seen, Applied is the factor last shown or applied,
        /// and WasActive is last frame's active state.
        /// </summary>
        private sealed class MenuRow
        {
            public Il2CppBluePrince.UI.UIAudioSettings Host;
            public Il2CppBluePrince.UI.UISlider Slider;
            public GameObject Go;
            public bool WasActive;
            public float Shown;
            public float Applied;
        }

        private void WarnMenu(string msg)
        {
            if (_warnedMenu) return;
            _warnedMenu = true;
            Core.Log.Warning($"[{Name}] {msg}. The Music slider is unavailable; F11 and MusicVolume_Volume still work.");
        }

        /// <summary>
        /// Prunes rows whose objects are gone, then builds one row per UIAudioSettings in a loaded
        /// scene that has no row and hasn't failed. A failure in one host doesn't stop the others.
        /// </summary>
        private void ScanMenus(bool lastEarlyScan)
        {
            for (int i = _rows.Count - 1; i >= 0; i--)
            {
                var r = _rows[i];
                if (r.Host == null || r.Go == null || r.Slider == null) _rows.RemoveAt(i);
            }

            Il2CppBluePrince.UI.UIAudioSettings[] hosts;
            try { hosts = Resources.FindObjectsOfTypeAll<Il2CppBluePrince.UI.UIAudioSettings>(); }
            catch (Exception e) { WarnMenu($"can't look up the game's volume settings ({e.Message})"); return; }

            foreach (var host in hosts)
            {
                if (host == null || !host.gameObject.scene.IsValid()) continue;
                if (_failedHosts.Contains(host.Pointer)) continue;
                bool have = false;
                foreach (var r in _rows)
                    if (r.Host.Pointer == host.Pointer) { have = true; break; }
                if (have) continue;
                try
                {
                    var row = BuildRow(host);
                    if (row != null) _rows.Add(row);
                    else _failedHosts.Add(host.Pointer);
                }
                catch (Exception e)
                {
                    _failedHosts.Add(host.Pointer);
                    WarnMenu($"couldn't add the Music slider to '{FsmHooks.PathOf(host.gameObject)}': {e}");
                }
            }

            // Only on the 10 s early scan, so screens that appear late still have a chance before
            // the warning.
            if (lastEarlyScan && _expectMenu && _rows.Count == 0)
                WarnMenu("the game's Volume settings screen (UIAudioSettings) wasn't found");
        }

        // copy the game's volume slider rather than building one
        private MenuRow BuildRow(Il2CppBluePrince.UI.UIAudioSettings host)
        {
            // Returns null with a one-time warning when the host has no slider, the slider has no
            // parent, or the row lacks a UISlider.
            var orig = host.VolumeSlider;
            if (orig == null) { WarnMenu($"'{FsmHooks.PathOf(host.gameObject)}' has no VolumeSlider"); return null; }
            var origGo = orig.gameObject;
            var parent = origGo.transform.parent;
            if (parent == null) { WarnMenu("the game's volume slider has no parent"); return null; }

            // reuse a row left from an earlier pass
            var existing = parent.Find(RowName);
            // A row object of that name already under the parent is reused, so repeated passes
            // don't stack copies.
            var go = existing != null ? existing.gameObject : CreateRow(host, origGo, parent);
            if (go == null) return null;

            var sl = go.GetComponent<Il2CppBluePrince.UI.UISlider>();
            if (sl == null) { WarnMenu("the cloned row has no UISlider"); return null; }

            // Layout trouble is only logged; the row still works.
            try { LayoutOnce(parent, orig); }
            catch (Exception e) { Core.Log.Warning($"[{Name}] Music slider layout/labels: " + e.Message); }

            Core.Log.Msg($"[{Name}] Music slider added to '{FsmHooks.PathOf(parent.gameObject)}'");
            // WasActive starts false, so the first SyncMenuRows while it is visible loads the
            // current factor into it.
            return new MenuRow { Host = host, Slider = sl, Go = go };
        }

        // clone under an inactive holder so the copy's scripts don't wake up
        // before Strip removes them
        private static GameObject CloneInactive(GameObject src, Transform parent, string name)
        {
            // Instantiating under an inactive holder keeps the clone inactive in the hierarchy
            // until it is reparented after Strip. The finally block destroys the holder even if
            // Strip throws, and the clone goes with it in that case.
            var holder = new GameObject("QoL clone holder");
            holder.SetActive(false);
            try
            {
                var clone = UnityEngine.Object.Instantiate(src, holder.transform);
                clone.name = name;
                Strip(clone);
                clone.transform.SetParent(parent, false);
                return clone;
            }
            finally { UnityEngine.Object.Destroy(holder); }
        }

        /// <summary>
        /// Removes, on the object and its inactive children too, each PlayMakerFSM and each
        /// MonoBehaviour whose type name contains "Localiz" or "Settings" (case-sensitive).
        /// DestroyImmediate removes them before the clone is reparented into an active hierarchy.
        /// </summary>
        private static void Strip(GameObject go)
        {
            // drop FSMs, localizers and settings scripts so the copy neither
            // drives the game's own volume nor relabels itself
            foreach (var c in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (c == null) continue;
                string t = c.GetIl2CppType().Name;
                if (c.TryCast<Il2Cpp.PlayMakerFSM>() != null || t.Contains("Localiz") || t.Contains("Settings"))
                    UnityEngine.Object.DestroyImmediate(c);
            }
        }

        /// <summary>
        /// The clone is placed RowSpacing below the original and right after it in sibling order.
        /// It starts at the current Factor. Any failure while setting it up destroys the clone and
        /// rethrows, so ScanMenus marks the host failed. Navigation failures only warn once; the
        /// row then stays mouse-only.
        /// </summary>
        private GameObject CreateRow(Il2CppBluePrince.UI.UIAudioSettings host, GameObject origGo, Transform parent)
        {
            var go = CloneInactive(origGo, parent, RowName);
            try
            {
                var rt = go.transform;
                rt.localPosition = origGo.transform.localPosition + Vector3.down * RowSpacing;
                rt.SetSiblingIndex(origGo.transform.GetSiblingIndex() + 1);

                var sl = go.GetComponent<Il2CppBluePrince.UI.UISlider>();
                if (sl != null)
                {
                    sl.currentValue = Factor;
                    try
                    {
                        // Replaces the copied callback with one that does nothing; a failure here
                        // is only logged and the row is kept.
                        sl.OnValueChanged = (Il2CppBluePrince.UI.UISlider.FloatDelegate)new Action<float>(_ => { });
                    }
                    catch (Exception e) { Core.Log.Msg($"[{Name}] Music slider OnValueChanged: " + e.Message); }
                }

                // value changes are handled by SyncMenuRows; the copied
                // controller events would drive the game's own volume slider
                var gamepad = go.GetComponent<Il2CppBluePrince.Inputs.ControllerSelectable>();
                if (gamepad != null)
                {
                    // The FSM target is cleared and the copied events are replaced with empty
                    // ones.
                    gamepad.TargetFSM = null;
                    gamepad.OnUse = new UnityEngine.Events.UnityEvent();
                    gamepad.OnSelect = new UnityEngine.Events.UnityEvent();
                    gamepad.OnDeselect = new UnityEngine.Events.UnityEvent();
                }
            }
            catch
            {
                UnityEngine.Object.Destroy(go);
                throw;
            }

            try
            {
                var newSel = go.GetComponent<Il2CppBluePrince.Inputs.ControllerSelectable>();
                // Thrown into the catch below, which gives the one-time mouse-only warning.
                if (newSel == null) throw new Exception("the row has no ControllerSelectable");
                AddToSelector(host, origGo.GetComponent<Il2CppBluePrince.Inputs.ControllerSelectable>(), newSel);
            }
            catch (Exception e)
            {
                if (!_warnedNav)
                {
                    _warnedNav = true;
                    Core.Log.Warning($"[{Name}] keyboard/gamepad can't reach the Music slider ({e.Message}); mouse only");
                }
            }
            return go;
        }

        private bool _warnedNav;

        // insert the clone right after the original in the selector's
        // navigation list
        private void AddToSelector(Il2CppBluePrince.UI.UIAudioSettings host,
            Il2CppBluePrince.Inputs.ControllerSelectable origSel, Il2CppBluePrince.Inputs.ControllerSelectable clone)
        {
            // Without the original's selectable there is nothing to insert after.
            if (origSel == null) return;
            // look in the host first (inactive included), then in every
            // loaded selector
            Il2CppBluePrince.Inputs.ControllerSelector sel = null;
            int origIdx = -1;
            // Searches the host's selectors first, including inactive ones, then every selector in
            // a loaded scene. origIdx is the original's position in the first selector that lists
            // it.
            foreach (var s in host.GetComponentsInChildren<Il2CppBluePrince.Inputs.ControllerSelector>(true))
                if ((origIdx = IndexIn(s, origSel)) >= 0) { sel = s; break; }
            if (sel == null)
            {
                foreach (var s in Resources.FindObjectsOfTypeAll<Il2CppBluePrince.Inputs.ControllerSelector>())
                    if (s != null && s.gameObject.scene.IsValid() && (origIdx = IndexIn(s, origSel)) >= 0) { sel = s; break; }
            }
            if (sel == null)
            {
                if (!_warnedNav) { _warnedNav = true; Core.Log.Warning($"[{Name}] no ControllerSelector lists the game's volume slider; the Music slider is mouse-only"); }
                return;
            }
            // already wired
            if (IndexIn(sel, clone) >= 0) return;

            var cur = sel.Selectables;
            // Copies into a list one longer, inserting the clone right after the original, e.g.
            // [A, Volume, B] gives [A, Volume, Clone, B].
            var arr = new Il2CppReferenceArray<Il2CppBluePrince.Inputs.ControllerSelectable>(cur.Length + 1);
            int k = 0;
            for (int i = 0; i < cur.Length; i++)
            {
                arr[k++] = cur[i];
                if (i == origIdx) arr[k++] = clone;
            }
            sel.Selectables = arr;
        }

        /// <summary>
        /// Position of s in the selector's list by native pointer; -1 when the selector or its list
        /// is null, or s isn't listed.
        /// </summary>
        private static int IndexIn(Il2CppBluePrince.Inputs.ControllerSelector sel, Il2CppBluePrince.Inputs.ControllerSelectable s)
        {
            var arr = sel?.Selectables;
            if (arr == null) return -1;
            for (int i = 0; i < arr.Length; i++)
                if (arr[i] != null && arr[i].Pointer == s.Pointer) return i;
            return -1;
        }

        /// <summary>
        /// Vertical offset of the Music row and its label below the master slider, in the parent's
        /// local units.
        /// </summary>
        private const float RowSpacing = 1.7f;
        /// <summary>
        /// How far each text below the master slider is moved down to make room.
        /// </summary>
        private const float BelowShift = 0.6f;
        private const float LabelWidth = 1.6f;
        private const float LabelGap = 0.35f;

        // once per parent: move the texts below the master slider down and
        // put Master / Music labels left of the sliders
        private static void LayoutOnce(Transform parent, Il2CppBluePrince.UI.UISlider orig)
        {
            // The Music label marks a parent as already laid out, so a later call does nothing.
            if (parent.Find(MusicLabelName) != null) return;

            // Texts whose y in parent space lies below the slide area (or the slider when there is
            // none) move down by BelowShift. The original slider, the Music row and the Master
            // label are skipped.
            var oa = orig.SlideArea != null ? orig.SlideArea.transform : orig.transform;
            float ancY = parent.InverseTransformPoint(oa.position).y;
            for (int i = 0; i < parent.childCount; i++)
            {
                var c = parent.GetChild(i);
                if (c == orig.transform || c.name == RowName) continue;
                if (c.name == MasterLabelName) continue;
                if (c.GetComponent<Il2CppTMPro.TMP_Text>() == null) continue;
                if (parent.InverseTransformPoint(c.position).y >= ancY) continue;
                c.localPosition += Vector3.down * BelowShift;
            }

            var min = orig.MinLabel;
            if (min == null) return;
            // Master sits level with the original slider, Music RowSpacing lower, next to the new
            // row.
            if (parent.Find(MasterLabelName) == null) MakeLabel(min, parent, MasterLabelName, "Master", 0f);
            MakeLabel(min, parent, MusicLabelName, MusicParam, -RowSpacing);
        }

        /// <summary>
        /// Clones the slider's min label, renames it, right-aligns it on one line and widens it to
        /// LabelWidth. It is placed left of the min label by half the label's original width +
        /// LabelGap + 0.8, e.g. width 1 gives x -1.65, offset vertically by dy.
        /// </summary>
        private static void MakeLabel(Il2CppTMPro.TextMeshPro min, Transform parent, string name, string text, float dy)
        {
            var go = CloneInactive(min.gameObject, parent, name);
            var tmp = go.GetComponent<Il2CppTMPro.TMP_Text>();
            if (tmp != null)
            {
                tmp.text = text;
                // the min label is narrow; keep the longer text on one line
                tmp.horizontalAlignment = Il2CppTMPro.HorizontalAlignmentOptions.Right;
                tmp.textWrappingMode = Il2CppTMPro.TextWrappingModes.NoWrap;
                tmp.overflowMode = Il2CppTMPro.TextOverflowModes.Overflow;
            }
            var rt = go.GetComponent<RectTransform>();
            // 1 is used when the clone has no RectTransform.
            float w = 1f;
            if (rt != null) { w = rt.sizeDelta.x; rt.sizeDelta = new Vector2(LabelWidth, rt.sizeDelta.y); }
            var pos = parent.InverseTransformPoint(min.transform.position);
            go.transform.localPosition = pos + new Vector3(-(w * 0.5f + LabelGap + 0.8f), dy, 0f);
        }

        /// <summary>
        /// A hidden row saves any pending change when its menu closes. A row that just became
        /// visible loads the current factor. A visible row either takes a user change from the
        /// slider or follows a factor changed elsewhere, e.g. by F11. While muted the slider shows
        /// 0; dragging it to 0.35 sets the volume to 0.35 and unmutes.
        /// </summary>
        private void SyncMenuRows()
        {
            for (int i = _rows.Count - 1; i >= 0; i--)
            {
                var r = _rows[i];
                if (r.Go == null || r.Slider == null) { _rows.RemoveAt(i); continue; }

                if (!r.Go.activeInHierarchy)
                {
                    if (r.WasActive && _saveDirty) SavePrefs(); // save when the menu closes
                    r.WasActive = false;
                    continue;
                }

                float factor = Factor;
                if (!r.WasActive)
                {
                    r.WasActive = true;
                    Show(r, factor);
                    continue;
                }

                float v = r.Slider.Value; // 0..1, set by the game's slider input
                if (Mathf.Abs(v - r.Shown) > 0.0001f)
                {
                    r.Shown = v;
                    // E.g. 0.437 is stored as 0.44.
                    _volume.Value = Quantize(v);
                    if (_muted.Value) _muted.Value = false;
                    // Applied holds the new factor, so the else branch doesn't push the value back
                    // onto the slider next frame.
                    r.Applied = Factor;
                    MarkDirty(0.5f); // a drag is many events; write once after it settles
                }
                else if (Mathf.Abs(factor - r.Applied) > 0.0001f)
                {
                    Show(r, factor);
                }
            }
        }

        // store whole percentages
        private static float Quantize(float v) => Mathf.Clamp01(Mathf.Round(v * 100f) / 100f);

        /// <summary>
        /// Shown is read back from the slider rather than copied from value, so the next frame's
        /// comparison uses the same number the slider reports.
        /// </summary>
        private static void Show(MenuRow r, float value)
        {
            r.Slider.Value = value;
            r.Shown = r.Slider.Value;
            r.Applied = value;
        }

        /// <summary>
        /// Draws only on Repaint events, once per frame, while the toast's time hasn't run out.
        /// </summary>
        public override void OnGUI()
        {
            if (_toast == null || Time.unscaledTime >= _toastUntil) return;
            if (Event.current.type != EventType.Repaint) return;
            DrawToast();
        }

        private void DrawToast()
        {
            // 3% of the screen height, at least 12, e.g. 32 at 1080. The style is rebuilt only
            // when that size changes.
            int size = Mathf.Max(12, Mathf.RoundToInt(Screen.height * 0.03f));
            if (_toastStyle == null || size != _toastFont)
            {
                _toastFont = size;
                _toastStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = size,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = false,
                    clipping = TextClipping.Overflow,
                };
            }
            // Fully opaque until the last 0.4 s, then fades, e.g. 0.5 with 0.2 s left.
            float alpha = Mathf.Clamp01((_toastUntil - Time.unscaledTime) / 0.4f);
            // A full-width band 12% down from the top, 1.6 font sizes tall.
            var area = new Rect(0f, Screen.height * 0.12f, Screen.width, size * 1.6f);
            var shadow = new Rect(area.x, area.y, area.width, area.height);
            // The outline offset grows with the font, e.g. 32 / 14 ≈ 2.3 px, at least 1. Eight
            // dark copies drawn around the text form the outline.
            float o = Mathf.Max(1f, size / 14f);
            _toastStyle.normal.textColor = new Color(0f, 0f, 0f, 0.85f * alpha);
            for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                    if (x != 0 || y != 0)
                        GUI.Label(new Rect(shadow.x + x * o, shadow.y + y * o, shadow.width, shadow.height), _toast, _toastStyle);
            // The warm white text is drawn last, over the outline.
            _toastStyle.normal.textColor = new Color(1f, 0.97f, 0.88f, alpha);
            GUI.Label(area, _toast, _toastStyle);
        }
    }
}
