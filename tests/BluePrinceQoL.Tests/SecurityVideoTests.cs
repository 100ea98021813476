/*
 * Checks the security-video feature. When the room's check state is entered it marks the room as
 * seen in the persistent manager's "securitydrafted" flag, or logs that the video will be skipped
 * when there is no flag. The trigger's fade-out is shortened while its state runs, and the video
 * camera is moved on to State 7 with a shorter fade-in.
 */
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using Xunit;

namespace BluePrinceQoL.Tests;

public class SecurityVideoTests
{
    [Fact]
    public void RoomMarkedSeenFadesShortenedAndVideoSkipped()
    {
        Mod.Scene();
        using var _ = Mod.With("SecurityVideo_Enabled", true);
        var room = World.Fsm("Security");
        // The room's check state reads the "securitydrafted" bool.
        var check = room.State("State 3", new GetFsmBool { variableName = "securitydrafted" });
        var trigger = World.Fsm("Enter Trigger - scene");
        var fadeOut = new CameraFadeOut { time = 1f };
        trigger.State("State 5", fadeOut).On("FINISHED", "State 8");
        trigger.State("State 8");
        var cam = World.Fsm("VIDEO CAM");
        cam.State("Security Vid");
        var fadeIn = new CameraFadeIn { time = 2f };
        cam.State("State 7", fadeIn);

        // no persistent flag: the video plays and is left for State 7 once the warp timeout passes
        room.Fsm.EnterState(check);
        Assert.True(Mod.Logged("the video will be skipped instead"));
        cam.Fsm.SetState("Security Vid");
        Mod.Frame();
        // One frame later the video is still playing.
        Assert.Equal("Security Vid", cam.ActiveStateName);
        Mod.Run(2.1f);
        // After a little over two seconds the camera has been moved to State 7, and its 2 s
        // fade-in is now 0.5 s.
        Assert.Equal("State 7", cam.ActiveStateName);
        Assert.Equal(0.5f, fadeIn.time.Value);

        var seen = World.Fsm("Global Persitent Manager").Var("securitydrafted", new FsmBool());
        room.Fsm.EnterState(check);
        // With the persistent manager present, entering the check sets its flag to true.
        Assert.True(seen.Value);
        trigger.Fsm.SetState("State 5");
        // While State 5 runs, the 1 s fade-out is cut to 0.2 s; once it moves on to State 8 it is
        // 1 s again.
        Assert.Equal(0.2f, fadeOut.time.Value);
        trigger.SendEvent("FINISHED");
        Mod.Frame();
        Assert.Equal(1f, fadeOut.time.Value);
    }
}
