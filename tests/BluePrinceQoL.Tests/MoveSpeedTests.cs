/*
 * Checks that the move-speed feature scales the player controller's walk and run speeds from their
 * base values each frame rather than compounding them. It picks up base-speed changes the game
 * makes, restores the base values when disabled, and clamps multipliers to the range 0.5 to 3.
 */
using Il2CppUnityStandardAssets.Characters.FirstPerson;
using Xunit;

namespace BluePrinceQoL.Tests;

public class MoveSpeedTests
{
    // The player's controller at walk 5, run 10.
    private static FirstPersonController Prince()
    {
        // The controller sits at the path the feature looks up, with walk 5 and run 10.
        var c = World.Go("__SYSTEM/FPS Home/FPSController - Prince").AddComponent<FirstPersonController>();
        c.m_WalkSpeed = 5f;
        c.m_RunSpeed = 10f;
        return c;
    }

    [Fact]
    public void SpeedsScaledFromVanillaAndRestored()
    {
        Mod.Scene();
        using var w = Mod.With("MoveSpeed_WalkMultiplier", 1.2f);
        using var r = Mod.With("MoveSpeed_RunMultiplier", 1.5f);
        var c = Prince();

        Mod.Run(0.1f);   // each frame, without compounding
        Assert.Equal(6f, c.m_WalkSpeed, 3);
        Assert.Equal(15f, c.m_RunSpeed, 3);
        Assert.True(Mod.Logged("[MoveSpeed] walk 5 -> 6, run 10 -> 15"));

        c.m_RunSpeed = 12f;   // running shoes
        Mod.Frame();
        // The new base 12 times 1.5 gives 18, so the feature re-reads the base instead of scaling
        // 15 again.
        Assert.Equal(18f, c.m_RunSpeed, 3);

        using (Mod.With("MoveSpeed_Enabled", false))
        {
            Mod.Frame();
            // Disabling gives back the base values, including the changed run speed of 12.
            Assert.Equal(5f, c.m_WalkSpeed, 3);
            Assert.Equal(12f, c.m_RunSpeed, 3);
        }
    }

    [Fact]
    public void MultipliersOutsideTheSliderRangeAreClamped()
    {
        Mod.Scene();
        // One multiplier lies below the allowed range and one above it.
        using var w = Mod.With("MoveSpeed_WalkMultiplier", 0.1f);
        using var r = Mod.With("MoveSpeed_RunMultiplier", 10f);
        var c = Prince();

        Mod.Frame();
        Assert.Equal(2.5f, c.m_WalkSpeed, 3);   // x0.5
        Assert.Equal(30f, c.m_RunSpeed, 3);     // x3
    }
}
