/*
 * Checks start-up and the per-frame loop of the mod's Core. At start it loads a set count of
 * uniquely named features, each with its own enabled preference, and preferences round-trip
 * through the saved file. The FSM enter hooks are installed no sooner than five seconds in and
 * fire before and after a state entry. A feature that throws in OnUpdate does not stop the
 * features after it, and its error is logged a limited number of times. Core's private feature
 * list is reached through reflection so the test can add its own features to it.
 */
using System.Reflection;
using BluePrinceQoL.Features;
using BluePrinceQoL.Util;
using Il2CppHutongGames.PlayMaker;
using MelonLoader;
using Xunit;

namespace BluePrinceQoL.Tests;

public class StartTests
{
    /// <summary>
    /// Returns the live list held by the running Core instance, so any insert or remove here
    /// changes what the mod updates each frame.
    /// </summary>
    private static List<Feature> Features() =>
        (List<Feature>)typeof(Core).GetField("_features", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Mod.Instance)!;

    [Fact]
    public void LoadsFeaturesPreferencesAndHooks()
    {
        Mod.Scene();
        Assert.Contains(Mod.StartLog, l => l.Contains("Loaded 26 feature(s)"));
        Assert.Equal(26, Features().Select(f => f.Name).Distinct().Count());
        Assert.All(Features(), f => Mod.Pref<bool>(f.Name + "_Enabled"));

        var visible = Mod.Pref<bool>("Hud_Visible");
        var changed = !visible.Value;
        // The flipped value only lasts for this using block. Saving must write it to the
        // preferences file, and loading must overwrite the in-memory change with it.
        using (Mod.With("Hud_Visible", changed))
        {
            MelonPreferences.Save();
            Assert.Contains($"Hud_Visible = {(changed ? "true" : "false")}", File.ReadAllText(MelonPreferences.FilePath));
            visible.Value = !changed;
            MelonPreferences.Load();
            Assert.Equal(changed, visible.Value);
        }

        Assert.False(Mod.HooksBeforeFiveSeconds);
        Assert.Contains(Mod.StartLog, l => l.Contains("FSM hooks installed"));
        var seen = new List<string>();
        // Records the enter order. The handlers are removed in the finally block so later tests do
        // not see them.
        Action<FsmState> before = s => seen.Add("before " + s.Name), after = s => seen.Add("after " + s.Name);
        FsmHooks.BeforeEnter += before;
        FsmHooks.AfterEnter += after;
        try
        {
            var fsm = World.Fsm("Probe");
            fsm.State("Idle");
            fsm.Fsm.SetState("Idle");
        }
        finally
        {
            FsmHooks.BeforeEnter -= before;
            FsmHooks.AfterEnter -= after;
        }
        Assert.Equal(["before Idle", "after Idle"], seen);
    }

    private sealed class Throwing : Feature
    {
        public override string Name => "Throwing";
        public override void OnUpdate() => throw new InvalidOperationException("boom");
    }

    private sealed class Counting : Feature
    {
        public int Updates;
        public override string Name => "Counting";
        public override void OnUpdate() => Updates++;
    }

    [Fact]
    public void ThrowingFeatureDoesNotStopTheOthers()
    {
        Mod.Scene();
        // Both features are initialised before they join the list. Throwing goes first so its
        // exception happens ahead of the other features in each frame.
        Throwing bad = new();
        Counting good = new();
        bad.Init();
        good.Init();
        Features().Insert(0, bad);
        Features().Add(good);
        // The finally block takes both out even if a frame fails, keeping the shared list as it
        // was for other tests.
        try { for (var i = 0; i < 6; i++) Mod.Frame(); }
        finally
        {
            Features().Remove(bad);
            Features().Remove(good);
        }
        Assert.Equal(6, good.Updates);
        // Six failing frames give three logged errors and then a single suppression notice, while
        // Counting still runs all six times.
        Assert.Equal(3, Mod.Log.Count(l => l.Contains("[Throwing] System.InvalidOperationException: boom")));
        Assert.Single(Mod.Log, l => l.Contains("[Throwing] further errors suppressed"));
    }
}
