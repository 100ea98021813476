using Il2CppBluePrince.Inputs;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace BluePrinceQoL.Tests;

public class QuitWithoutSavingTests
{
    private static T With<T>(string path) where T : Component, new() => World.Go(path).AddComponent<T>();

    [Fact]
    public void QuitLeavesForMainMenuWithoutSaving()
    {
        Mod.Scene();
        const string pause = "UI OVERLAY CAM/PAUSE";
        var saveQuit = With<ControllerSelectable>($"{pause}/SYSTEM MENU/SETTINGS/SAVE & QUIT");
        saveQuit.gameObject.AddComponent<TextMeshPro>().text = "SAVE & QUIT";
        saveQuit.TargetFSM = saveQuit.gameObject.Fsm();   // the save
        World.Go($"{pause}/SYSTEM MENU/SETTINGS/OPTIONS");
        var menuSelector = With<ControllerSelector>($"{pause}/SYSTEM MENU");
        menuSelector.Selectables = new[] { saveQuit };
        With<TextMeshPro>($"{pause}/CALL IT A DAY TEXT/call it a day");
        foreach (var option in new[] { "YES", "NO" })
        {
            With<TextMeshPro>($"{pause}/CALL IT A DAY TEXT/Options/{option}").text = option;
            World.Go($"{pause}/CALL IT A DAY TEXT/Options/{option}").AddComponent<ControllerSelectable>();
        }
        With<ControllerSelector>($"{pause}/CALL IT A DAY TEXT/Options");
        World.Go("UI OVERLAY CAM/LOADING").SetActive(false);

        Mod.Run(1.1f);
        Assert.True(Mod.Logged("QUIT WITHOUT SAVING added to the pause menu"));
        var settings = GameObject.Find($"{pause}/SYSTEM MENU/SETTINGS")!.transform;
        var row = settings.Find("QUIT WITHOUT SAVING")!;
        Assert.Equal(1, row.GetSiblingIndex());
        Assert.Equal(row.GetComponent<ControllerSelectable>(), menuSelector.Selectables[1]);
        Assert.Null(row.GetComponent<ControllerSelectable>().TargetFSM);   // using the row doesn't save
        var dialog = GameObject.Find(pause)!.transform.Find("QUIT WITHOUT SAVING TEXT")!;
        var no = dialog.Find("Options/NO").GetComponent<ControllerSelectable>();
        var yes = dialog.Find("Options/YES").GetComponent<ControllerSelectable>();

        row.GetComponent<ControllerSelectable>().OnUse.Invoke();
        Assert.True(dialog.gameObject.activeSelf);
        no.OnUse.Invoke();
        Assert.False(dialog.gameObject.activeSelf);
        Assert.True(settings.parent.gameObject.activeSelf);

        row.GetComponent<ControllerSelectable>().OnUse.Invoke();
        yes.OnUse.Invoke();
        Mod.Frame();
        Assert.NotEmpty(GUI.DrawnTextures);
        Mod.Run(1.1f);
        Assert.Equal("Main Menu", SceneManager.GetActiveScene().name);
        Assert.Equal(1f, AudioListener.volume);
    }
}
