using BluePrinceQoL.Example;
using Xunit;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BluePrinceQoL.Tests;

// One Core for every test, loaded as the example loads it; each test builds its own world on a new scene.
internal static class Mod
{
    /// <summary>
    /// Every MelonLogger line; cleared by each Scene, so only lines since that scene count.
    /// </summary>
    public static readonly List<string> Log = new();
    public static readonly List<string> StartLog = new();
    /// <summary>
    /// Whether the FSM hooks were in place before 4.9 s in the main menu.
    /// </summary>
    public static bool HooksBeforeFiveSeconds;
    private static MelonMod? _mod;

    public static MelonMod Instance
    {
        get
        {
            // Built once: later tests share this Core and its preferences, so every change must be
            // undone.
            if (_mod != null) return _mod;
            // The settings file as a user may leave it: one key name mistyped (DoorKeySpeedTests).
            Directory.CreateDirectory(Path.GetDirectoryName(MelonPreferences.FilePath)!);
            // Written before Load so the Core reads the mistyped key at startup.
            File.WriteAllText(MelonPreferences.FilePath, "[BluePrinceQoL]\nDoorKeySpeed_UseKey = \"Nope\"\n");
            // Subscribed before Load so the startup lines are caught.
            MelonLogger.Written += Log.Add;
            _mod = MelonHost.Load(typeof(Core).Assembly);
            MelonHost.LoadScene(_mod, "Main Menu");
            // 4.9 s plus 0.6 s in the main menu, split so the hook state can be read in between.
            MelonHost.Run(_mod, 4.9f);
            HooksBeforeFiveSeconds = Util.FsmHooks.Installed;
            MelonHost.Run(_mod, 0.6f);
            // Copied out before the first Scene clears Log.
            StartLog.AddRange(Log);
            return _mod;
        }
    }

    // An empty world (DontDestroyOnLoad objects too) in the named scene, announced to the mod, the log cleared.
    public static void Scene(string name = "Mount Holly Estate")
    {
        var mod = Instance;
        SceneManager.Clear();
        // Features change the time scale; a test that fails mid-way could leave it raised for the
        // next one.
        Time.timeScale = 1f;
        MelonHost.LoadScene(mod, name);
        // Cleared after the load, so lines from loading the scene are dropped too.
        Log.Clear();
    }

    public static void Frame(float dt = MelonHost.FrameTime) => MelonHost.Frame(Instance, dt);

    public static void Run(float seconds, float dt = MelonHost.FrameTime) => MelonHost.Run(Instance, seconds, dt);

    // Runs frames until the condition holds (or `max` seconds pass); returns the game seconds it took.
    public static float RunUntil(Func<bool> done, float max = 10f)
    {
        var start = Time.time;
        // `max` is counted in frames of MelonHost.FrameTime, while the return value is Time.time
        // elapsed.
        for (var t = 0f; t < max && !done(); t += MelonHost.FrameTime) Frame();
        return Time.time - start;
    }

    public static void Press(params KeyCode[] keys)
    {
        Input.Press(keys);
        Frame();
    }

    /// <summary>
    /// A missing entry throws instead of returning null, so a renamed preference fails the test at
    /// once.
    /// </summary>
    public static MelonPreferences_Entry<T> Pref<T>(string name) =>
        MelonPreferences.CreateCategory("BluePrinceQoL").GetEntry<T>(name)
        ?? throw new KeyNotFoundException(name);

    // Sets a preference for the length of a test: `using var _ = Mod.With("X_Enabled", true);`
    public static IDisposable With<T>(string name, T value)
    {
        var e = Pref<T>(name);
        var old = e.Value;
        // Dispose puts the old value back; nested With calls undo in reverse order.
        e.Value = value;
        return new Undo(() => e.Value = old);
    }

    public static bool Logged(string part) => Log.Any(l => l.Contains(part));

    private sealed class Undo(Action a) : IDisposable
    {
        public void Dispose() => a();
    }
}
