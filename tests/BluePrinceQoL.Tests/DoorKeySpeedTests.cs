/*
 * Tests the door key speed-up. With speed 4, the flying key's move and turn tweens start at 0.2 s
 * instead of 0.8 s, while the FSM actions keep their 0.8. The door's 1 s wait also ends within 0.3
 * s. A hotkey sends "click" to the USE BUTTON FSM while the door is open, and with logging on, a
 * drop in the Key Manager's KEYS is logged. A mistyped UseKey in the settings file is warned about
 * when the mod starts, and Return is used in its place.
 */
using Il2CppDG.Tweening;
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using UnityEngine;
using Xunit;

namespace BluePrinceQoL.Tests;

public class DoorKeySpeedTests
{
    private static SendEvent Send(string e) => new() { sendEvent = FsmEvent.GetFsmEvent(e) };

    [Fact]
    public void KeyRunsFourTimesFasterAndHotkeyClicksUse()
    {
        Mod.Scene();
        using var _ = Mod.With("DoorKeySpeed_Speed", 4f);
        using var __ = Mod.With("DoorKeySpeed_Hotkeys", true);
        using var ___ = Mod.With("DoorKeySpeed_Log", true);
        // Listener is the DRAFT UI state the click-lock tests treat as not drafting.
        World.Fsm("__SYSTEM/THE DRAFT/anchor/DRAFT UI").State("Listener").Fsm.SetState("Listener");
        var mgr = World.Fsm("__SYSTEM/HUD/Keys", "Key Manager");
        // The Update event loops Idle back to itself, so the Update sent from Open Sesame has a
        // transition to take.
        mgr.State("Idle").On("Update", "Idle").Fsm.SetState("Idle");
        var keys = mgr.Var("KEYS", new FsmInt { Value = 3 });

        var door = World.Fsm("UI OVERLAY CAM/Locked Door");
        door.State("State 5");
        door.State("State 3", World.Wait(1f), Send("Go")).On("FINISHED", "State 4");
        door.State("State 4");
        var use = World.Fsm("UI OVERLAY CAM/Locked Door/2 Button Spread/USE BUTTON");
        use.State("Idle").On("click", "Clicked").Fsm.SetState("Idle");
        use.State("Clicked");

        var key = World.Fsm("UI OVERLAY CAM/Locked Door/Fly In Folders/Key Fly In/Standard Key");
        var move = new DotweenMoveTransformTo { gameObject = World.Owner(), to = Vector3.zero, duration = 0.8f };
        var turn = new DotweenRotateTransformTo { gameObject = World.Owner(), to = Vector3.zero, duration = 0.8f };
        Wait moveWait = World.Wait(0.8f), turnWait = World.Wait(0.8f);
        key.State("State 2", move, moveWait).On("FINISHED", "State 3");
        key.State("State 3", turn, turnWait).On("FINISHED", "Open Sesame");
        // The key's last state sends Update and Open Sesame. The test then changes KEYS by hand to
        // play the Key Manager's part.
        key.State("Open Sesame", new SetFsmInt { variableName = "Adjustment Amount", setValue = -1 }, Send("Update"), Send("Open Sesame"));

        door.Fsm.SetState("State 5");
        Mod.Run(0.3f);
        // After 0.3 s in State 5, the hotkey sends "click" to USE BUTTON.
        Mod.Press(KeyCode.Return);
        Mod.Frame();
        Assert.Equal("Clicked", use.Fsm.ActiveStateName);

        // The number of tweens started so far, so that only the two started by the key are
        // compared.
        int tweens = DOTween.StartedDurations.Count;
        float t0 = Time.time;
        key.Fsm.SetState("State 2");
        while (key.Fsm.ActiveStateName != "Open Sesame" && Time.time - t0 < 3f) Mod.Frame();
        Assert.InRange(Time.time - t0, 0.35f, 0.5f);   // vanilla 1.6 s
        // Both tweens start at 0.8 / 4 = 0.2 s, yet all four actions still hold 0.8. The shorter
        // time reaches DOTween without being stored in the FSM.
        Assert.Equal(new[] { 0.2f, 0.2f }, DOTween.StartedDurations.Skip(tweens));
        Assert.Equal(new[] { 0.8f, 0.8f, 0.8f, 0.8f }, new[] { move.duration.Value, turn.duration.Value, moveWait.time.Value, turnWait.time.Value });
        keys.Value = 2;   // the Key Manager's part
        // With DoorKeySpeed_Log on, the change from 3 to 2 is logged within the next 0.05 s.
        Mod.Run(0.05f);
        Assert.True(Mod.Logged("[DoorKeySpeed] key spent: 3 -> 2"));

        // The door's 1 s wait divided by 4 is 0.25 s, so it is done by 0.3 s.
        door.Fsm.SetState("State 3");
        Mod.Run(0.3f);
        Assert.Equal("State 4", door.Fsm.ActiveStateName);   // vanilla 1 s
    }

    // Mod starts with a settings file whose UseKey is "Nope": warned, and Return (the test above) presses USE.
    [Fact]
    public void UnknownUseKeyInTheSettingsFileWarnsAndReturnIsUsed()
    {
        Mod.Scene();
        Assert.Equal("Nope", Mod.Pref<string>("DoorKeySpeed_UseKey").Value);
        Assert.Contains(Mod.StartLog, l => l.Contains("[WARNING] [DoorKeySpeed] unknown key 'Nope', using Return"));
    }
}
