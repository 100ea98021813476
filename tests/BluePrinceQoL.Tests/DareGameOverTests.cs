/*
 * Tests the dare game-over speed-ups. Entering the game-over states cuts the music wait from 5 to
 * 1 s, the fade from 4 to 1 s and the menu delay from 10 to 3 s. A skip key runs time at ten times
 * speed until the menu button state is reached. Unparseable key names are warned about, and the
 * menu delay never goes below 0.05 s.
 */
using Il2CppHutongGames.PlayMaker.Actions;
using UnityEngine;
using Xunit;

namespace BluePrinceQoL.Tests;

public class DareGameOverTests
{
    [Fact]
    public void WaitsShortenedAndSkipKeyFastForwardsToTheMenuButton()
    {
        Mod.Scene();
        // Keys are given as a comma list. An unknown name is warned about, and the rest of the
        // list still counts, so Return still works.
        using var _ = Mod.With("DareGameOver_SkipKeys", "Nope, Return");
        Assert.True(Mod.Logged("[DareGameOver] unknown key 'Nope'"));
        var gameOver = World.Fsm("DARE ENGINE/GAME OVER");
        gameOver.State("pre fade 7");
        var music = World.Wait(5f);
        var fade = new TrackFadeToVolumeAction { fadeTime = 4f };
        var free = World.Fsm("DARE ENGINE/Wait for Free");
        free.State("State 4", music, fade);
        var menu = World.Fsm("Selector/Main Menu");
        var delay = World.Wait(10f);
        menu.State("State 1", delay).On("FINISHED", "State 3");
        menu.State("State 3");

        gameOver.SetState("pre fade 7");
        free.SetState("State 4");
        menu.SetState("State 1");
        Assert.Equal((1f, 1f, 3f), (music.time.Value, fade.fadeTime.Value, delay.time.Value));

        Mod.Run(0.8f);
        // The skip raises Time.timeScale to 10 until the main menu reaches State 3. Then it goes
        // back to 1, and one frame later the delay's 10 s is restored.
        Mod.Press(KeyCode.Return);
        Assert.Equal(10f, Time.timeScale);
        Mod.RunUntil(() => menu.ActiveStateName == "State 3");
        Assert.Equal(1f, Time.timeScale);
        Mod.Frame();
        Assert.Equal(10f, delay.time.Value);
    }

    [Fact]
    public void NoneSkipKeyWarnedAndMenuDelayKeptAboveItsFloor()
    {
        Mod.Scene();
        // "None" is treated as just another unknown key name.
        using var _ = Mod.With("DareGameOver_SkipKeys", "None");
        using var __ = Mod.With("DareGameOver_MenuDelay", 0f);
        Assert.True(Mod.Logged("[DareGameOver] unknown key 'None'"));
        var menu = World.Fsm("Selector/Main Menu");
        var delay = World.Wait(10f);
        menu.State("State 1", delay);

        menu.SetState("State 1");
        Assert.Equal(0.05f, delay.time.Value);   // 0 s floored at 0.05
    }
}
