/*
 * Tests the day/date/time HUD. A fake Global Manager provides DAY and the SYNKA PROJECT clock, and
 * the HUD copies the font of the game's "Room Text" label. It shows the day, date and 12- or
 * 24-hour time, and it follows the game HUD's Culler. F8, or the configured key, toggles it and
 * saves Hud_Visible. An unknown key name falls back to F8 with a warning. Without Room Text, only
 * the IMGUI fallback is drawn, with an outline.
 */
using BluePrinceQoL.Features;
using Il2Cpp;
using Il2CppBluePrince.UI;
using Il2CppHutongGames.PlayMaker;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace BluePrinceQoL.Tests;

public class HudTests
{
    // The Global Manager: DAY 10, the SYNKA PROJECT clock at TEMP HOUR 5.5, the game HUD
    // (__SYSTEM/HUD) with a Culler and its "Room Text" label.
    internal static PlayMakerFSM GlobalManager()
    {
        var gm = World.Fsm("Global Manager");
        gm.Var("DAY", new FsmInt { Value = 10 });
        var synka = World.Fsm("SYNKA PROJECT");
        synka.Var("TEMP HOUR", new FsmFloat { Value = 5.5f });
        gm.Var("SYNKA PROJECT", new FsmGameObject { Value = synka.gameObject });
        // The Culler on the game HUD; the mod's HUD mirrors its CullingType below.
        World.Go("__SYSTEM/HUD").AddComponent<Culler>();
        // The label whose font the HUD looks up. The second test deletes it to force the fallback.
        World.Go("__SYSTEM/HUD/Room Text").AddComponent<TextMeshProUGUI>().font = new TMP_FontAsset { name = "Room Font" };
        return gm;
    }

    [Fact]
    public void ShowsDayDateAndTimeUntilF8()
    {
        Mod.Scene();
        using var visible = Mod.With("Hud_Visible", true);
        GlobalManager();
        Mod.RunUntil(() => GameObject.Find("BluePrinceQoL HUD") != null);
        Assert.True(Mod.Logged(", with icons"));
        var day = GameObject.Find("BluePrinceQoL HUD/Row/Day").GetComponent<TextMeshProUGUI>();
        var time = GameObject.Find("BluePrinceQoL HUD/Row/Time").GetComponent<TextMeshProUGUI>();
        // In the expected values, TEMP HOUR 5.5 shows as 1:30 PM and 0.2 shows as 8:12 AM. Both
        // are 8 hours ahead of TEMP HOUR.
        Assert.Equal(("Day 10  ·  Mon Nov 16", "1:30 PM"), (day.text, time.text));
        using (Mod.With("Hud_Use24Hour", true))
        {
            Mod.Frame();
            Assert.Equal("13:30", time.text);
        }
        World.Go("SYNKA PROJECT").GetComponent<PlayMakerFSM>().FsmVariables.GetFsmFloat("TEMP HOUR").Value = 0.2f;
        Mod.Frame();
        Assert.Equal("8:12 AM", time.text);

        // Hidden with the game HUD culled, and by F8 (saved).
        var root = day.transform.root.gameObject;
        var culler = World.Go("__SYSTEM/HUD").GetComponent<Culler>();
        culler.CullingType = CullingState.True;
        Mod.Frame();
        Assert.False(root.activeSelf);
        culler.CullingType = CullingState.False;
        Mod.Frame();
        Assert.True(root.activeSelf);
        Mod.Press(KeyCode.F8);
        Assert.False(root.activeSelf);
        // The F8 toggle is written straight to the preferences file.
        Assert.Contains("Hud_Visible = false", File.ReadAllText(MelonPreferences.FilePath));

        // An unknown key name: warned, F8 instead.
        using var key = Mod.With("Hud_ToggleKey", "Nope");
        // A second HudFeature, created after the bad key name is set, reads it in Init. Pressing
        // F8 on that instance flips Hud_Visible from false back to true.
        var hud = new HudFeature();
        hud.Init();
        Assert.True(Mod.Logged("[WARNING] [Hud] Unknown toggle key 'Nope', using F8"));
        Input.Press(KeyCode.F8);
        hud.OnUpdate();
        Input.EndFrame();
        Assert.True(Mod.Pref<bool>("Hud_Visible").Value);
    }

    [Fact]
    public void WithoutRoomTextFallsBackToImguiWithOneWarning()
    {
        Mod.Scene();
        using var visible = Mod.With("Hud_Visible", true);
        GlobalManager();
        UnityEngine.Object.Destroy(World.Go("__SYSTEM/HUD/Room Text"));

        // Its own Hud, stepped without Core: Core's would give up on the game font for good.
        var hud = new HudFeature();
        hud.Init();
        // Forty one-second steps, and the warning is still logged only once across them.
        for (var i = 0; i < 40; i++)
        {
            Time.Step(1f);
            hud.OnUpdate();
        }
        Assert.Single(Mod.Log, l => l.Contains("[WARNING] [Hud] font 'Room Text' not found; using the plain fallback text"));
        Assert.Null(GameObject.Find("BluePrinceQoL HUD"));
        // No UI object exists, so the joined day, date and time string is drawn through IMGUI.
        GUI.BeginFrame();
        hud.OnGUI();
        Assert.Equal(9, GUI.Drawn.Count(t => t == "Day 10  ·  Mon Nov 16  ·  1:30 PM")); // 8 outline copies and the text
    }
}
