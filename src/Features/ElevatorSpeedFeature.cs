using System;
using System.Collections.Generic;
using Il2CppHutongGames.PlayMaker;
using BluePrinceQoL.Util;
using MelonLoader;
using UnityEngine;

namespace BluePrinceQoL.Features;

// Every elevator ride is a PlayMaker FSM that runs on game time, so the ride is sped up by raising
// Time.timeScale when the ride's FSM enters one of its ride states. The old scale comes back when
// the FSM leaves those states, on a scene load, or after a timeout.
public class ElevatorSpeedFeature : Feature
{
    public override string Name => "ElevatorSpeed";
    protected override string Description => "Faster elevator rides (Boiler Room, Chamber of Mirrors, Foundation, cliff)";

    // Upper limit for the speed setting.
    private const float MaxSpeed = 6f;
    // Real seconds after which a ride is given up and the time scale is put back.
    private const float Timeout = 30f;

    private MelonPreferences_Entry<float> _speed;

    // The ride in progress (null: none), the scale it set, and the scale it replaced.
    private Fsm _fsm;
    private Ride _ride;
    private float _scale;
    private float _savedScale;
    private float _startedAt;

    protected override void CreatePrefs()
    {
        _speed = Core.Prefs.CreateEntry("ElevatorSpeed_Speed", 3f,
            "ElevatorSpeed: speed",
            "How many times faster elevator rides run (1 = vanilla, at most 6). Everything in the game runs faster for the length of the ride, so the cab, the player, fades and sound cues stay in sync");
        // One entry per ride, so each can be switched off on its own; the feature's enabled entry
        // still switches off all of them.
        foreach (var ride in _rides)
        {
            // Spaces are dropped from the label, e.g. "Chamber of Mirrors" becomes the key
            // "ElevatorSpeed_ChamberofMirrors".
            var key = ride.Label.Replace(" ", "");
            ride.Enabled = Core.Prefs.CreateEntry("ElevatorSpeed_" + key, true,
                "ElevatorSpeed: " + ride.Label,
                "Speed up the " + ride.Label + " elevator");
            // The union only filters by name. Names such as "DARE CHECK 2" belong to several
            // rides, so the per-ride check further down is still needed.
            _allStates.UnionWith(ride.States);
        }
        FsmHooks.BeforeEnter += OnBeforeEnter;
    }

    // A level change makes every FSM instance in the game a different one, so whatever ride was in
    // flight is over.
    public override void OnSceneLoaded(string sceneName)
    {
        Stop("scene load");
        _fsmRide.Clear();
    }

    private void OnBeforeEnter(FsmState state)
    {
        var fsm = state.Fsm;
        if (fsm == null) return;
        // The ride's own FSM changed state.
        if (_fsm != null && fsm.Pointer == _fsm.Pointer)
        {
            // Any state outside the ride's set ends the ride at once. The return also keeps this
            // same FSM from starting a new ride in this call.
            if (!_ride.States.Contains(state.Name)) Stop($"'{state.Name}'");
            return;
        }
        // Cheap name filter first: this runs for every state change of every FSM.
        if (!Enabled || _fsm != null || !_allStates.Contains(state.Name)) return;
        var rideIndex = RideOf(fsm);
        if (rideIndex < 0) return;
        var ride = _rides[rideIndex];
        if (!ride.Enabled.Value || !ride.States.Contains(state.Name)) return;
        Start(fsm, ride, state.Name);
    }

    public override void OnUpdate()
    {
        if (_fsm == null) return;
        string current;
        // If reading the active state throws, the ride is treated as over.
        try { current = _fsm.ActiveStateName; }
        catch { current = null; }
        if (current == null || !_ride.States.Contains(current))
        {
            Stop("ride over");
            return;
        }
        // Measured in real time, so the limit does not shrink with the raised scale. At 3x, 30
        // real seconds is 90 game seconds.
        if (Time.realtimeSinceStartup - _startedAt > Timeout)
        {
            Stop("timeout");
            return;
        }
        // Something else changed Time.timeScale mid-ride: forget the ride and leave that value be.
        if (!Mathf.Approximately(Time.timeScale, _scale))
        {
            Core.Log.Msg($"[{Name}] time scale changed to {Time.timeScale} by the game; leaving it alone");
            // Dropping the ride without Stop means the saved scale is never put back, so the other
            // value stands.
            _fsm = null;
            _ride = null;
        }
    }

