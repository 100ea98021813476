/*
 * On each load of the main menu scene, finds the menu FSM by GameObject name and rewrites literal
 * timing floats in its slate states and its menu-activation state. In the slate states, waits and
 * colour fades drop to 0.05 s and fade delays drop to zero. In the activation state, the fade
 * takes the clamped preference value and its delay drops to zero. When hiding is on, the slate
 * actions that switch the logo objects on are disabled instead. Values are only ever reduced and
 * are not restored here. The counts decide between a warning and a summary log.
 */
using BluePrinceQoL.Util;
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using MelonLoader;
using UnityEngine;

namespace BluePrinceQoL.Features;

// Shortens the launch logo slates on the "Menu System" FSM in scene "Main Menu", and the main menu
// fade-in that follows. Only literal floats are changed (Wait.time, DotweenEaseColor.duration/setDelay).
public class BootSkipFeature : Feature
{
    public override string Name => "BootSkip";
    protected override string Description => "Shorten the logo slates at game launch";

    /// <summary>
    /// Default 0.5 s; clamped to between 0.05 and 4 s where it is used.
    /// </summary>
    private MelonPreferences_Entry<float> _menuFade = null!; // main menu fade-in after the logos; vanilla 3s

    protected override void CreatePrefs()
    {
        _menuFade = Core.Prefs.CreateEntry($"{Name}_MenuFadeIn", 0.5f, "BootSkip: main menu fade-in (s)",
            description: "Fade-in of the main menu after the logos (vanilla: 1 s delay + 3 s fade).");
        _hideLogos = Core.Prefs.CreateEntry($"{Name}_HideLogos", true, "BootSkip: hide the logos",
            description: "Don't show the Dogubomb and Raw Fury logos at all (otherwise they flash by for a fraction of a second)");
    }

    private const string SceneName = "Main Menu";
    private const string MenuSystem = "Menu System";

    // Time given to each slate wait/fade.
    private const float SlateTime = 0.05f;
    // The FSM states that run the slate sequences, and the logo objects activated across them.
    private static readonly HashSet<string> SlateStates = new() { "State 3", "Logo Slates", "State 6", "State 7", "State 8" };
    private static readonly HashSet<string> LogoObjects = new() { "Dogubomb", "Raw Fury" };

    private const string ActivateState = "Activate Main Menu";
    private MelonPreferences_Entry<bool> _hideLogos = null!;

    public override void OnSceneLoaded(string sceneName)
    {
        // Scene loads reach this method even when the feature is disabled, so Enabled is checked
        // here.
        if (!Enabled || sceneName != SceneName) return;

        var fsm = FsmUtil.Find(MenuSystem);
        if (fsm == null) { Core.Log.Warning($"[{Name}] '{MenuSystem}' FSM not found; logos unchanged"); return; }

        var changed = 0;
        var hidden = 0;
        // A preference of 0 becomes 0.05 and a preference of 10 becomes 4, so the fade never drops
        // below the slate time.
        var fade = Mathf.Clamp(_menuFade.Value, SlateTime, 4f);

        foreach (var state in fsm.Fsm.States)
        {
            if (state == null) continue;
            var isSlate = SlateStates.Contains(state.Name);
            var isActivate = state.Name == ActivateState;
            if (!isSlate && !isActivate) continue;

            foreach (var action in state.Actions)
            {
                if (action == null) continue;

                // Hide the logos by disabling the actions that activate them.
                if (isSlate && _hideLogos.Value && action.Enabled)
                {
                    var ag = action.TryCast<ActivateGameObject>();
                    if (ag != null && ag.activate != null && ag.activate.Value)
                    {
                        // Resolves the action's target object, which may be the FSM's own owner,
                        // so it can be compared by name.
                        var go = fsm.Fsm.GetOwnerDefaultTarget(ag.gameObject);
                        if (go != null && LogoObjects.Contains(go.name))
                        {
                            action.Enabled = false; // disable, don't remove
                            hidden++;
                            // Disabled logo actions count toward hidden, not changed, and skip the
                            // timing checks below.
                            continue;
                        }
                    }
                }

                var wait = action.TryCast<Wait>();
                // Waits are shortened only in slate states; waits in the activation state keep
                // their values.
                if (wait != null && isSlate && Shorten(wait.time, SlateTime)) changed++;

                var tween = action.TryCast<DotweenEaseColor>();
                if (tween != null)
                {
                    if (isSlate)
                    {
                        if (Shorten(tween.duration, SlateTime)) changed++;
                        if (Shorten(tween.setDelay, 0f)) changed++;
                    }
                    else
                    {
                        // Vanilla: 1 s delay then a 3 s fade-in.
                        if (Shorten(tween.duration, fade)) changed++;
                        // Removes the fade's start delay, so the menu begins fading in at once.
                        if (Shorten(tween.setDelay, 0f)) changed++;
                    }
                }
            }
        }

        // Shorten reports only real reductions, so changed stays zero when every timing is already
        // at or below its target.
        if (changed == 0) { Core.Log.Warning($"[{Name}] no logo waits/fades found on '{MenuSystem}'; logos unchanged"); return; }
        Core.Log.Msg($"[{Name}] shortened {changed} logo timings" + (hidden > 0 ? $", logos hidden ({hidden})" : ""));
    }

    private static bool Shorten(FsmFloat? f, float to)
    {
        // Floats bound to a named FSM variable are skipped so that shared variables are not
        // rewritten. Only literal values change, and a value is never raised: 3 with a target of
        // 0.5 becomes 0.5 and returns true, while 0.03 with a target of 0.05 returns false.
        if (f == null || (f.UseVariable && !string.IsNullOrEmpty(f.Name))) return false;
        if (f.Value <= to) return false;
        f.Value = to;
        return true;
    }
}
