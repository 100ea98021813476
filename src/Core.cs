/*
 * Registers a fixed list of features at mod start-up and calls Init on each, then forwards
 * MelonLoader's scene-load, update, late-update and GUI callbacks to them in list order. Each
 * forwarded call runs inside Safe, so one feature's exception is counted and logged without
 * stopping the others. Scene loads and frame updates also drive FsmHooks first: a scene load arms
 * its delayed installer, and each update ticks it before any feature runs.
 */
using BluePrinceQoL.Features;
using BluePrinceQoL.Util;
using MelonLoader;

[assembly: MelonInfo(typeof(BluePrinceQoL.Core), "BluePrinceQoL", "1.0.0", "BluePrinceQoL")]
[assembly: MelonGame("Dogubomb", "Blue Prince")]

namespace BluePrinceQoL;

public class Core : MelonMod
{
    internal static MelonLogger.Instance Log = null!;
    internal static MelonPreferences_Category Prefs = null!;

    /// <summary>
    /// List order is the order every callback reaches the features.
    /// </summary>
    private readonly List<Feature> _features = new();

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        // The category is created before any feature is constructed, so the features' preference
        // entries have a category to be added to.
        Prefs = MelonPreferences.CreateCategory("BluePrinceQoL");

        _features.Add(new StateLoggerFeature());
        _features.Add(new HudFeature());
        _features.Add(new IntroSkipFeature());
        _features.Add(new PickupSkipFeature());
        _features.Add(new TerminalFeature());
        _features.Add(new CameraZoomFeature());
        _features.Add(new MoveSpeedFeature());
        _features.Add(new EndOfDayFeature());
        _features.Add(new RunStatsFeature());
        _features.Add(new DigSpeedFeature());
        _features.Add(new StairsWarpFeature());
        _features.Add(new BootSkipFeature());
        _features.Add(new ClickUnlockFeature());
        _features.Add(new DoorKeySpeedFeature());
        _features.Add(new MusicVolumeFeature());
        _features.Add(new CursorGuardFeature());
        _features.Add(new DareGameOverFeature());
        _features.Add(new SecretGardenFeature());
        _features.Add(new ElevatorSpeedFeature());
        _features.Add(new RotundaFeature());
        _features.Add(new ModsMenuFeature());
        _features.Add(new QuitWithoutSavingFeature());
        _features.Add(new WorkshopFeature());
        _features.Add(new SecurityVideoFeature());
        _features.Add(new OfficeCompartmentFeature());
        _features.Add(new DartsEquationFeature());
        foreach (var f in _features)
            f.Init();

        Log.Msg($"Loaded {_features.Count} feature(s)");
    }

    public override void OnSceneWasInitialized(int buildIndex, string sceneName)
    {
        FsmHooks.OnSceneLoaded();
        // Every feature receives scene loads whether enabled or not, so each feature checks
        // Enabled itself.
        foreach (var f in _features)
            Safe(f, () => f.OnSceneLoaded(sceneName));
    }

    public override void OnUpdate()
    {
        FsmHooks.Tick(HarmonyInstance);
        foreach (var f in _features)
            if (f.Enabled || f.UpdateWhenDisabled)
                Safe(f, f.OnUpdate);
    }

    public override void OnLateUpdate()
    {
        foreach (var f in _features)
            if (f.Enabled)
                Safe(f, f.OnLateUpdate);
    }

    public override void OnGUI()
    {
        foreach (var f in _features)
            if (f.Enabled)
                Safe(f, f.OnGUI);
    }

    // IL2CPP interop can throw from random callsites; never let one throw unwind the game loop.
    private static void Safe(Feature f, Action a)
    {
        try { a(); }
        catch (Exception e)
        {
            // Errors accumulates per feature and is never reset here. With five failures, the
            // first three are logged, the third is followed by the suppression notice, and the
            // last two are only counted.
            f.Errors++;
            if (f.Errors <= 3) Log.Error($"[{f.Name}] {e}");
            if (f.Errors == 3) Log.Error($"[{f.Name}] further errors suppressed");
        }
    }
}
