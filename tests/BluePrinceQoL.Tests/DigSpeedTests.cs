/*
 * Tests the faster shovel dig on dirt piles. The Dig state's fade out and hold, and then the Land
 * state's fade in, are cut to a quarter. This only happens when the Dig Engine FSM is in Idle at
 * the moment Dig is entered, and the original values come back a frame after the state is left. A
 * busy engine is logged, and a missing one is warned about; in both cases the dig keeps its
 * vanilla timings.
 */
using Il2Cpp;
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using Xunit;

namespace BluePrinceQoL.Tests;

public class DigSpeedTests
{
    // A dirt pile dug with the shovel: fade out 1 s, hold 2 s, then land and fade in 1 s.
    private static (PlayMakerFSM, CameraFadeOut, Wait, CameraFadeIn) Pile(string name)
    {
        var pile = World.Fsm(name);
        var fadeOut = new CameraFadeOut { time = 1f };
        var hold = World.Wait(2f);
        var fadeIn = new CameraFadeIn { time = 1f };
        // The FINISHED event from the hold leads on to Land.
        pile.State("Dig", new SetFsmBool { variableName = "Detector Shovel", setValue = true }, fadeOut, hold)
            .On("FINISHED", "Land");
        pile.State("Land", new SendEvent { sendEvent = FsmEvent.GetFsmEvent("Go") }, fadeIn);
        return (pile, fadeOut, hold, fadeIn);
    }

    [Fact]
    public void PileDigAndFadeBackShortenedOnlyWhileDigEngineIdle()
    {
        Mod.Scene();
        var engine = World.Fsm("__SYSTEM/Utility/Dig Engine");
        // Only Idle counts as free. A dig moves the engine to Reward until FINISHED brings it
        // back.
        engine.State("Idle").On("dig", "Reward");
        engine.State("Reward").On("FINISHED", "Idle");
        engine.SetState("Idle");
        var (pile, fadeOut, hold, fadeIn) = Pile("DIRT PILE (2)");

        pile.SetState("Dig");
        // Each value is cut to a quarter on entry: 1 → 0.25 and 2 → 0.5. Land therefore follows
        // about half a second later.
        Assert.Equal((0.25f, 0.5f), (fadeOut.time.Value, hold.time.Value));
        Assert.InRange(Mod.RunUntil(() => pile.ActiveStateName == "Land"), 0.4f, 0.6f);
        Assert.Equal(0.25f, fadeIn.time.Value);
        // One frame after leaving Dig, the actions hold 1 and 2 s again.
        Mod.Frame();
        Assert.Equal((1f, 2f), (fadeOut.time.Value, hold.time.Value));

        engine.SetState("Reward"); // still handing out the last reward
        pile.SetState("Dig");
        Assert.Equal((1f, 2f), (fadeOut.time.Value, hold.time.Value));
        // FINISHED is sent by hand so the vanilla 2 s hold doesn't have to run out.
        pile.Fsm.Event("FINISHED");
        Assert.Equal(1f, fadeIn.time.Value);
        Assert.True(Mod.Logged("[DigSpeed] Dig Engine still busy"));
    }

    [Fact]
    public void NoDigEngineLeavesTheDigVanillaWithAWarning()
    {
        Mod.Scene();
        var (pile, fadeOut, hold, fadeIn) = Pile("DIRT PILE (1)");

        pile.SetState("Dig");
        Assert.Equal((1f, 2f), (fadeOut.time.Value, hold.time.Value));
        pile.Fsm.Event("FINISHED");
        Assert.Equal(1f, fadeIn.time.Value);
        Assert.True(Mod.Logged("[DigSpeed] '__SYSTEM/Utility/Dig Engine' FSM not found; digs stay vanilla"));
    }
}
