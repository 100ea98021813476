/*
 * Patches Fsm.EnterState once, five real-time seconds after the first scene load, with the timing
 * driven by Tick from the per-frame update. After that, every state entry raises BeforeEnter and
 * AfterEnter to their subscribers. InstallPatches subscribers receive the Harmony instance once,
 * right after the hook is in place. Each subscriber is called in its own try/catch, so one failure
 * does not skip the rest.
 */
using HarmonyLib;
using Il2CppHutongGames.PlayMaker;
using UnityEngine;

namespace BluePrinceQoL.Util;

// Hooks Fsm.EnterState a few seconds after the first scene load and lets features
// subscribe to state entry and install their own patches at that point.
internal static class FsmHooks
{
    public static event Action<FsmState>? BeforeEnter;
    public static event Action<FsmState>? AfterEnter;
    public static event Action<Harmony>? InstallPatches;
    public static bool Installed { get; private set; }

    internal static void RaiseBefore(FsmState s) => Raise(BeforeEnter, s);
    internal static void RaiseAfter(FsmState s) => Raise(AfterEnter, s);

    private static void Raise(Action<FsmState>? ev, FsmState s)
    {
        // A null state is dropped, so subscribers never receive null.
        if (ev == null || s == null) return;
        foreach (var d in ev.GetInvocationList())
            try { ((Action<FsmState>)d)(s); }
            catch (Exception e) { Core.Log.Error($"FSM hook {d.Method.DeclaringType?.Name}: {e}"); }
    }

    private const float InstallDelay = 5f;
    private static float _installAt = -1f;

    internal static void OnSceneLoaded()
    {
        // The deadline is armed only once, and later scene loads do not push it back: a first load
        // at 12 s installs at 17 s.
        if (!Installed && _installAt < 0f) _installAt = Time.realtimeSinceStartup + InstallDelay;
    }

    internal static void Tick(Harmony harmony)
    {
        if (Installed || _installAt < 0f || Time.realtimeSinceStartup < _installAt) return;
        // Installed is set before patching, so the install is attempted at most once, even if
        // patching throws.
        Installed = true;

        var enter = AccessTools.Method(typeof(Fsm), nameof(Fsm.EnterState));
        harmony.Patch(enter,
            prefix: new HarmonyMethod(typeof(FsmHooks), nameof(EnterStatePrefix)),
            postfix: new HarmonyMethod(typeof(FsmHooks), nameof(EnterStatePostfix)));
        Core.Log.Msg("FSM hooks installed");

        // Handlers that subscribe after this point are never called.
        if (InstallPatches != null)
            foreach (var d in InstallPatches.GetInvocationList())
                try { ((Action<Harmony>)d)(harmony); }
                catch (Exception e) { Core.Log.Error($"Patch install {d.Method.DeclaringType?.Name}: {e}"); }
    }

    private static void EnterStatePrefix(FsmState state) => RaiseBefore(state);
    private static void EnterStatePostfix(FsmState state) => RaiseAfter(state);

    public static string PathOf(GameObject? go)
    {
        // A null object yields an empty string; otherwise the result is the parent chain joined
        // with slashes, such as "Root/Child/Leaf".
        if (go == null) return "";
        var path = go.name;
        for (var p = go.transform.parent; p != null; p = p.parent) path = p.name + "/" + path;
        return path;
    }
}
