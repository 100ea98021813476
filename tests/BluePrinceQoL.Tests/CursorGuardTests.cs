/*
 * Tests how the cursor is kept on keyholes and on the main menu. A keyhole's "Examine" state sets
 * the Global Manager's NewCursor to 0. While the player is free and seen through the main camera,
 * the mod rewrites that 0 to 2. While the player is frozen, or the option is off, or another state
 * of the same FSM fades the camera, the mod leaves it at 0. On the main menu, a hidden pointer
 * makes MOUSE MANAGER set its cursor values again.
 */
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using UnityEngine;
using Xunit;

namespace BluePrinceQoL.Tests;

public class CursorGuardTests
{
    // The player in a state where it can move, seen through its own camera; returns its "currently frozen".
    private static FsmBool FreePlayer()
    {
        var player = World.Fsm("__SYSTEM/FPS Home/FPSController - Prince");
        player.State("State 1");
        player.Fsm.SetState("State 1");
        var cam = World.Go("__SYSTEM/FPS Home/FPSController - Prince/FirstPersonCharacter");
        // The MainCamera tag makes this the scene's main camera, the one the free player is seen
        // through.
        cam.AddComponent<Camera>();
        cam.tag = "MainCamera";
        return player.Var("currently frozen", new FsmBool());
    }

    [Fact]
    public void KeyholeKeepsTheCrosshairAndMenuPointerIsRedrawn()
    {
        Mod.Scene();
        var frozen = FreePlayer();
        var gm = World.Go("__SYSTEM/Global Manager");
        // The keyhole's own cursor hide. The mod edits this action's setValue in place, so the
        // test reads the result straight from it.
        var hide = new SetFsmInt { gameObject = World.Target(gm), fsmName = "FSM", variableName = "NewCursor", setValue = 0 };
        var box = World.Fsm("Parlor/Box/Keyhole").State("Examine", hide);

        box.Fsm.EnterState(box);
        // The player is free, so entering Examine turns the 0 into 2.
        Assert.Equal(2, hide.setValue.Value);
        frozen.Value = true;
        box.Fsm.EnterState(box);
        Assert.Equal(0, hide.setValue.Value);   // next entry: back, and kept while frozen
        frozen.Value = false;
        box.Fsm.EnterState(box);
        Assert.Equal(2, hide.setValue.Value);
        // Turning the option off while the game runs undoes the edit on the next frame, without
        // entering the state again.
        using (Mod.With("CursorGuard_Enabled", false))
        {
            Mod.Frame();
            Assert.Equal(0, hide.setValue.Value);   // switched off: put back
        }

        // A new scene: Main Menu with its own MOUSE MANAGER, NewCursor at 0 and CurrentCursor at
        // 1.
        Mod.Scene("Main Menu");
        var mouse = World.Fsm("MOUSE MANAGER");
        mouse.State("Cursor Check");
        mouse.Fsm.SetState("Cursor Check");
        var cur = mouse.Var("NewCursor", new FsmInt());
        var shown = mouse.Var("CurrentCursor", new FsmInt { Value = 1 });
        // Cursor.visible is global Unity state, so the finally block puts it back for later tests.
        Cursor.visible = false;
        try
        {
            Mod.Frame();
            Assert.Equal(1, cur.Value);
            // One frame with the pointer hidden asks for cursor 1 and sets CurrentCursor to -1.
            Assert.Equal(-1, shown.Value);
        }
        finally { Cursor.visible = true; }
    }

    [Fact]
    public void FsmThatFadesTheCameraKeepsItsHiddenCursor()
    {
        Mod.Scene();
        FreePlayer();
        var gm = World.Go("__SYSTEM/Global Manager");
        // Each FSM gets a fresh hiding action, so every check reads its own setValue.
        SetFsmInt Hide() => new() { gameObject = World.Target(gm), fsmName = "FSM", variableName = "NewCursor", setValue = 0 };
        var keyhole = Hide();
        var box = World.Fsm("Parlor/Box/Keyhole").State("Examine", keyhole);
        box.Fsm.EnterState(box);
        Assert.Equal(2, keyhole.setValue.Value);   // the player is free: a plain keyhole gets the crosshair

        // Each fade direction is tried in its own FSM, named after the fade type. The fade sits in
        // a state other than Examine, and that is enough to keep Examine's 0.
        foreach (var fade in new FsmStateAction[] { new CameraFadeOut(), new CameraFadeIn() })
        {
            var hide = Hide();
            var fsm = World.Fsm($"Parlor/Box/{fade.GetType().Name}");
            var examine = fsm.State("Examine", hide);
            fsm.State("Black", fade);   // another state of the FSM fades the camera
            fsm.Fsm.EnterState(examine);
            Assert.Equal(0, hide.setValue.Value);
        }
    }
}
