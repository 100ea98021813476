using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using Xunit;

namespace BluePrinceQoL.Tests;

public class DigSpeedTests
{
    [Fact]
    public void PileDigAndFadeBackShortenedOnlyWhileDigEngineIdle()
    {
        Mod.Scene();
        var engine = World.Fsm("__SYSTEM/Utility/Dig Engine");
        engine.State("Idle").On("dig", "Reward");
        engine.State("Reward").On("FINISHED", "Idle");
        engine.SetState("Idle");
        var pile = World.Fsm("DIRT PILE (2)");
        var fadeOut = new CameraFadeOut { time = 1f };
        var hold = World.Wait(2f);
        var fadeIn = new CameraFadeIn { time = 1f };
        pile.State("Dig", new SetFsmBool { variableName = "Detector Shovel", setValue = true }, fadeOut, hold)
            .On("FINISHED", "Land");
        pile.State("Land", new SendEvent { sendEvent = FsmEvent.GetFsmEvent("Go") }, fadeIn);

        pile.SetState("Dig");
        Assert.Equal((0.25f, 0.5f), (fadeOut.time.Value, hold.time.Value));
        Assert.InRange(Mod.RunUntil(() => pile.ActiveStateName == "Land"), 0.4f, 0.6f);
        Assert.Equal(0.25f, fadeIn.time.Value);
        Mod.Frame();
        Assert.Equal((1f, 2f), (fadeOut.time.Value, hold.time.Value));

        engine.SetState("Reward"); // still handing out the last reward
        pile.SetState("Dig");
        Assert.Equal((1f, 2f), (fadeOut.time.Value, hold.time.Value));
        pile.Fsm.Event("FINISHED");
        Assert.Equal(1f, fadeIn.time.Value);
        Assert.True(Mod.Logged("[DigSpeed] Dig Engine still busy"));
    }

    [Fact]
    public void NoDigEngineLeavesTheDigVanillaWithAWarning()
    {
        Mod.Scene();
        var pile = World.Fsm("DIRT PILE (1)");
        var fadeOut = new CameraFadeOut { time = 1f };
        var hold = World.Wait(2f);
        var fadeIn = new CameraFadeIn { time = 1f };
        pile.State("Dig", new SetFsmBool { variableName = "Detector Shovel", setValue = true }, fadeOut, hold)
            .On("FINISHED", "Land");
        pile.State("Land", new SendEvent { sendEvent = FsmEvent.GetFsmEvent("Go") }, fadeIn);

        pile.SetState("Dig");
        Assert.Equal((1f, 2f), (fadeOut.time.Value, hold.time.Value));
        pile.Fsm.Event("FINISHED");
        Assert.Equal(1f, fadeIn.time.Value);
        Assert.True(Mod.Logged("[DigSpeed] '__SYSTEM/Utility/Dig Engine' FSM not found; digs stay vanilla"));
    }
}
