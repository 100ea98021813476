/*
 * Checks the music-volume feature, which drives the mixer's exposed "Music" parameter in decibels
 * and the in-scene music track's volume. F11 toggles mute, shows a message and saves the
 * preference. Depending on MusicVolume_IncludeCutscenes, the cutscene video source is moved
 * between the Music and Master groups. The second test covers a mixer with no Music group and a
 * mute key that can't be parsed, and expects a warning and a fallback for each.
 */
using BluePrinceQoL.Example;
using BluePrinceQoL.Features;
using MelonLoader;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

namespace BluePrinceQoL.Tests;

public class MusicVolumeTests
{
    [Fact]
    public void VolumeMuteAndCutsceneRouting()
    {
        Mod.Scene();
        using var v = Mod.With("MusicVolume_Volume", 0.5f);
        using var m = Mod.With("MusicVolume_Muted", false);
        var mixer = new AudioMixer { name = "Master Mixer" };
        // The mixer has a Master and a Music group; the video source is routed through them.
        AudioMixerGroup master = new() { name = "Master", audioMixer = mixer }, music = new() { name = "Music", audioMixer = mixer };
        mixer.Groups = [master, music];
        // The exposed "Music" parameter starts at 0 dB.
        mixer.SetFloat("Music", 0f);
        // The track under Main Camera/Music has its volume set directly, not through the mixer.
        var track = World.Go("Main Camera/Music").AddComponent<AudioSource>();
        var video = World.Go("Audio for Cam").AddComponent<AudioSource>();
        video.outputAudioMixerGroup = music;
        // The video object is inactive; the feature still moves its output group.
        video.gameObject.SetActive(false);

        Mod.Run(0.6f);
        // A volume of 0.5 maps to 20·log10(0.5) ≈ -6.02 dB, inside the accepted range.
        Assert.InRange(Db(mixer), -6.1f, -5.9f);
        Assert.Equal(0.5f, track.volume, 3);
        // With cutscenes not included, the video goes to Master so the music volume doesn't touch
        // it.
        Assert.Same(master, video.outputAudioMixerGroup);

        using (Mod.With("MusicVolume_IncludeCutscenes", true))
        {
            Mod.Press(KeyCode.F11);
            // Muting sets the parameter to -80 dB and the track volume to 0.
            Assert.Equal(-80f, Db(mixer));
            Assert.Equal(0f, track.volume);
            Assert.Contains("Music muted", GUI.Drawn);
            Assert.Contains("MusicVolume_Muted = true", File.ReadAllText(MelonPreferences.FilePath));
            // With cutscenes included, the video is put back on Music.
            Assert.Same(music, video.outputAudioMixerGroup);
        }

        // The second press unmutes, and with the using block ended the video returns to Master.
        Mod.Press(KeyCode.F11);
        Assert.InRange(Db(mixer), -6.1f, -5.9f);
        Assert.Equal(0.5f, track.volume, 3);
        Assert.Same(master, video.outputAudioMixerGroup);

        // A scene loaded right after a search that found no video: the new scene's video is moved on its first frames.
        UnityEngine.Object.Destroy(video.gameObject);
        // This frame lets a search run while no video exists, so the next scene's video must still
        // be found later.
        Mod.Frame();
        MelonHost.LoadScene(Mod.Instance, "Mount Holly Estate");
        video = World.Go("Audio for Cam").AddComponent<AudioSource>();
        video.outputAudioMixerGroup = music;
        Mod.Run(0.1f);
        Assert.Same(master, video.outputAudioMixerGroup);
    }

    /// <summary>
    /// NaN when the parameter can't be read, so the range checks fail instead of passing on a
    /// default.
    /// </summary>
    private static float Db(AudioMixer mixer) => mixer.GetFloat("Music", out var db) ? db : float.NaN;

    [Fact]
    public void MixerWithoutMusicGroupAndUnknownMuteKeyAreWarned()
    {
        // No Music group: warned once, the cutscene track stays where it is.
        Mod.Scene();
        using var cutscenes = Mod.With("MusicVolume_IncludeCutscenes", true);
        var mixer = new AudioMixer { name = "Master Mixer" };
        var master = new AudioMixerGroup { name = "Master", audioMixer = mixer };
        mixer.Groups = [master];
        mixer.SetFloat("Music", 0f);
        var video = World.Go("Audio for Cam").AddComponent<AudioSource>();
        video.outputAudioMixerGroup = master;
        // Two seconds of frames give the feature several tries, yet only one warning is expected.
        Mod.Run(2.1f);
        Assert.Single(Mod.Log, l => l.Contains("[WARNING] [MusicVolume] mixer 'Master Mixer' has no 'Music' group; cutscene videos are left on their own group"));
        Assert.Same(master, video.outputAudioMixerGroup);
        Assert.False(Mod.Logged("[ERROR] [MusicVolume]"));

        // A mute key that isn't one: warned, F11 instead.
        using var key = Mod.With("MusicVolume_MuteKey", "Ctrl+Nope");
        using var muted = Mod.With("MusicVolume_Muted", false);
        // A fresh feature instance reads the bad MuteKey during Init, which is where the warning
        // comes from.
        var music = new MusicVolumeFeature();
        music.Init();
        Assert.True(Mod.Logged("[WARNING] [MusicVolume] can't parse hotkey 'Ctrl+Nope', using the default"));
        Input.Press(KeyCode.F11);
        music.OnUpdate();
        // The press is reported during OnUpdate and cleared by EndFrame, and the fallback F11 key
        // mutes.
        Input.EndFrame();
        Assert.True(Mod.Pref<bool>("MusicVolume_Muted").Value);
    }
}
