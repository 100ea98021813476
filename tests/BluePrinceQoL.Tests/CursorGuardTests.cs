using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using UnityEngine;
using Xunit;

namespace BluePrinceQoL.Tests;

public class CursorGuardTests
{
    [Fact]
    public void KeyholeKeepsTheCrosshairAndMenuPointerIsRedrawn()
    {
        Mod.Scene();
        var player = World.Fsm("__SYSTEM/FPS Home/FPSController - Prince");
        player.State("State 1");
        player.Fsm.SetState("State 1");
        var frozen = player.Var("currently frozen", new FsmBool());
        var cam = World.Go("__SYSTEM/FPS Home/FPSController - Prince/FirstPersonCharacter");
        cam.AddComponent<Camera>();
        cam.tag = "MainCamera";
        var gm = World.Go("__SYSTEM/Global Manager");
        var hide = new SetFsmInt { gameObject = World.Target(gm), fsmName = "FSM", variableName = "NewCursor", setValue = 0 };
        var box = World.Fsm("Parlor/Box/Keyhole").State("Examine", hide);

        box.Fsm.EnterState(box);
        Assert.Equal(2, hide.setValue.Value);
        frozen.Value = true;
        box.Fsm.EnterState(box);
        Assert.Equal(0, hide.setValue.Value);   // next entry: back, and kept while frozen
        frozen.Value = false;
        box.Fsm.EnterState(box);
        using (Mod.With("CursorGuard_Enabled", false))
        {
            Mod.Frame();
            Assert.Equal(0, hide.setValue.Value);   // switched off: put back
        }

        Mod.Scene("Main Menu");
        var mouse = World.Fsm("MOUSE MANAGER");
        mouse.State("Cursor Check");
        mouse.Fsm.SetState("Cursor Check");
        var cur = mouse.Var("NewCursor", new FsmInt());
        var shown = mouse.Var("CurrentCursor", new FsmInt { Value = 1 });
        Cursor.visible = false;
        try
        {
            Mod.Frame();
            Assert.Equal(1, cur.Value);
            Assert.Equal(-1, shown.Value);
        }
        finally { Cursor.visible = true; }
    }
}