    private void Start(Fsm fsm, Ride ride, string stateName)
    {
        var want = _speed.Value;
        // A NaN speed or one of 1 or less leaves rides vanilla and records nothing, so Stop stays
        // a no-op.
        if (float.IsNaN(want) || want <= 1f) return;
        // Multiply whatever scale is in force and remember it, so it can be put back afterwards.
        _scale = Math.Min(want, MaxSpeed);
        _savedScale = Time.timeScale;
        // A paused game (scale 0 or below) is not sped up. _fsm stays null, so no ride is tracked.
        if (_savedScale <= 0f) return;
        Time.timeScale = _savedScale * _scale;
        // Read back the value Unity stored, so the check in OnUpdate compares like with like.
        _scale = Time.timeScale;
        _fsm = fsm;
        _ride = ride;
        _startedAt = Time.realtimeSinceStartup;
        Core.Log.Msg($"[{Name}] {ride.Label} elevator: '{stateName}', time scale {_scale:0.##}");
    }

    private void Stop(string why)
    {
        if (_fsm == null) return;
        // The saved scale is put back only while the scale is still the one this ride set; a value
        // written by anyone else is kept.
        if (Mathf.Approximately(Time.timeScale, _scale)) Time.timeScale = _savedScale;
        Core.Log.Msg($"[{Name}] {_ride.Label} elevator done ({why}) after {(Time.realtimeSinceStartup - _startedAt):0.0}s");
        _fsm = null;
        _ride = null;
    }

    // Which ride an FSM belongs to (-1: none), cached by the FSM's pointer together with its
    // GameObject's pointer.
    private int RideOf(Fsm fsm)
    {
        var ptr = fsm.Pointer;
        var go = fsm.GameObject;
        if (go == null) return -1;
        // A cached entry counts only while the FSM pointer still belongs to the same GameObject;
        // otherwise the ride is looked up again.
        if (_fsmRide.TryGetValue(ptr, out var hit) && hit.obj == go.Pointer) return hit.ride;
        var ride = -1;
        // Only FSMs named "FSM" are rides.
        if (fsm.Name == "FSM")
        {
            var path = FsmHooks.PathOf(go);
            for (var i = 0; i < _rides.Length; i++)
                if (path.EndsWith(_rides[i].PathSuffix, StringComparison.Ordinal)) { ride = i; break; }
        }
        // Non-rides are cached too (as -1), so a path is built once per FSM and GameObject until
        // the next scene load.
        _fsmRide[ptr] = (go.Pointer, ride);
        return ride;
    }

    private sealed class Ride
    {
        public string Label;
        public string PathSuffix;
        public HashSet<string> States;
        public MelonPreferences_Entry<bool> Enabled;
    }

    // Each ride: the end of the transform path of the GameObject that holds its FSM, and the
    // states that make up the ride.
    private readonly Ride[] _rides =
    {
        new Ride
        {
            Label = "Boiler Room",
            PathSuffix = "STEAM 2/L4 Elevator/Buttons Code",
            States = new HashSet<string> { "Up Button Pressed", "Elevator Up", "DARE CHECK 2", "Button Down Press", "Elevator Lowering", "DARE CHECK 3" },
        },
        new Ride
        {
            Label = "Chamber of Mirrors",
            PathSuffix = "_GAMEPLAY/MirrorMise",
            States = new HashSet<string> { "Move 5", "1 up 5", "1 down 5", "State 4" },
        },
        new Ride
        {
            Label = "Foundation",
            PathSuffix = "L1 Elevator/L1 Lever.001/Handle/Handle Collider",
            States = new HashSet<string> { "Mouse Cursor Off", "State 8", "Elevator Going Down", "Music Play", "State 6", "DARE CHECK", "Mouse Cursor Off 2", "Music Swap Back", "State 9", "Elevator Going Up", "State 10", "DARE CHECK 2" },
        },
        new Ride
        {
            Label = "Cliff",
            PathSuffix = "Cliff Elevator/LEVER",
            States = new HashSet<string> { "Lever Turn - Gas ON", "State 2", "State 3", "DARE CHECK", "Doors Open Back Up", "Lever Turn - Gas ON 2", "State 7", "DARE CHECK 2", "Doors Open Back Up 2" },
        },
    };
    private readonly HashSet<string> _allStates = new();

    // fsm pointer -> (owning gameobject pointer, index into _rides or -1).
    private readonly Dictionary<nint, (nint obj, int ride)> _fsmRide = new();
}
