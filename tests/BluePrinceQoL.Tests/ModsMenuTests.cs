/*
 * Each test builds the pause menu's Settings list and Accessibility screen as named objects under
 * fixed paths, lets the mod run, and checks how the MODS entry is inserted. The first test follows
 * the whole path: MODS appears in Settings and in its selector, using it opens a cloned MODS
 * SUBMENU, and the toggles and sliders on its pages write back to MelonPreferences and to the
 * preferences file. The second test checks two things. Slider values past the maximum are clamped.
 * Without an Accessibility screen, retries across two scenes give one warning and leave Settings
 * as it was.
 */
using BluePrinceQoL.Features;
using Il2CppBluePrince.Inputs;
using Il2CppBluePrince.UI;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace BluePrinceQoL.Tests;

public class ModsMenuTests
{
    /// <summary>
    /// Each path extends the one above, so Page is the Motion Assist page under the Accessibility
    /// screen under the pause root.
    /// </summary>
    private const string Pause = "UI OVERLAY CAM/PAUSE";
    private const string Access = Pause + "/ACCESSIBILITY SUBMENU";
    private const string Page = Access + "/ACCESSIBILITY SUBMENUS/MOTION ASSIST SETTINGS";

    /// <summary>
    /// Reaches the object at `path` through World.Go and attaches a new T, returning the component
    /// so callers can set its fields in the same expression.
    /// </summary>
    private static T Add<T>(string path) where T : Component, new() => World.Go(path).AddComponent<T>();

    // The pause menu's Settings list and the Accessibility screen that MODS is cloned from.
    private static void PauseMenu()
    {
        // VOLUME gets both a label and a selectable, so it is a full row that MODS must be placed
        // after.
        Add<TextMeshPro>($"{Pause}/SETTINGS/Vertical layout/VOLUME").text = "VOLUME";
        World.Go($"{Pause}/SETTINGS/Vertical layout/VOLUME").AddComponent<ControllerSelectable>();
        var back = Add<ControllerSelectable>($"{Pause}/SETTINGS/Vertical layout/BACK");
        // The selector starts with BACK alone; the first test expects MODS to end up first in this
        // array.
        Add<ControllerSelector>($"{Pause}/SETTINGS").Selectables = new[] { back };
        World.Go($"{Pause}/SYSTEM MENU").SetActive(false);

        Add<TextMeshPro>($"{Access}/ACCESSIBILITY SETTINGS/Title/MOUSE");
        Add<ControllerSelectable>($"{Access}/ACCESSIBILITY SETTINGS/Vertical Layout/BUTTON 5 - Motion Assist");
        Add<TextMeshPro>($"{Access}/ACCESSIBILITY SETTINGS/Vertical Layout/BUTTON 5 - Motion Assist/Label");
        Add<ControllerSelector>($"{Access}/ACCESSIBILITY SETTINGS/Access settings selector");
        // An empty KEYS SETTINGS page sits beside the Motion Assist page in the submenus
        // container.
        World.Go($"{Access}/ACCESSIBILITY SUBMENUS/KEYS SETTINGS");

        var page = Add<UISubmenu>(Page);
        // The page starts inactive, like a submenu that hasn't been opened.
        page.gameObject.SetActive(false);
        Add<ControllerSelector>($"{Page}/Motion settings selector");
        Add<TextMeshPro>($"{Page}/Title/Motion Assist Settings");
        Add<TextMeshPro>($"{Page}/Descriptions/motion assist");
        // A second child named Descriptions is built by hand so it sits beside the one the path
        // above reached, holding Look Description/Description with its own text.
        var other = new GameObject("Descriptions");
        other.transform.SetParent(page.transform);
        var look = new GameObject("Look Description");
        look.transform.SetParent(other.transform);
        var description = new GameObject("Description");
        description.transform.SetParent(look.transform);
        description.AddComponent<TextMeshPro>();
        // Explicit navigation is switched on here so the first test can check that the original
        // page keeps it.
        Add<UIToggle>($"{Page}/Toggle (Smooth_look)").gameObject.AddComponent<ControllerSelectable>().ExplicitNavigation = new() { UseExplicit = true };
        Add<TextMeshPro>($"{Page}/Toggle (Smooth_look)/Toggle Label/Headline Text 1");
        Add<UISlider>($"{Page}/Slider (Look_sensitivity)").gameObject.AddComponent<ControllerSelectable>();
        Add<TextMeshPro>($"{Page}/Slider (Look_sensitivity)/Sens label new/Headline Text 1");
        World.Go($"{Page}/Cursor Set (Link_button)");
    }

    /// <summary>
    /// Every lookup starts at the pause root and walks down with Transform.Find.
    /// </summary>
    private static Transform Find(string path) => GameObject.Find(Pause)!.transform.Find(path)!;

