// The start: MelonLoader's part and no more. Finds the mod through its assembly's [MelonInfo], checks
// [MelonGame], creates it and drives it scene by scene and frame by frame on the stand-in's world.
using System.Reflection;
using Il2CppHutongGames.PlayMaker;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BluePrinceQoL.Example;

public static class MelonHost
{
    public const string GameDeveloper = "Dogubomb";
    public const string GameName = "Blue Prince";
    public const float FrameTime = 1f / 60f;

    public static MelonMod Load(Assembly assembly)
    {
        var info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                   ?? throw new InvalidOperationException($"{assembly.GetName().Name} has no [MelonInfo]");
        if (!assembly.GetCustomAttributes<MelonGameAttribute>().Any(g => g.IsCompatible(GameDeveloper, GameName)))
            throw new InvalidOperationException($"{info.Name} is not made for {GameName}");
        var mod = MelonMod.Create(info.SystemType, info.Name);
        mod.OnInitializeMelon();
        return mod;
    }

    // A scene is loaded: what was not kept with DontDestroyOnLoad is gone, then the mod hears of it.
    public static void LoadScene(MelonMod mod, string name)
    {
        SceneManager.Load(name);
        mod.OnSceneWasInitialized(SceneManager.GetActiveScene().buildIndex, name);
    }

    public static void Frame(MelonMod mod, float dt = FrameTime)
    {
        Time.Step(dt);
        mod.OnUpdate();
        foreach (var fsm in Fsm.All.ToArray()) fsm.Update();
        mod.OnLateUpdate();
        GUI.BeginFrame();
        mod.OnGUI();
        MelonCoroutines.Step();
        Input.EndFrame();
        if (SceneManager.TakeRequestedLoad() is { } next) LoadScene(mod, next);
    }

    public static void Run(MelonMod mod, float seconds, float dt = FrameTime)
    {
        for (var t = 0f; t < seconds; t += dt) Frame(mod, dt);
    }
}
