using BluePrinceQoL.Example;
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
        AudioMixerGroup master = new() { name = "Master", audioMixer = mixer }, music = new() { name = "Music", audioMixer = mixer };
        mixer.Groups = [master, music];
        mixer.SetFloat("Music", 0f);
        var track = World.Go("Main Camera/Music").AddComponent<AudioSource>();
        var video = World.Go("Audio for Cam").AddComponent<AudioSource>();
        video.outputAudioMixerGroup = music;
        video.gameObject.SetActive(false);

        Mod.Run(0.6f);
        Assert.InRange(Db(mixer), -6.1f, -5.9f);
        Assert.Equal(0.5f, track.volume, 3);
        Assert.Same(master, video.outputAudioMixerGroup);

        using (Mod.With("MusicVolume_IncludeCutscenes", true))
        {
            Mod.Press(KeyCode.F11);
            Assert.Equal(-80f, Db(mixer));
            Assert.Equal(0f, track.volume);
            Assert.Contains("Music muted", GUI.Drawn);
            Assert.Contains("MusicVolume_Muted = true", File.ReadAllText(MelonPreferences.FilePath));
            Assert.Same(music, video.outputAudioMixerGroup);
        }

        Mod.Press(KeyCode.F11);
        Assert.InRange(Db(mixer), -6.1f, -5.9f);
        Assert.Equal(0.5f, track.volume, 3);
        Assert.Same(master, video.outputAudioMixerGroup);

        // A scene loaded right after a search that found no video: the new scene's video is moved on its first frames.
        UnityEngine.Object.Destroy(video.gameObject);
        Mod.Frame();
        MelonHost.LoadScene(Mod.Instance, "Mount Holly Estate");
        video = World.Go("Audio for Cam").AddComponent<AudioSource>();
        video.outputAudioMixerGroup = music;
        Mod.Run(0.1f);
        Assert.Same(master, video.outputAudioMixerGroup);
    }

    private static float Db(AudioMixer mixer) => mixer.GetFloat("Music", out var db) ? db : float.NaN;
}
