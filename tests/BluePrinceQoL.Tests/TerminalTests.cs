/*
 * Checks the in-game terminal tweaks on a fake "Computer System" screen. Typewriter text is filled
 * in at once with numbered option labels, and its finish event comes a frame later. Number keys
 * and Escape move a cursor FSM to an option's end state: the options are found as chains of states
 * linked by down and up key events. The second test checks that a missing screen gives one warning
 * and that pauses are capped at a max but kept above a floor.
 */
using Il2Cpp;
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using UnityEngine;
using Xunit;

namespace BluePrinceQoL.Tests;

public class TerminalTests
{
    /// <summary>
    /// Builds a key action that sends the named event. The cursor chains are recognised through
    /// these Return, Down and Up events.
    /// </summary>
    private static GetKeyDown Key(KeyCode k, string evt) => new() { key = k, sendEvent = FsmEvent.GetFsmEvent(evt) };

    [Fact]
    public void TextIsInstantAndNumberedAndKeysPickOptions()
    {
        Mod.Scene();
        const string screen = "UI OVERLAY CAM/Computer System/Menu Screen";
        var tw = new StringTypewriter
        {
            baseString = "OPEN FILES\n\nSETTINGS\n\nLOG OUT", resultString = new FsmString(),
            finishEvent = FsmEvent.GetFsmEvent("FINISHED")
        };
        var text = World.Fsm(screen + "/Text");
        text.State("Type", tw).On("FINISHED", "Done");
        // Done moves on to Wrong on a second FINISHED, so staying in Done shows the finish event
        // was sent exactly once.
        text.State("Done").On("FINISHED", "Wrong");
        text.State("Wrong");
        var cursor = World.Fsm(screen + "/Cursor");
        string[] opts = ["A", "B", "C"], ends = ["Files", "Settings", "Goodbye"];
        for (int i = 0; i < 3; i++)
        {
            var s = cursor.State(opts[i], Key(KeyCode.Return, "sel"), Key(KeyCode.DownArrow, "down"),
                Key(KeyCode.UpArrow, "up")).On("sel", ends[i]);
            // Cyclic: Up on the first option wraps to the last, Down on the last to the first.
            s.On("down", opts[(i + 1) % 3]).On("up", opts[(i + 2) % 3]);
        }
        foreach (var e in ends) cursor.State(e);
        // A second, 2-option chain: the screen has no labels of its count.
        cursor.State("D", Key(KeyCode.Return, "sel"), Key(KeyCode.DownArrow, "down")).On("sel", "Yes").On("down", "E");
        cursor.State("E", Key(KeyCode.Return, "sel"), Key(KeyCode.UpArrow, "up")).On("sel", "No").On("up", "D");
        cursor.State("Yes");
        cursor.State("No");
        // One frame lets the mod pick up the screen's FSMs before the text and cursor are used.
        Mod.Frame();

        text.Fsm.SetState("Type");
        // The result is set on entry, with "1. ", "2. " and "3. " in front of the three
        // blank-line-separated labels. The finish event waits for the next frame.
        Assert.Equal("1. OPEN FILES\n\n2. SETTINGS\n\n3. LOG OUT", tw.resultString.Value);
        Assert.Equal("Type", text.ActiveStateName);
        Mod.Frame();
        Assert.Equal("Done", text.ActiveStateName);

        // Left the state before the frame: the finish event is not sent.
        text.Fsm.SetState("Type");
        text.Fsm.SetState("Done");
        Mod.Frame();
        Assert.Equal("Done", text.ActiveStateName);

        cursor.Fsm.SetState("A");
        // 2 picks the second option of A–B–C, so the cursor follows B's "sel" transition to
        // Settings.
        Mod.Press(KeyCode.Alpha2);
        Assert.Equal("Settings", cursor.ActiveStateName);

        cursor.Fsm.SetState("A");
        // Escape picks the last option of the chain: C's Goodbye here, and E's No in the
        // two-option chain.
        Mod.Press(KeyCode.Escape);
        Assert.Equal("Goodbye", cursor.ActiveStateName);

        cursor.Fsm.SetState("D");
        Mod.Press(KeyCode.Escape);
        Assert.Equal("No", cursor.ActiveStateName);
    }

    [Fact]
    public void MissingComputerSystemIsWarnedOnceAndNegativeMaxPauseKeepsTheFloor()
    {
        Mod.Scene();
        World.Go("UI OVERLAY CAM");
        // Twelve simulated seconds give the mod time to look for the screen more than once, but
        // the warning must appear only once.
        Mod.Run(12f);
        Assert.Single(Mod.Log, l => l.Contains("[WARNING] [Terminal] 'UI OVERLAY CAM/Computer System' not found; terminal tweaks inactive"));

        // A pause with nothing else in its state is capped at MaxPause, but never below the floor.
        Mod.Scene();
        using var max = Mod.With("Terminal_MaxPause", -1f);
        var wait = World.Wait(3f);
        var fsm = World.Fsm("UI OVERLAY CAM/Computer System/Login/Text");
        fsm.State("Idle");
        fsm.State("Accepted", wait).On("FINISHED", "Menu");
        fsm.State("Menu");
        Mod.Frame();
        fsm.Fsm.SetState("Accepted");
        // A MaxPause of -1 would make the wait negative, so the 3 s pause is clamped up to the
        // floor of 0.0001 s.
        Assert.Equal(0.0001f, wait.time.Value);
    }
}
