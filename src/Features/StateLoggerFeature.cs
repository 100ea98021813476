// Diagnostic: logs every PlayMaker state the game enters (object path, FSM name, state name), optionally
// filtered, plus a running count every 10 s.
using BluePrinceQoL.Util;
using MelonLoader;
using Il2CppHutongGames.PlayMaker;
using UnityEngine;

namespace BluePrinceQoL.Features;

public class StateLoggerFeature: Feature
{
    public override string Name => "StateLogger";

    protected override string Description => "Debug: log PlayMaker FSM state entries";

    protected override bool DefaultEnabled => false;   // diagnostic only (quieter Console for everyone else)

    MelonPreferences_Entry<string> _filter = null!;    // a path OR a state name containing this text (empty = log everything)
    int _total;
    float _nextSummary;

    // Registers the filter preference and the state-entry hook.
    protected override void CreatePrefs()
    {
        _filter = Core.Prefs.CreateEntry("StateLogger_Filter", "",
            "StateLogger: filter", "Only log entries containing this text (empty = log everything)");
        FsmHooks.BeforeEnter += OnEnter;
    }

    void OnEnter(FsmState state)
    {
        if (!Enabled) return;
        // The count includes entries that the filter hides.
        _total++;
        var fsm = state.Fsm;
        string line = $"{FsmHooks.PathOf(fsm?.GameObject)} :: {fsm?.Name} :: {state.Name}";
        // The filter is a case-insensitive match anywhere in the line, so it can hit the path, the
        // FSM name or the state name.
        if (string.IsNullOrEmpty(_filter.Value) || line.IndexOf(_filter.Value, StringComparison.OrdinalIgnoreCase) >= 0)
            Core.Log.Msg("[FSM] " + line);
    }

    public override void OnUpdate()
    {
        // Every 10 s, so someone can tell the logger is working even with a very quiet scene.
        if (Time.unscaledTime < _nextSummary) return;
        // _nextSummary starts at 0, so the first summary appears on the first update.
        _nextSummary = Time.unscaledTime + 10f;
        Core.Log.Msg($"[FSM] {_total} state entries so far");
    }
}
