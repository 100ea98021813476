/*
 * Test helpers that build scene objects by slash path, add PlayMaker FSMs to them, and fill those
 * FSMs with states, transitions and variables. Each helper returns what it built, so states and
 * transitions can be chained. Go reuses objects that already exist, so FSMs made on the same path
 * end up on one object.
 */
using Il2Cpp;
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using UnityEngine;

namespace BluePrinceQoL.Tests;

// Builds the few objects and FSMs a test needs, as the game lays them out.
internal static class World
{
    // The object at a slash path, made along with the parents it lacks.
    public static GameObject Go(string path)
    {
        // The first part is looked up among the active scene's roots, and later parts among the
        // current object's children. For "Foyer/Vault Door" that is the root Foyer, then its child
        // Vault Door.
        GameObject? go = null;
        foreach (var part in path.Split('/'))
        {
            var next = go == null
                ? SceneManagerRoots().FirstOrDefault(r => r.name == part)
                : go.transform.Find(part)?.gameObject;
            if (next == null)
            {
                next = new GameObject(part);
                // A missing first part is left as a new root. Later parts are parented under the
                // object found just before them.
                if (go != null) next.transform.SetParent(go.transform);
            }
            go = next;
        }
        return go!;
    }

    private static IEnumerable<GameObject> SceneManagerRoots() =>
        UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects();

    public static PlayMakerFSM Fsm(this GameObject go, string name = "FSM")
    {
        // Each call adds another component, so one object can hold several FSMs. The default name
        // "FSM" appears in logged state paths.
        var fsm = go.AddComponent<PlayMakerFSM>();
        fsm.FsmName = name;
        return fsm;
    }

    public static PlayMakerFSM Fsm(string path, string name = "FSM") => Go(path).Fsm(name);

    // Adds a state with these actions; the first state added is where the FSM starts.
    public static FsmState State(this PlayMakerFSM fsm, string name, params FsmStateAction[] actions)
    {
        var s = new FsmState(fsm.Fsm) { Name = name, Actions = actions };
        // PlayMaker keeps states in an array, so it is rebuilt with the new state added at the
        // end.
        fsm.Fsm.States = fsm.Fsm.States.Append(s).ToArray();
        return s;
    }

    // Adds the transition on `evt` to the state named `to`.
    public static FsmState On(this FsmState s, string evt, string to)
    {
        // Looks the event up by name, so "FINISHED" here is the same event that Wait sends by
        // default.
        s.Transitions = s.Transitions.Append(new FsmTransition { FsmEvent = FsmEvent.GetFsmEvent(evt), ToState = to }).ToArray();
        return s;
    }

    public static T Var<T>(this PlayMakerFSM fsm, string name, T v) where T : NamedVariable
    {
        v.Name = name;
        var vars = fsm.FsmVariables;
        // Each variable goes into the array for its kind. A kind not listed here is named but
        // never added to the FSM.
        switch (v)
        {
            case FsmFloat f: vars.FloatVariables = vars.FloatVariables.Append(f).ToArray(); break;
            case FsmInt i: vars.IntVariables = vars.IntVariables.Append(i).ToArray(); break;
            case FsmBool b: vars.BoolVariables = vars.BoolVariables.Append(b).ToArray(); break;
            case FsmString s: vars.StringVariables = vars.StringVariables.Append(s).ToArray(); break;
            case FsmGameObject g: vars.GameObjectVariables = vars.GameObjectVariables.Append(g).ToArray(); break;
        }
        return v;
    }

    /// <summary>
    /// Finishes with FINISHED unless told otherwise, matching the On("FINISHED", …) transitions the
    /// tests add.
    /// </summary>
    public static Wait Wait(float time, string finish = "FINISHED") =>
        new() { time = time, finishEvent = FsmEvent.GetFsmEvent(finish) };

    /// <summary>
    /// UseOwner makes an action act on the FSM's own object, while Target points it at a given
    /// object.
    /// </summary>
    public static FsmOwnerDefault Owner() => new() { OwnerOption = OwnerDefaultOption.UseOwner };

    public static FsmOwnerDefault Target(GameObject go) =>
        new() { OwnerOption = OwnerDefaultOption.SpecifyGameObject, GameObject = go };
}
