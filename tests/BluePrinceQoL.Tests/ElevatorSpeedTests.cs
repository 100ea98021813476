/*
 * Tests the cliff elevator speed-up. Entering the lever's "Lever Turn - Gas ON" state raises
 * Time.timeScale to the set speed, capped at 6, and State 2 keeps it raised. Idle puts it back to
 * 1. Speeds of 1 or less change nothing and log nothing. A ride stuck in Gas ON is ended by a
 * timeout somewhere between 29.5 and 30.5 s.
 */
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
        // Asked for 8, the time scale is 6: the speed is capped.
        Assert.Equal(6f, Time.timeScale);
        lever.SetState("State 2");
        Mod.Frame();
        Assert.Equal(6f, Time.timeScale);
        lever.SetState("Idle");
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void SpeedOfOneOrLessIsVanillaAndARideThatNeverEndsTimesOut()
    {
        Mod.Scene();
        var lever = World.Fsm("Cliff Elevator/LEVER");
        lever.State("Idle");
        lever.State("Lever Turn - Gas ON");
        foreach (var speed in new[] { 1f, 0.5f })
        {
            using var s = Mod.With("ElevatorSpeed_Speed", speed);
            lever.SetState("Lever Turn - Gas ON");
            Assert.Equal(1f, Time.timeScale);
            lever.SetState("Idle");
        }
        Assert.False(Mod.Logged("[ElevatorSpeed]"));

        using var _ = Mod.With("ElevatorSpeed_Speed", 3f);
        lever.SetState("Lever Turn - Gas ON");   // and stays there
        // At 29.5 s the ride still counts as running. By 30.5 s the timeout has set the time scale
        // back to 1 and logged why.
        Mod.Run(29.5f);
        Assert.Equal(3f, Time.timeScale);
        Mod.Run(1f);
        Assert.Equal(1f, Time.timeScale);
        Assert.True(Mod.Logged("[ElevatorSpeed] Cliff elevator done (timeout)"));
    }
}
