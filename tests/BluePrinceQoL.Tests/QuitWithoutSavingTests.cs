/*
 * Checks the quit-without-saving feature. It clones a row into the pause menu's SYSTEM MENU and
 * clones the Call-it-a-day dialog, giving a path to the main menu that never triggers the save
 * FSM. PauseMenu builds the menu and dialog with any set of options. The first test follows NO and
 * YES to the main menu scene. The second shows that a dialog without NO makes the build fail with
 * a warning and leaves the menu untouched.
 */
using BluePrinceQoL.Features;
using Il2CppBluePrince.Inputs;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace BluePrinceQoL.Tests;

public class QuitWithoutSavingTests
{
    /// <summary>
    /// Reaches the object at `path` and attaches a new T to it.
    /// </summary>
    private static T With<T>(string path) where T : Component, new() => World.Go(path).AddComponent<T>();

    private const string Pause = "UI OVERLAY CAM/PAUSE";

    // The pause menu: SAVE & QUIT (targeting its save FSM) and OPTIONS, and the Call-it-a-day dialog with `options`.
    private static ControllerSelector PauseMenu(params string[] options)
    {
        var saveQuit = With<ControllerSelectable>($"{Pause}/SYSTEM MENU/SETTINGS/SAVE & QUIT");
        saveQuit.gameObject.AddComponent<TextMeshPro>().text = "SAVE & QUIT";
        // SAVE & QUIT targets its own FSM; the new row must not carry that target over.
        saveQuit.TargetFSM = saveQuit.gameObject.Fsm();   // the save
        World.Go($"{Pause}/SYSTEM MENU/SETTINGS/OPTIONS");
        var menuSelector = With<ControllerSelector>($"{Pause}/SYSTEM MENU");
        menuSelector.Selectables = new[] { saveQuit };
        With<TextMeshPro>($"{Pause}/CALL IT A DAY TEXT/call it a day");
        // Each option becomes a row with its text set to the option's name and a selectable.
        foreach (var option in options)
        {
            With<TextMeshPro>($"{Pause}/CALL IT A DAY TEXT/Options/{option}").text = option;
            World.Go($"{Pause}/CALL IT A DAY TEXT/Options/{option}").AddComponent<ControllerSelectable>();
        }
        With<ControllerSelector>($"{Pause}/CALL IT A DAY TEXT/Options");
        // An inactive LOADING object is added beside PAUSE.
        World.Go("UI OVERLAY CAM/LOADING").SetActive(false);
        return menuSelector;
    }

    [Fact]
    public void QuitLeavesForMainMenuWithoutSaving()
    {
        Mod.Scene();
        var menuSelector = PauseMenu("YES", "NO");
        Mod.Run(1.1f);
        Assert.True(Mod.Logged("QUIT WITHOUT SAVING added to the pause menu"));
        var settings = GameObject.Find($"{Pause}/SYSTEM MENU/SETTINGS")!.transform;
        var row = settings.Find("QUIT WITHOUT SAVING")!;
        // Index 1 places the new row between SAVE & QUIT and OPTIONS, and it takes the same place
        // in the selector's list.
        Assert.Equal(1, row.GetSiblingIndex());
        Assert.Equal(row.GetComponent<ControllerSelectable>(), menuSelector.Selectables[1]);
        Assert.Null(row.GetComponent<ControllerSelectable>().TargetFSM);   // using the row doesn't save
        // The cloned dialog sits under the pause root, named for the new row.
        var dialog = GameObject.Find(Pause)!.transform.Find("QUIT WITHOUT SAVING TEXT")!;
        var no = dialog.Find("Options/NO").GetComponent<ControllerSelectable>();
        var yes = dialog.Find("Options/YES").GetComponent<ControllerSelectable>();

        row.GetComponent<ControllerSelectable>().OnUse.Invoke();
        Assert.True(dialog.gameObject.activeSelf);
        no.OnUse.Invoke();
        Assert.False(dialog.gameObject.activeSelf);
        // NO closes the dialog and shows SYSTEM MENU again.
        Assert.True(settings.parent.gameObject.activeSelf);

        row.GetComponent<ControllerSelectable>().OnUse.Invoke();
        yes.OnUse.Invoke();
        Mod.Frame();
        // After YES, something is drawn with textures on the next frame.
        Assert.NotEmpty(GUI.DrawnTextures);
        Mod.Run(1.1f);
        Assert.Equal("Main Menu", SceneManager.GetActiveScene().name);
        // After a little over a second the main menu scene is active and the listener volume is
        // back at 1.
        Assert.Equal(1f, AudioListener.volume);
    }

    [Fact]
    public void DialogWithoutNoLeavesThePauseMenuAsItIs()
    {
        Mod.Scene();
        var menuSelector = PauseMenu("YES");
        // Its own feature, stepped without Core: Core's warns once a game, and other tests' scenes may have used that.
        var quit = new QuitWithoutSavingFeature();
        quit.Init();
        // One scene load and one update after 1.1 s is all the build needs.
        quit.OnSceneLoaded("Mount Holly Estate");
        Time.Step(1.1f);
        quit.OnUpdate();

        Assert.True(Mod.Logged("[WARNING] [QuitWithoutSaving] couldn't build it: System.Exception: dialog has no NO"));
        var settings = GameObject.Find($"{Pause}/SYSTEM MENU/SETTINGS")!.transform;
        // The failed build leaves Settings with its two rows, the selector with one entry and no
        // dialog clone.
        Assert.Equal(["SAVE & QUIT", "OPTIONS"], Enumerable.Range(0, settings.childCount).Select(i => settings.GetChild(i).name));
        Assert.Single(menuSelector.Selectables);
        Assert.Null(GameObject.Find(Pause)!.transform.Find("QUIT WITHOUT SAVING TEXT"));
    }
}
