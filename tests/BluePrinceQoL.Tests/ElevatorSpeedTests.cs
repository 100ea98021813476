using UnityEngine;
using Xunit;

namespace BluePrinceQoL.Tests;

public class ElevatorSpeedTests
{
    [Fact]
    public void RideRaisesTimeScaleCappedAndLeavingPutsItBack()
    {
        Mod.Scene();
        using var _ = Mod.With("ElevatorSpeed_Speed", 8f);
        var lever = World.Fsm("Cliff Elevator/LEVER");
        lever.State("Idle");
        lever.State("Lever Turn - Gas ON");
        lever.State("State 2");

        lever.SetState("Lever Turn - Gas ON");
        Assert.Equal(6f, Time.timeScale);
        lever.SetState("State 2");
        Mod.Frame();
        Assert.Equal(6f, Time.timeScale);
        lever.SetState("Idle");
        Assert.Equal(1f, Time.timeScale);
    }
}
