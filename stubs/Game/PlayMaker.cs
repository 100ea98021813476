// Stand-in for PlayMaker (HutongGames): FSMs with states, transitions, variables and actions.
// Fsm.Event follows the active state's transition into EnterState, which runs the enabled actions'
// OnEnter; Update runs their OnUpdate. Only Wait (Actions.cs) does anything of its own.
using System.Runtime.CompilerServices;
using Il2Cpp;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Il2CppHutongGames.PlayMaker
{
    public class Fsm : Il2CppSystem.Object
    {
        private static readonly List<Fsm> Live = new();

        public Fsm() => Live.Add(this);

        // Every FSM whose owner is alive: the host updates them once a frame.
        public static IEnumerable<Fsm> All
        {
            get
            {
                Live.RemoveAll(f => f.Owner is not null && f.Owner == null);
                return Live.Where(f => f.Owner != null && f.Owner.isActiveAndEnabled);
            }
        }

        public string Name { get; set; } = "FSM";
        public bool Active => ActiveState != null;
        public PlayMakerFSM Owner { get; internal set; }
        public GameObject GameObject => Owner?.gameObject;
        public FsmVariables Variables { get; set; } = new();
        public Il2CppReferenceArray<FsmState> States { get; set; } = new FsmState[0];
        public FsmState ActiveState { get; private set; }
        public string ActiveStateName => ActiveState?.Name ?? "";

        public FsmState GetState(string stateName) => States.FirstOrDefault(s => s.Name == stateName);

        /// <summary>
        /// Only the active state's own transitions are searched here. PlayMaker also matches the
        /// FSM's global transitions, which this stub does not have.
        /// </summary>
        public void Event(string fsmEventName)
        {
            var t = ActiveState?.Transitions.FirstOrDefault(x => x.EventName == fsmEventName);
            var to = t == null ? null : GetState(t.ToState);
            if (to != null) EnterState(to);
        }

        public void Event(FsmEvent fsmEvent)
        {
            if (fsmEvent != null) Event(fsmEvent.Name);
        }

        public void SetState(string stateName)
        {
            var s = GetState(stateName);
            if (s != null) EnterState(s);
        }

        /// <summary>
        /// Unlike PlayMaker, entering a state runs no OnExit on the old state's actions.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterState(FsmState state)
        {
            ActiveState = state;
            foreach (var a in state.Actions.ToArray())
            {
                if (ActiveState != state) return;
                if (!a.Enabled) continue;
                a.Bind(this, state);
                a.Finished = false;
                a.OnEnter();
            }
        }

        public void Update()
        {
            var state = ActiveState;
            if (state == null) return;
            foreach (var a in state.Actions.ToArray())
            {
                if (ActiveState != state) return;
                if (!a.Enabled || a.Finished) continue;
                a.Bind(this, state);
                a.OnUpdate();
            }
        }

        // A copy for an instantiated owner: its own states and actions, in the same state.
        internal Fsm Copy()
        {
            var f = new Fsm { Name = Name, Variables = Variables };
            f.States = States.Select(s => new FsmState(f)
            {
                Name = s.Name,
                IsSequence = s.IsSequence,
                Transitions = s.Transitions.ToArray(),
                Actions = s.Actions.Select(a => (FsmStateAction)a.Clone()).ToArray()
            }).ToArray();
            f.ActiveState = ActiveState == null ? null : f.GetState(ActiveState.Name);
            return f;
        }

        public GameObject GetOwnerDefaultTarget(FsmOwnerDefault ownerDefault)
        {
            if (ownerDefault == null) return null;
            return ownerDefault.OwnerOption == OwnerDefaultOption.UseOwner ? GameObject : ownerDefault.GameObject?.Value;
        }
    }

    public class FsmState : Il2CppSystem.Object
    {
        public FsmState(Fsm fsm) => Fsm = fsm;

        public Fsm Fsm { get; }
        public string Name { get; set; } = "";
        public Il2CppReferenceArray<FsmStateAction> Actions { get; set; } = new FsmStateAction[0];
        public Il2CppReferenceArray<FsmTransition> Transitions { get; set; } = new FsmTransition[0];
        public bool Active => Fsm.ActiveState == this;
        public bool IsSequence { get; set; }
    }

    public class FsmTransition : Il2CppSystem.Object
    {
        public FsmEvent FsmEvent { get; set; }
        public string ToState { get; set; } = "";
        public string EventName => FsmEvent?.Name ?? "";
    }

    public class FsmEvent : Il2CppSystem.Object
    {
        private static readonly Dictionary<string, FsmEvent> Named = new();

        public FsmEvent(string name) => Name = name;

        public string Name { get; }

        public static FsmEvent Finished => GetFsmEvent("FINISHED");

        public static FsmEvent GetFsmEvent(string eventName)
        {
            if (!Named.TryGetValue(eventName, out var e)) Named[eventName] = e = new FsmEvent(eventName);
            return e;
        }
    }

    public abstract class FsmStateAction : Il2CppSystem.Object
    {
        public bool Enabled { get; set; } = true;
        public bool Finished { get; set; }
        public Fsm Fsm { get; private set; }
        public FsmState State { get; private set; }
        public GameObject Owner => Fsm?.GameObject;

        internal void Bind(Fsm fsm, FsmState state)
        {
            Fsm = fsm;
            State = state;
        }

        public virtual void OnEnter() { }
        public virtual void OnUpdate() { }
        /// <summary>
        /// This only sets the flag. PlayMaker sends FINISHED once every action of the state has
        /// finished, but here no transition follows unless something sends the event.
        /// </summary>
        public void Finish() => Finished = true;
    }

    public class NamedVariable : Il2CppSystem.Object
    {
        public string Name { get; set; } = "";
        public bool UseVariable { get; set; }
        public bool IsNone { get; set; }
    }

    public class FsmFloat : NamedVariable
    {
        public float Value { get; set; }
        public static implicit operator FsmFloat(float value) => new() { Value = value };
    }

    public class FsmInt : NamedVariable
    {
        public int Value { get; set; }
        public static implicit operator FsmInt(int value) => new() { Value = value };
    }

    public class FsmBool : NamedVariable
    {
        public bool Value { get; set; }
        public static implicit operator FsmBool(bool value) => new() { Value = value };
    }

    public class FsmString : NamedVariable
    {
        public string Value { get; set; } = "";
        public static implicit operator FsmString(string value) => new() { Value = value };
    }

    public class FsmGameObject : NamedVariable
    {
        public GameObject Value { get; set; }
        public static implicit operator FsmGameObject(GameObject value) => new() { Value = value };
    }

    public class FsmVector3 : NamedVariable
    {
        public Vector3 Value { get; set; }
        public static implicit operator FsmVector3(Vector3 value) => new() { Value = value };
    }

    public class FsmColor : NamedVariable
    {
        public Color Value { get; set; }
    }

    public class FsmObject : NamedVariable
    {
        public UnityEngine.Object Value { get; set; }
    }

    public class FsmProperty : Il2CppSystem.Object
    {
        public string PropertyName { get; set; } = "";
    }

    public class FsmVariables : Il2CppSystem.Object
    {
        public Il2CppReferenceArray<FsmFloat> FloatVariables { get; set; } = new FsmFloat[0];
        public Il2CppReferenceArray<FsmInt> IntVariables { get; set; } = new FsmInt[0];
        public Il2CppReferenceArray<FsmBool> BoolVariables { get; set; } = new FsmBool[0];
        public Il2CppReferenceArray<FsmString> StringVariables { get; set; } = new FsmString[0];
        public Il2CppReferenceArray<FsmGameObject> GameObjectVariables { get; set; } = new FsmGameObject[0];

        public FsmFloat GetFsmFloat(string name) => FloatVariables.FirstOrDefault(v => v.Name == name);
        public FsmInt GetFsmInt(string name) => IntVariables.FirstOrDefault(v => v.Name == name);
        public FsmBool GetFsmBool(string name) => BoolVariables.FirstOrDefault(v => v.Name == name);
        public FsmString GetFsmString(string name) => StringVariables.FirstOrDefault(v => v.Name == name);
        public FsmGameObject GetFsmGameObject(string name) => GameObjectVariables.FirstOrDefault(v => v.Name == name);
        public bool Contains(string name) =>
            GetFsmFloat(name) != null || GetFsmInt(name) != null || GetFsmBool(name) != null
            || GetFsmString(name) != null || GetFsmGameObject(name) != null;

        public FsmInt FindFsmInt(string name) => GetFsmInt(name);
        public FsmBool FindFsmBool(string name) => GetFsmBool(name);
        public FsmGameObject FindFsmGameObject(string name) => GetFsmGameObject(name);
    }

    public enum OwnerDefaultOption
    {
        UseOwner,
        SpecifyGameObject
    }

    public class FsmOwnerDefault : Il2CppSystem.Object
    {
        public OwnerDefaultOption OwnerOption { get; set; }
        public FsmGameObject GameObject { get; set; }
    }

    public class FsmEventTarget : Il2CppSystem.Object
    {
        public enum EventTarget
        {
            Self,
            GameObject,
            GameObjectFSM,
            FSMComponent,
            BroadcastAll,
            HostFSM,
            SubFSMs
        }

        public EventTarget target;
        public FsmOwnerDefault gameObject;
        public FsmString fsmName;
    }
}

namespace Il2Cpp
{
    using Il2CppHutongGames.PlayMaker;

    public class PlayMakerFSM : MonoBehaviour
    {
        private Fsm _fsm;

        public PlayMakerFSM() => Fsm = new Fsm();

        public Fsm Fsm
        {
            get => _fsm;
            set
            {
                _fsm = value;
                if (value != null) value.Owner = this;
            }
        }

        public string FsmName
        {
            get => Fsm.Name;
            set => Fsm.Name = value;
        }

        public FsmVariables FsmVariables => Fsm.Variables;
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<FsmState> FsmStates => Fsm.States;
        public string ActiveStateName => Fsm.ActiveStateName;

        public void SendEvent(string eventName) => Fsm.Event(eventName);

        internal override Component CloneComponent()
        {
            var c = (PlayMakerFSM)base.CloneComponent();
            c.Fsm = Fsm.Copy();
            return c;
        }
        public void SetState(string stateName) => Fsm.SetState(stateName);
    }
}
