using BluePrinceQoL.Util;
using UnityEngine;
using UnityEngine.Audio;

namespace BluePrinceQoL.Features
{
    // Cutscene videos play through one AudioSource ("Audio for Cam") on the
    // Music mixer group. MusicVolume_IncludeCutscenes = false moves it to
    // Master so that muting music leaves cutscenes audible; true puts it back.
    public partial class MusicVolumeFeature
    {
        // the source search walks every AudioSource: at most once a second,
        // not on each slider event
        private const float CutsceneSearchEvery = 1f;
        private float _nextCutsceneSearch;

        private void RouteCutscenes()
        {
            if (_mixer == null) return;

            if (_musicGroup == null || _masterGroup == null)
            {
                _masterGroup = FindGroup("Master");
                _musicGroup = FindGroup(MusicParam);
                if (_musicGroup == null || _masterGroup == null)
                {
                    if (!_warnedGroups)
                    {
                        _warnedGroups = true;
                        Core.Log.Warning($"[{Name}] mixer '{_mixer.name}' has no '{(_masterGroup == null ? "Master" : MusicParam)}' group; cutscene videos are left on their own group");
                    }
                    return;
                }
            }

            if (_cutsceneSrc == null)
            {
                if (Time.unscaledTime < _nextCutsceneSearch) return;
                _nextCutsceneSearch = Time.unscaledTime + CutsceneSearchEvery;
                // inactive too: the video object is off until a cutscene plays
                foreach (var s in Resources.FindObjectsOfTypeAll<AudioSource>())
                {
                    if (s == null || !s.gameObject.scene.IsValid()) continue;
                    if (FsmHooks.PathOf(s.gameObject) == CutsceneSourcePath) { _cutsceneSrc = s; break; }
                }
                if (_cutsceneSrc == null) return;
            }

            var cur = _cutsceneSrc.outputAudioMixerGroup;
            if (cur == null) return;
            // only move it between Music and Master; any other group is the game's choice
            if (cur.Pointer != _musicGroup.Pointer && cur.Pointer != _masterGroup.Pointer) return;
            var want = _cutscenes.Value ? _musicGroup : _masterGroup;
            if (cur.Pointer == want.Pointer) return;
            _cutsceneSrc.outputAudioMixerGroup = want;
            Core.Log.Msg($"[{Name}] cutscene video audio '{CutsceneSourcePath}' moved from '{cur.name}' to '{want.name}'");
        }

        // FindMatchingGroups matches sub-paths ("Master" also finds
        // "Master/Music"): keep the group of that exact name
        private AudioMixerGroup FindGroup(string name)
        {
            var groups = _mixer.FindMatchingGroups(name);
            if (groups == null) return null;
            foreach (var g in groups)
                if (g != null && g.name == name) return g;
            return null;
        }
    }
}
