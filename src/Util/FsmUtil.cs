/*
 * Looks up PlayMaker FSM components by FSM name, either on a given GameObject or on one found by
 * its name, and reads typed FSM variables by name. A missing object or FSM gives null instead of
 * throwing.
 */
using Il2Cpp;
using Il2CppHutongGames.PlayMaker;
using UnityEngine;

namespace BluePrinceQoL.Util;

internal static class FsmUtil
{
    // There are usually several FSMs on one GameObject; they're distinguished by name.
    public static PlayMakerFSM? Get(GameObject? go, string fsmName = "FSM")
    {
        if (go == null) return null;
        // The first component whose FsmName matches is returned; the name defaults to "FSM".
        foreach (var c in go.GetComponents<PlayMakerFSM>())
            if (c.FsmName == fsmName) return c;
        return null;
    }

    /// <summary>
    /// Unity's GameObject.Find sees only active objects, so an inactive owner yields null.
    /// </summary>
    public static PlayMakerFSM? Find(string goName, string fsmName = "FSM") => Get(GameObject.Find(goName), fsmName);

    public static FsmInt? Int(PlayMakerFSM? fsm, string name) => fsm?.FsmVariables.GetFsmInt(name);
    public static FsmFloat? Float(PlayMakerFSM? fsm, string name) => fsm?.FsmVariables.GetFsmFloat(name);
    public static FsmBool? Bool(PlayMakerFSM? fsm, string name) => fsm?.FsmVariables.GetFsmBool(name);
    public static FsmString? String(PlayMakerFSM? fsm, string name) => fsm?.FsmVariables.GetFsmString(name);
}
