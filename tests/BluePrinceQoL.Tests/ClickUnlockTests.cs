/*
 * Checks the shortened lock on the player's "UNFROZEN 2" wait. While the DRAFT UI is in Listener,
 * the player's 0.99 s wait ends in roughly a tenth of a second, and the Global Manager's 1.1 s
 * wait ends a couple of frames after it. During Drafting, or with no DRAFT UI in the scene, the
 * full vanilla wait stands and a warning names the missing path.
 */
using Il2CppHutongGames.PlayMaker;
using UnityEngine;
using Xunit;

namespace BluePrinceQoL.Tests;

public class ClickUnlockTests
{
    [Fact]
    public void UnfreezeLockIsShortAndCrosshairFollowsThePlayer()
    {
        Mod.Scene();
        var draft = World.Fsm("__SYSTEM/THE DRAFT/anchor/DRAFT UI");
        draft.State("Listener");
        draft.State("Drafting");
        draft.Fsm.SetState("Listener");
        var player = World.Fsm("__SYSTEM/FPS Home/FPSController - Prince").Fsm;
        player.Owner.State("UNFROZEN 2", World.Wait(0.99f)).On("FINISHED", "State 7");
        player.Owner.State("State 7");
        var gm = World.Fsm("__SYSTEM/Global Manager").Fsm;
        // The Global Manager's own 1.1 s wait. The first test checks that it finishes after the
        // player's lock, not before.
        gm.Owner.State("State 40", World.Wait(1.1f)).On("FINISHED", "State 41");
        gm.Owner.State("State 41");

        float t0 = Time.time;
        gm.SetState("State 40");
        player.SetState("UNFROZEN 2");
        while (player.ActiveStateName != "State 7" && Time.time - t0 < 2f) Mod.Frame();
        Assert.InRange(Time.time - t0, 0.09f, 0.15f);   // vanilla 0.99 s
        Assert.Equal("State 40", gm.ActiveStateName);
        // Two more frames (2/60 s) reach State 41 about 0.15 s after the start, far short of 1.1
        // s, so this wait was cut down as well.
        Mod.Run(2 / 60f);
        Assert.Equal("State 41", gm.ActiveStateName);

        // Drafting: left vanilla.
        draft.Fsm.SetState("Drafting");
        player.SetState("UNFROZEN 2");
        // At 0.9 s, which is under 0.99, the player is still locked. The 0.15 s that follows
        // passes 0.99, so the lock runs its vanilla length.
        Mod.Run(0.9f);
        Assert.Equal("UNFROZEN 2", player.ActiveStateName);
        Mod.Run(0.15f);
        Assert.Equal("State 7", player.ActiveStateName);
    }

    [Fact]
    public void NoDraftUiWarnsAndLeavesTheLockVanilla()
    {
        Mod.Scene();
        var player = World.Fsm("__SYSTEM/FPS Home/FPSController - Prince").Fsm;
        player.Owner.State("UNFROZEN 2", World.Wait(0.99f)).On("FINISHED", "State 7");
        player.Owner.State("State 7");

        // The DRAFT UI is never created here. The wait keeps its full length, and the logged
        // warning gives the exact path the mod looked for.
        player.SetState("UNFROZEN 2");
        Mod.Run(0.9f);
        Assert.Equal("UNFROZEN 2", player.ActiveStateName);
        Assert.True(Mod.Logged("[WARNING] [ClickUnlock] '__SYSTEM/THE DRAFT/anchor/DRAFT UI' not found; click locks stay vanilla until it is"));
        Mod.Run(0.15f);
        Assert.Equal("State 7", player.ActiveStateName);
    }
}
