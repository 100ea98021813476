/*
 * Tests the camera zoom on a sender under Dining Room that sends CamTarget, and on a player State
 * 3 that multiplies, clamps and tweens by CamDistance. The first test checks that the clamp is
 * scaled only while the player state's actions enter, and that the sender's follow-up wait is cut
 * once. The second checks that a player state of another shape stays vanilla and warns once.
 */
using Il2Cpp;
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using UnityEngine;
using Xunit;

namespace BluePrinceQoL.Tests;

public class CameraZoomTests
{
    // Reads what the state's actions see in OnEnter.
    private sealed class Probe(Action a) : FsmStateAction
    {
        public override void OnEnter() => a();
    }

    /// <summary>
    /// CamDistance is a variable, not a constant, and the player tween's duration reads it.
    /// </summary>
    private static FsmFloat Cam() => new() { Name = "CamDistance", UseVariable = true };

    [Fact]
    public void DiningZoomIsScaledThenVanillaAgain()
    {
        Mod.Scene();
        using var _ = Mod.With("CameraZoom_Speed", 4f);
        var dishes = new GameObject("C - Dining Room Dishes");
        dishes.transform.SetParent(new GameObject("Dining Room").transform);
        var sender = dishes.AddComponent<PlayMakerFSM>().Fsm;
        var cover = new Wait { time = 1f };
        sender.States = new[]
        {
            new FsmState(sender)
            {
                Name = "Zoom", Actions = new FsmStateAction[] { new SendEvent { sendEvent = FsmEvent.GetFsmEvent("CamTarget"), delay = 0f } },
                Transitions = new[] { new FsmTransition { FsmEvent = FsmEvent.Finished, ToState = "Eat" } },
            },
            new FsmState(sender) { Name = "Eat", Actions = new FsmStateAction[] { cover } },
        };
        var player = new GameObject("FPSController - Prince").AddComponent<PlayMakerFSM>().Fsm;
        var clamp = new FloatClamp { floatVariable = Cam(), minValue = 0.5f, maxValue = 2f };
        (float, float) seen = default;
        player.States = new[]
        {
            new FsmState(player)
            {
                Name = "State 3", Actions = new FsmStateAction[]
                {
                    new FloatOperator { float1 = 2f, float2 = 0.5f, operation = FloatOperator.Operation.Multiply },
                    clamp, new DotweenMoveTransformTo { duration = Cam() },
                    new Probe(() => seen = (clamp.minValue.Value, clamp.maxValue.Value)),
                },
            },
        };

        // Entering Zoom arms the zoom, and the player entry that follows is the one scaled.
        sender.SetState("Zoom");
        player.SetState("State 3");
        Assert.True(Mod.Logged("[CameraZoom] Dining zoom 1.00s -> 0.25s"));
        // While the actions enter, both clamp bounds read the scaled 0.25. Afterwards they are
        // back to 0.5 and 2.
        Assert.Equal((0.25f, 0.25f), seen);
        Assert.Equal((0.5f, 2f), (clamp.minValue.Value, clamp.maxValue.Value));
        sender.Event("FINISHED");
        // FINISHED enters Eat, the armed follow-up, so its constant wait is cut. With speed 4 this
        // gives max(0.25, 0.25 + margin) = 0.28, which means a margin of 0.03.
        Assert.Equal(0.28f, cover.time.Value, 3);   // max(1 / 4, 0.25 + margin)

        // Next entries, not armed: vanilla.
        sender.SetState("Eat");
        player.SetState("State 3");
        Assert.Equal(1f, cover.time.Value);
        Assert.Equal((0.5f, 2f), seen);
    }

    [Fact]
    public void PlayerTweenOfAnotherShapeWarnsOnceAndStaysVanilla()
    {
        Mod.Scene();
        using var _ = Mod.With("CameraZoom_Speed", 4f);
        var sender = World.Fsm("Dining Room/C - Dining Room Dishes");
        sender.State("Zoom", new SendEvent { sendEvent = FsmEvent.GetFsmEvent("CamTarget"), delay = 0f }).On("FINISHED", "Eat");
        var cover = World.Wait(1f);
        sender.State("Eat", cover);
        var player = World.Fsm("FPSController - Prince");
        var clamp = new FloatClamp { floatVariable = Cam(), minValue = 0.5f, maxValue = 2f };
        (float, float) seen = default;
        // An Add in place of the Multiply makes the state fail the expected shape.
        player.State("State 3",
            new FloatOperator { float1 = 2f, float2 = 0.5f, operation = FloatOperator.Operation.Add },   // not a Multiply
            clamp, new DotweenMoveTransformTo { duration = Cam() },
            new Probe(() => seen = (clamp.minValue.Value, clamp.maxValue.Value)));

        // Two rounds show that the warning appears once, not once per entry.
        for (var i = 0; i < 2; i++)
        {
            sender.SetState("Zoom");
            player.SetState("State 3");
            Assert.Equal((0.5f, 2f), seen);
            sender.SendEvent("FINISHED");
            Assert.Equal(1f, cover.time.Value);
        }
        Assert.Single(Mod.Log, l => l.Contains("[WARNING] [CameraZoom] player 'State 3' doesn't look as expected; leaving zooms vanilla"));
        // No zoom line is logged, so nothing was scaled.
        Assert.False(Mod.Logged("[CameraZoom] Dining zoom"));
    }
}