    [Fact]
    public void ModsEntryOpensPagesThatEditPreferences()
    {
        Mod.Scene();
        PauseMenu();
        // A little over a second of frames passes before the menu is checked.
        Mod.Run(1.1f);
        Assert.True(Mod.Logged("[ModsMenu] MODS added to the pause menu's Settings"));
        var layout = Find("SETTINGS/Vertical layout");
        // The expected order places MODS between VOLUME and BACK.
        Assert.Equal(["VOLUME", "MODS", "BACK"], Enumerable.Range(0, layout.childCount).Select(i => layout.GetChild(i).name));
        var selector = Find("SETTINGS").GetComponent<ControllerSelector>();
        Assert.Equal(layout.Find("MODS").GetComponent<ControllerSelectable>(), selector.Selectables[0]);
        Assert.True(Find("ACCESSIBILITY SUBMENU/ACCESSIBILITY SUBMENUS/MOTION ASSIST SETTINGS/Toggle (Smooth_look)")
            .GetComponent<ControllerSelectable>().ExplicitNavigation.UseExplicit);   // only the copies lose it

        // Invoking OnUse acts as the controller would; the screen should open and the Settings
        // list should hide.
        layout.Find("MODS").GetComponent<ControllerSelectable>().OnUse.Invoke();
        var screen = Find("MODS SUBMENU");
        Assert.True(screen.gameObject.activeSelf);
        Assert.False(Find("SETTINGS").gameObject.activeSelf);

        var hud = Mod.Pref<bool>("Hud_Visible");
        var run = Mod.Pref<float>("MoveSpeed_RunMultiplier");
        // The old values are kept so the finally block can put them back for the tests that
        // follow, which use the same preferences.
        var (hudWas, runWas) = (hud.Value, run.Value);
        try
        {
            screen.Find("ACCESSIBILITY SETTINGS/Vertical Layout/BUTTON - DISPLAY").GetComponent<ControllerSelectable>().OnUse.Invoke();
            // One frame passes after opening the DISPLAY page before its toggle is looked up.
            Mod.Frame();
            var toggle = screen.Find("ACCESSIBILITY SUBMENUS/MODS DISPLAY/QoL Clock HUD").GetComponent<UIToggle>();
            Assert.Equal(hudWas, toggle._isOn);
            toggle.Toggle();
            Assert.Equal(!hudWas, hud.Value);
            // The toggle's new value is already in the file with no extra frames, written as
            // lowercase true or false.
            Assert.Contains($"Hud_Visible = {(!hudWas ? "true" : "false")}", File.ReadAllText(MelonPreferences.FilePath));

            screen.Find("ACCESSIBILITY SUBMENUS/MODS MOVEMENT/QoL Run speed").GetComponent<UISlider>().Value = 1.37f;
            // The raw 1.37 is not stored; the preference reads 1.35, which lies on the slider's
            // step grid.
            Assert.Equal(1.35f, run.Value, 3);
            // Unlike the toggle, the slider value is only checked in the file after 0.6 s of
            // frames.
            Mod.Run(0.6f);
            Assert.Contains("MoveSpeed_RunMultiplier = 1.35", File.ReadAllText(MelonPreferences.FilePath));
        }
        finally
        {
            hud.Value = hudWas;
            run.Value = runWas;
        }
    }

    [Fact]
    public void SlidersStayInRangeAndNoAccessibilityScreenWarnsOnce()
    {
        // Past the maximum, in the preferences or from the slider: clamped.
        Mod.Scene();
        // A speed of 25 lies past the slider's maximum of 10, so both the slider and the
        // preference should read 10.
        using (Mod.With("CameraZoom_Speed", 25f))
        {
            PauseMenu();
            Mod.Run(1.1f);
            var slider = Find("MODS SUBMENU/ACCESSIBILITY SUBMENUS/MODS ANIMATIONS/QoL Camera zoom").GetComponent<UISlider>();
            Assert.Equal(10f, slider.Value);
            // Firing the change event directly with 14 also ends at 10 in the preference.
            slider.OnValueChanged.Invoke(14f);
            Assert.Equal(10f, Mod.Pref<float>("CameraZoom_Speed").Value);
        }

        // No Accessibility screen: every try of two scenes fails, with one warning, and Settings is left as it was.
        // Its own ModsMenu, stepped without Core: Core's warns once a game, and other tests' scenes may have used that.
        Mod.Scene();
        PauseMenu();
        // With the Accessibility root gone, there is nothing to clone the MODS screen from.
        UnityEngine.Object.Destroy(World.Go(Access));
        var menu = new ModsMenuFeature();
        menu.Init();
        // Each of the two scene loads gets four 4-second steps, each followed by one OnUpdate, so
        // 16 seconds of retrying per scene.
        for (var scene = 0; scene < 2; scene++)
        {
            menu.OnSceneLoaded("Mount Holly Estate");
            for (var i = 0; i < 4; i++)
            {
                Time.Step(4f);
                menu.OnUpdate();
            }
        }
        // Across both scenes there is exactly one warning, not one per try or per scene.
        Assert.Single(Mod.Log, l => l.Contains("[WARNING] [ModsMenu] the pause menu's Settings list or Accessibility screen wasn't found."));
        var layout = Find("SETTINGS/Vertical layout");
        // Settings keeps its two rows, its selector keeps BACK alone, and no partial MODS screen
        // is left behind.
        Assert.Equal(["VOLUME", "BACK"], Enumerable.Range(0, layout.childCount).Select(i => layout.GetChild(i).name));
        Assert.Equal([layout.Find("BACK").GetComponent<ControllerSelectable>()], Find("SETTINGS").GetComponent<ControllerSelector>().Selectables);
        Assert.Null(Find("MODS SUBMENU"));
    }
}
