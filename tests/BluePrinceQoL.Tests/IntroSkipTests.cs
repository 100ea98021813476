/*
 * Tests the skipped camera intro at the start of a day. Entering DAY's "Cameras On" cuts its
 * fade-in to 0.3 s, but holds the 6 s wait until BLESSING SET reaches Set; the wait is then cut to
 * 0.3 s so DAY moves on. The camera's move tween in "Cam Intro 1" starts with zero duration and
 * places the camera at its target, and the original durations come back afterwards. Without a move
 * tween, the day is left alone and one warning is logged.
 */
using Il2Cpp;
using Il2CppDG.Tweening;
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using UnityEngine;
using Xunit;

namespace BluePrinceQoL.Tests;

public class IntroSkipTests
{
    /// <summary>
    /// Adds a child GameObject under `parent` with a PlayMakerFSM whose states have names only, no
    /// actions or transitions, and returns its Fsm.
    /// </summary>
    static Fsm Child(GameObject parent, string name, params string[] states)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        var fsm = go.AddComponent<PlayMakerFSM>().Fsm;
        fsm.States = states.Select(s => new FsmState(fsm) { Name = s }).ToArray();
        return fsm;
    }

    // DAY: "Cameras On" waits 6 s and fades the camera in over 2 s, then goes on to "Done".
    static (GameObject, Fsm, Wait, CameraFadeIn) Day()
    {
        var day = new GameObject("DAY");
        var dayFsm = day.AddComponent<PlayMakerFSM>().Fsm;
        var wait = new Wait { time = 6f, finishEvent = FsmEvent.Finished };
        var fadeIn = new CameraFadeIn { time = 2f };
        dayFsm.States = new[]
        {
            new FsmState(dayFsm) { Name = "Cameras On", Actions = new FsmStateAction[] { wait, fadeIn },
                Transitions = new[] { new FsmTransition { FsmEvent = FsmEvent.Finished, ToState = "Done" } } },
            new FsmState(dayFsm) { Name = "Done" },
        };
        return (day, dayFsm, wait, fadeIn);
    }

    [Fact]
    public void DayGlideIsSkippedTweensCompletedAndDurationsRestored()
    {
        Mod.Scene();
        var (day, dayFsm, wait, fadeIn) = Day();
        var cam = Child(day, "Cam Intro 1", "Glide");
        // The move targets (1, 2, 3) over 5 s after a 1 s delay. The test expects the camera on
        // the target at once.
        var move = new DotweenMoveTransformTo { gameObject = new FsmOwnerDefault(), to = new Vector3(1f, 2f, 3f), duration = 5f, setDelay = 1f };
        cam.States[0].Actions = new FsmStateAction[] { move };
        // BLESSING SET stays in State 1 until the test moves it to Set, and DAY's wait is held
        // until then.
        var blessing = Child(day, "BLESSING SET", "State 1", "Set");
        blessing.SetState("State 1");

        dayFsm.SetState("Cameras On");
        Assert.Equal((0.3f, 6f), (fadeIn.time.Value, wait.time.Value));          // the day wait is held for the blessing
        cam.SetState("Glide");
        // The glide's tween starts with duration 0, and the camera already stands at its end
        // point.
        Assert.Equal(0f, DOTween.StartedDurations[^1]);
        Assert.Equal(new Vector3(1f, 2f, 3f), cam.GameObject.transform.position);
        Assert.Equal((5f, 1f), (move.duration.Value, move.setDelay.Value));      // back after the enter

        // After 1 s DAY is still in Cameras On, because the 0.3 s has not yet been given to the
        // wait.
        Mod.Run(1f);
        Assert.Equal("Cameras On", dayFsm.ActiveStateName);
        blessing.SetState("Set");
        Mod.Frame();
        Assert.Equal(("Done", 0.3f), (dayFsm.ActiveStateName, wait.time.Value)); // released at the hold
        Mod.Frame();
        Assert.Equal((6f, 2f), (wait.time.Value, fadeIn.time.Value));            // back once DAY moved on
    }

    [Fact]
    public void CamIntroWithoutMoveTweenLeavesTheDayGlideAloneWithOneWarning()
    {
        Mod.Scene();
        var (day, dayFsm, wait, fadeIn) = Day();
        var cam = Child(day, "Cam Intro 1", "Glide");
        // Only a rotate tween. With no DotweenMoveTransformTo in Cam Intro 1, the mod finds
        // nothing to skip.
        cam.States[0].Actions = new FsmStateAction[] { new DotweenRotateTransformTo { gameObject = new FsmOwnerDefault(), to = Vector3.zero, duration = 5f } };

        dayFsm.SetState("Cameras On");
        Assert.Equal((6f, 2f), (wait.time.Value, fadeIn.time.Value));
        Mod.Run(3f);
        Assert.Equal("Cameras On", dayFsm.ActiveStateName);                      // no fail-safe FINISHED either
        // Cameras On is left and entered again; the values stay vanilla, and the warning is not
        // repeated.
        dayFsm.SetState("Done");
        dayFsm.SetState("Cameras On");
        Assert.Equal((6f, 2f), (wait.time.Value, fadeIn.time.Value));
        Assert.Single(Mod.Log, l => l.Contains("[IntroSkip] 'DAY/Cam Intro 1' or its DotweenMoveTransformTo actions not found"));
    }
}
