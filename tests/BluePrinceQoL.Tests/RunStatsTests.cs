/*
 * Checks the run-stats line. F10 shows it, and it is built from the Global Manager's counters, the
 * draft, grid and steps FSMs, and the door list, then placed by the position and alignment
 * preferences. When counters are missing, the line leaves them out and one warning names all of
 * them; the line waits until the clock object exists.
 */
using Il2Cpp;
using Il2CppHutongGames.PlayMaker;
using Il2CppTMPro;
using UnityEngine;
using Xunit;

namespace BluePrinceQoL.Tests;

public class RunStatsTests
{
    [Fact]
    public void F10ShowsTheRunLine()
    {
        Mod.Scene();
        using var visible = Mod.With("RunStats_Visible", false);
        using var tint = Mod.With("RunStats_TintColors", false);
        using var x = Mod.With("RunStats_PosX", 0.1f);
        // The line starts hidden and untinted, left-aligned at 10% of the screen width.
        using var align = Mod.With("RunStats_Align", "Left");
        // The Global Manager FSM comes from the HUD tests' helper, and the room counters are set
        // on it as FSM ints.
        var gm = HudTests.GlobalManager();
        foreach (var (n, v) in new[] { ("RoomsInHouse", 12), ("Blue Rooms", 2), ("Green Rooms", 2), ("Bedrooms", 1), ("Hallways", 4),
                     ("Shop Rooms", 1), ("Redrooms", 0), ("Deadend Count", 1), ("Dig count", 2), ("Items Found", 3) })
            gm.Var(n, new FsmInt { Value = v });
        World.Fsm("__SYSTEM/THE DRAFT/PLAN MANAGEMENT").Var("Blackprints Today", new FsmInt { Value = 1 });
        World.Fsm("__SYSTEM/THE GRID/Rank Reached").Var("Rank Reached", new FsmInt { Value = 4 });
        World.Fsm("__SYSTEM/HUD/Steps", "Steps Manager").Var("STEPS", new FsmInt { Value = 8 });
        // Closed doors to an empty tile count (locked ones also as locked); opened and Antechamber ones don't.
        var list = World.Go("__SYSTEM/THE DRAFT/PLAN MANAGEMENT/doorlist").AddComponent<PlayMakerArrayListProxy>();
        list.referenceName = "doorlist";
        foreach (var (path, state, locked) in new[] { ("Hall/A", "Wait", false), ("Hall/B", "Locked", true), ("Hall/C", "Opened", false), ("Antechamber/D", "Wait", false) })
        {
            var door = World.Fsm(path);
            door.Var("LOCKED", new FsmBool { Value = locked });
            door.State(state);
            door.Fsm.SetState(state);
            // Each door's game object goes in the doorlist proxy, in the state set just above.
            list._arrayList.Add(door.gameObject);
        }

        Mod.Frame();
        // Before F10 there is no line at all.
        Assert.Null(GameObject.Find("BluePrinceQoL RunStats"));
        Mod.Press(KeyCode.F10);
        Mod.RunUntil(() => GameObject.Find("BluePrinceQoL RunStats/Text") != null);
        Mod.Frame();
        var text = GameObject.Find("BluePrinceQoL RunStats/Text").GetComponent<TextMeshProUGUI>();
        // Doors 2 (1 locked) counts Hall/A and Hall/B, skips the opened Hall/C and the Antechamber
        // door, and the steps are tinted and marked with "!".
        Assert.Equal("Rooms 12/45  ·  Rank 4  ·  B3 G2 P1 O4 Y1 R0 K1  ·  Dead ends 1  ·  Digs 2  ·  Items 3  ·  Doors 2 (1 locked)  ·  <color=#FF4A3D>Steps 8!</color>",
            text.text);
        // The anchor's x follows PosX, and Left alignment gives a pivot x of 0.
        Assert.Equal((0.1f, 0f), (text.rectTransform.anchorMin.x, text.rectTransform.pivot.x));
        Assert.False(Mod.Logged("[ERROR]"));
    }

    [Fact]
    public void MissingCountersAreNamedInOneWarningAndLeftOut()
    {
        Mod.Scene();
        using var visible = Mod.With("RunStats_Visible", true);
        var gm = World.Fsm("Global Manager");
        gm.Var("RoomsInHouse", new FsmInt { Value = 12 });
        gm.Var("Deadend Count", new FsmInt { Value = 1 });
        // A Room Text with its font is present in the HUD.
        World.Go("__SYSTEM/HUD/Room Text").AddComponent<TextMeshProUGUI>().font = new TMP_FontAsset { name = "Room Font" };

        // Without the clock object it looks again every second; the line comes once it is there.
        Mod.Run(3f);
        // The clock object appears only after three seconds of retries.
        World.Go("SYNKA PROJECT");
        Mod.RunUntil(() => GameObject.Find("BluePrinceQoL RunStats/Text") != null);
        Assert.Equal("Rooms 12/45  ·  Dead ends 1", GameObject.Find("BluePrinceQoL RunStats/Text").GetComponent<TextMeshProUGUI>().text);
        // The line keeps only the two counters found, and a single warning lists every missing
        // source in order.
        Assert.EndsWith("[WARNING] [RunStats] not found (those stats are left out): SYNKA PROJECT, colour counts, Blackprints Today, Dig count, Items Found, Rank Reached, STEPS, doorlist",
            Assert.Single(Mod.Log, l => l.Contains("[RunStats] not found")));
    }
}
