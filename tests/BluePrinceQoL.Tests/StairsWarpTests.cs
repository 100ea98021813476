/*
 * Checks the stairs-skip warp on FSMs built to the shape the mod looks for. A matching trigger has
 * its fade-out, black wait, player move and fade-in shortened while each state runs, the player
 * still lands, and each value is put back once its state is left. A trigger of any other shape
 * gets a warning and keeps its full timings. The checks are made right after entering, after
 * running to the next state, and one frame later.
 */
using Il2Cpp;
using Il2CppDG.Tweening;
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using UnityEngine;
using Xunit;

namespace BluePrinceQoL.Tests;

public class StairsWarpTests
{
    /// <summary>
    /// Builds a FINISHED transition by hand, because these states are made directly instead of
    /// through World.State and On.
    /// </summary>
    static FsmTransition Finished(string to) => new() { FsmEvent = FsmEvent.Finished, ToState = to };

    [Fact]
    public void Speed4ShortensTheWarpRestoresItAndLandsThePlayer()
    {
        // The trigger must be named "STAIRS SKIP". Its down state holds QuickFreeze, a fade-out, a
        // 3 s wait and a delayed player move, in that order.
        Mod.Scene();
        var player = new GameObject("Player");
        var fsm = new GameObject("STAIRS SKIP").AddComponent<PlayMakerFSM>().Fsm;
        var fadeOut = new CameraFadeOut { time = 1f };
        var wait = new Wait { time = 3f, finishEvent = FsmEvent.Finished };
        var to = new Vector3(0f, 10f, 0f);
        var move = new DotweenMoveTransformTo
        {
            gameObject = new FsmOwnerDefault { OwnerOption = OwnerDefaultOption.SpecifyGameObject, GameObject = player },
            to = to, duration = 2f, setDelay = 1f,
        };
        var fadeIn = new CameraFadeIn { time = 2f, finishEvent = FsmEvent.Finished };
        fsm.States = new[]
        {
            new FsmState(fsm) { Name = "Idle" },
            new FsmState(fsm) { Name = "Fade Out", Transitions = new[] { Finished("Fade 1") }, Actions = new FsmStateAction[]
                { new SendEvent { sendEvent = FsmEvent.GetFsmEvent("QuickFreeze") }, fadeOut, wait, move } },
            new FsmState(fsm) { Name = "Fade 1", Transitions = new[] { Finished("Idle") }, Actions = new FsmStateAction[]
                { new SendEvent { sendEvent = FsmEvent.GetFsmEvent("QuickUnfreeze") }, fadeIn } },
        };

        fsm.SetState("Fade Out");
        // Worked at speed 4: the fade-out is 1/4 = 0.25 s, the move is 2/4 = 0.5 s after a delay
        // of 1/4 = 0.25 s, so the move ends at 0.75 s.
        Assert.True(Mod.Logged("fade-out 1.00s -> 0.25s, black 3.0s -> 1.15s, move ends at 0.75s"));
        // The last duration handed to DOTween is the move's, so 0.5 shows the tween started with
        // the quartered value.
        Assert.Equal(0.5f, DOTween.StartedDurations[^1]);                        // the move ran shortened
        Assert.Equal((2f, 1f), (move.duration.Value, move.setDelay.Value));      // and is back after the enter
        Assert.Equal(0.25f, fadeOut.time.Value);

        // Runs simulated time until the FINISHED transition fires, which ends the shortened black
        // wait.
        Mod.RunUntil(() => fsm.ActiveStateName == "Fade 1");
        Assert.Equal(to, player.transform.position);                             // the tween left short is completed
        Assert.Equal(0.5f, fadeIn.time.Value);
        Assert.True(Mod.Logged("fade-in 2.00s -> 0.50s"));
        // Restoring the down state's values waits for a frame after it is left, so they are
        // checked only after Mod.Frame.
        Mod.Frame();
        Assert.Equal((1f, 3f), (fadeOut.time.Value, wait.time.Value));           // down state left: restored

        // Leaves the up state the same way, through its FINISHED transition to Idle.
        fsm.Event(FsmEvent.Finished);
        Mod.Frame();
        Assert.Equal(2f, fadeIn.time.Value);                                     // up state left: restored
    }

    [Fact]
    public void TriggerOfAnotherShapeIsLeftVanilla()
    {
        Mod.Scene();
        var move = new DotweenMoveTransformTo { gameObject = World.Target(World.Go("Player")), to = new Vector3(0f, 10f, 0f), duration = 2f, setDelay = 0f };
        var fadeOut = new CameraFadeOut { time = 1f, realTime = true };
        LeftVanilla("STAIRS SKIP 1", fadeOut, move);                      // a fade-out on real time
        // Neither the real-time fade-out nor the move is touched: the move still starts with its
        // full 2 s.
        Assert.Equal((1f, 2f), (fadeOut.time.Value, DOTween.StartedDurations[^1]));
        LeftVanilla("STAIRS SKIP 2", new CameraFadeOut { time = 1f });    // a trigger that moves nothing
    }

    // A trigger of the shape above whose down state holds `down` beside its QuickFreeze and 3 s wait: warned of, left vanilla.
    static void LeftVanilla(string name, params FsmStateAction[] down)
    {
        var fsm = World.Fsm(name);
        var fadeIn = new CameraFadeIn { time = 2f, finishEvent = FsmEvent.Finished };
        fsm.State("Idle");
        // The down state is QuickFreeze, a 3 s wait, then the given actions spread in after them.
        fsm.State("Fade Out", [new SendEvent { sendEvent = FsmEvent.GetFsmEvent("QuickFreeze") }, World.Wait(3f), .. down]).On("FINISHED", "Fade 1");
        fsm.State("Fade 1", new SendEvent { sendEvent = FsmEvent.GetFsmEvent("QuickUnfreeze") }, fadeIn).On("FINISHED", "Idle");

        fsm.SetState("Fade Out");
        Assert.True(Mod.Logged($"[WARNING] [StairsWarp] '{name}' doesn't match the analysed stairs skip; left vanilla"));
        // RunUntil returns the simulated time elapsed, which must cover the whole unshortened
        // wait.
        Assert.InRange(Mod.RunUntil(() => fsm.Fsm.ActiveStateName == "Fade 1"), 2.99f, 3.05f);   // black for the full 3 s
        Assert.Equal(2f, fadeIn.time.Value);
    }
}
