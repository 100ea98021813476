/*
 * Checks the pickup-skip feature in three ways. Clicking an item snaps its shrink tween to the
 * end, and the pickup state then finishes on the next frame. A "You Found" card skips its wait and
 * is clicked away automatically, but only once a pending freeze has fired, and it gives up after
 * ten seconds. F9 sends UnFreeze to the player's FSM and warns when that FSM is missing.
 */
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using UnityEngine;
using Xunit;

namespace BluePrinceQoL.Tests;

public class PickupSkipTests
{
    // A "You Found" card: a wait, then it waits for the click.
    private static Il2Cpp.PlayMakerFSM Card()
    {
        var card = World.Fsm("You Found Text/You Found Key");
        // The card shows for 2 s, then waits in Wait Click until a "click" event sends it to Exit.
        card.State("Show", World.Wait(2f)).On("FINISHED", "Wait Click");
        card.State("Wait Click").On("click", "Exit");
        card.State("Exit");
        return card;
    }

    [Fact]
    public void PickupSnapsAndCardIsClickedAwayAndF9Unfreezes()
    {
        Mod.Scene();
        var item = World.Fsm("Key Item");
        item.State("Idle").On("click", "Pickup");
        // The pickup shrinks the item to zero over 1 s and despawns it after 0.5 s; the "scaled"
        // event leads to Gone.
        var scale = new iTweenScaleTo
        {
            gameObject = World.Owner(), vectorScale = Vector3.zero, time = 1f,
            finishEvent = FsmEvent.GetFsmEvent("scaled")
        };
        item.State("Pickup", scale, new PmtDeSpawn { delay = 0.5f }).On("scaled", "Gone");
        item.State("Gone");
        var card = Card();
        var player = World.Fsm("__SYSTEM/FPS Home/FPSController - Prince");
        player.State("Frozen").On("UnFreeze", "Free");
        player.State("Free");
        player.Fsm.SetState("Frozen");

        item.Fsm.SetState("Idle");
        item.Fsm.Event("click");
        // The scale is already 0 on the click itself, while the state stays Pickup until the next
        // frame.
        Assert.Equal(0f, item.transform.localScale.x);
        Assert.Equal("Pickup", item.ActiveStateName);
        Mod.Frame();
        Assert.Equal("Gone", item.ActiveStateName);

        card.Fsm.SetState("Show");
        Mod.Frame();
        // One frame skips the card's 2 s wait, and the frame after that clicks it away.
        Assert.Equal("Wait Click", card.ActiveStateName);
        Mod.Frame();
        Assert.Equal("Exit", card.ActiveStateName);

        Mod.Press(KeyCode.F9);
        // F9 moves the frozen player to Free through the UnFreeze event.
        Assert.Equal("Free", player.ActiveStateName);
    }

    [Fact]
    public void ClickWaitsForDelayedFreezeAndGivesUpAfterTenSeconds()
    {
        Mod.Scene();
        var freezer = World.Fsm("Freezer");
        // The freezer sends Freeze after half a second, so the card should wait for it before
        // being clicked.
        freezer.State("Go", new SendEvent { sendEvent = FsmEvent.GetFsmEvent("Freeze"), delay = 0.5f });
        var card = Card();
        freezer.Fsm.SetState("Go");
        card.Fsm.SetState("Wait Click");
        Mod.Run(0.5f);
        // At 0.5 s the freeze hasn't been seen, so the card stays; by 0.7 s it has been clicked.
        Assert.Equal("Wait Click", card.ActiveStateName);
        Mod.Run(0.2f);
        Assert.Equal("Exit", card.ActiveStateName);

        freezer.Fsm.SetState("Go");
        card.Fsm.SetState("Wait Click");
        // With time stopped, the delayed Freeze never fires.
        Time.timeScale = 0f;
        Mod.Run(10.1f);
        // After ten seconds of waiting the card is logged as not auto-clicked.
        Assert.True(Mod.Logged("was not auto-clicked"));
        Time.timeScale = 1f;
        Mod.Run(1f);
        // Once it has given up, the card is not clicked even after time resumes.
        Assert.Equal("Wait Click", card.ActiveStateName);
    }

    [Fact]
    public void F9WithoutPlayerFsmWarns()
    {
        Mod.Scene();
        World.Fsm("__SYSTEM/FPS Home/FPSController - Prince", "Camera");   // the player, without its "FSM"

        Mod.Press(KeyCode.F9);
        // The warning names the player path and the FSM that was expected.
        Assert.True(Mod.Logged("[PickupSkip] unfreeze: '__SYSTEM/FPS Home/FPSController - Prince' FSM not found"));
    }
}
