using System;
using System.Collections.Generic;
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using BluePrinceQoL.Util;
using MelonLoader;
using UnityEngine;

namespace BluePrinceQoL.Features;

// Shortens the end-of-day fades and waits by lowering the constant durations of a few known
// PlayMaker states just before they are entered. Every changed value is put back when its state
// is entered again, is no longer active, or the scene changes. Saving, stats and the day change
// themselves are left alone.
public class EndOfDayFeature : Feature
{
    public override string Name => "EndOfDay";
    protected override string Description => "Faster end-of-day fades, diary fade-in and stat reveal (save, stats and day change untouched)";

    // Names of the GameObjects (and of their parents) that hold the FSMs this feature edits.
    private const string DayObject = "DAY";
    private const string HistoryObject = "END OF DAY | HISTORY";
    private const string OverlayObject = "UI OVERLAY CAM";
    private const string FloatOnObject = "Float On";
    private const string EodOnlyObject = "End of Day Only";
    private const string ExitSignObject = "Exit Sign End of Day";
    private const string SaveObject = "SAVE & CONTINUE";
    private const string PauseObject = "PAUSE";

    // No shortened duration goes below this.
    private const float MinDur = 0.05f;
    // The first fade to black ("Reset Day") never goes below half a second.
    private const float ResetDayMin = 0.5f;

    private MelonPreferences_Entry<float> _speed;
    private MelonPreferences_Entry<bool> _statsAtOnce;
    private MelonPreferences_Entry<bool> _morningFade;

    // state pointer -> category, decided once per state.
    private readonly Dictionary<nint, Kind> _kinds = new();
    // Edited states -> the values each edit changed, with their originals.
    private readonly Dictionary<nint, Pending> _pending = new();
    private readonly List<nint> _tmp = new();

    // Only after a "Reset Day" has been seen are the other end-of-day states edited; the morning
    // fade has its own switch instead.
    private bool _armed;
    private bool _warnedSpeed;

    public EndOfDayFeature()
    {
    }

    private sealed class Pending
    {
        public FsmState State;
        public readonly List<(FsmFloat v, float orig)> Floats = new();
    }

    private enum Kind
    {
        None,
        DayResetDay,     // DAY "Reset Day": the first fade to black
        DayFadeInDiary,  // DAY "Fade In Diary"
        DayDiaryExit,    // DAY "State 1" with an audio mixer fade and a camera fade-in
        DayMorningFade,  // DAY "Fade Out Loading Icon 2": the fade at the start of the next day
        HistoryFadeUp,   // END OF DAY | HISTORY "Fade Up"
        HistoryFadeIn,   // END OF DAY | HISTORY "State 15"
        FloatOnWait,     // Float On "State 1": the wait before the stat rows
        FloatOnRows,     // Float On "State 2": the stat rows' colour fades and their delays
        ExitSignFade,    // Exit Sign End of Day "Reset Day"
        SaveFade,        // SAVE & CONTINUE "Save & Continue" / "Save & Quit"
    }

    protected override void CreatePrefs()
    {
        _speed = Core.Prefs.CreateEntry("EndOfDay_Speed", 4f,
            "EndOfDay: speed",
            "How many times faster the end-of-day fades, waits and stat reveal run (1 = vanilla). Durations never go below 0.05 s (0.5 s for the first fade to black)");
        _statsAtOnce = Core.Prefs.CreateEntry("EndOfDay_StatsAllAtOnce", false,
            "EndOfDay: stats all at once",
            "Diary stat rows fade in together instead of one after another");
        _morningFade = Core.Prefs.CreateEntry("EndOfDay_MorningFade", true,
            "EndOfDay: morning fade",
            "Also shorten the 1 s fade at the start of the next day (before the morning music)");
        FsmHooks.BeforeEnter += OnBeforeEnter;
    }

    // A scene load makes every state a new object: hand back every edit and forget the cache.
    public override void OnSceneLoaded(string sceneName)
    {
        RestoreAll();
        _kinds.Clear();
        // Disarming means the next end of day needs a fresh "Reset Day" before anything is edited.
        _armed = false;
    }

    private float Factor()
    {
        var s = _speed.Value;
        // Speed 4 gives a factor of 0.25. Speeds of 1 or less, and NaN, give 1, which means no
        // change.
        return float.IsNaN(s) || s <= 1f ? 1f : 1f / s;
    }

    private void OnBeforeEnter(FsmState state)
    {
        var ptr = state.Pointer;
        // Entering an edited state again hands its values back first; with the feature disabled
        // every edit is handed back.
        if (_pending.Count > 0)
        {
            // Values are restored before the state is classified and edited again, so each entry
            // scales from the original and never compounds. With factor 0.25, a 2 s wait becomes
            // 0.5 s on every entry, not 0.125 s on the second.
            if (_pending.TryGetValue(ptr, out var p)) Restore(ptr, p);
            if (!Enabled) RestoreAll();
        }
        // Cache the classification by state pointer.
        if (!_kinds.TryGetValue(ptr, out var kind))
        {
            kind = Classify(state);
            // None results are cached as well, so a state is classified once per scene by what its
            // actions looked like on its first entry.
            _kinds[ptr] = kind;
        }
        if (kind == Kind.None || !Enabled) return;
        // Arming happens even when nothing is then edited, and it lasts until the next scene load.
        if (kind == Kind.DayResetDay) _armed = true;
        if (kind == Kind.DayMorningFade)
        {
            if (!_morningFade.Value) return;
        }
        else if (!_armed)
        {
            return;
        }
        var f = Factor();
        if (f >= 1f)
        {
            if (_speed.Value < 1f && !_warnedSpeed)
            {
                Core.Log.Warning($"[{Name}] EndOfDay_Speed {_speed.Value} < 1; leaving the end of day vanilla");
            }
            // The warning is written at most once per run. Speeds of exactly 1 or NaN return here
            // without it.
            _warnedSpeed = true;
            return;
        }
        Apply(state, kind, f);
    }

    public override void OnUpdate()
    {
        // Edits whose state is no longer active are handed back here. Nothing to do on the usual
        // frame with no edits.
        if (_pending.Count == 0) return;
        _tmp.Clear();
        foreach (var kv in _pending)
        {
            bool active;
            // A state that throws on access counts as inactive and is restored.
            try { active = kv.Value.State.Active; }
            catch { active = false; }
            if (!active) _tmp.Add(kv.Key);
        }
        // Restoring happens in a second pass, so _pending is not changed while it is being
        // enumerated.
        foreach (var ptr in _tmp) Restore(ptr, _pending[ptr]);
    }

    // ---- editing ------------------------------------------------------------------------

    private void Apply(FsmState state, Kind kind, float f)
    {
        var acts = state.Actions;
        if (acts == null) return;
        var pend = new Pending { State = state };
        // Only the Reset Day waits and fade-outs use the 0.5 s floor. At speed 4, a 1 s wait
        // becomes 0.25 s elsewhere but 0.5 s here. Audio, colour and event delays always floor at
        // MinDur.
        var fadeMin = kind == Kind.DayResetDay ? ResetDayMin : MinDur;
        var log = new List<string>();
        foreach (var a in acts)
        {
            if (a == null || !a.Enabled) continue;
            // -------- waits --------
            var wait = a.TryCast<Wait>();
            if (wait != null)
            {
                switch (kind)
                {
                    case Kind.DayResetDay:
                    case Kind.DayFadeInDiary:
                    case Kind.HistoryFadeUp:
                    case Kind.FloatOnWait:
                        Scale(pend, wait.time, f, fadeMin, "Wait", log);
                        break;
                }
                // After a type matches, the action is not tested against any other type, even when
                // its kind is not edited.
                continue;
            }
            // -------- camera and audio fades --------
            var fo = a.TryCast<CameraFadeOut>();
            if (fo != null)
            {
                switch (kind)
                {
                    case Kind.DayResetDay:
                    case Kind.DayMorningFade:
                    case Kind.ExitSignFade:
                    case Kind.SaveFade:
                        Scale(pend, fo.time, f, fadeMin, "FadeOut", log);
                        break;
                }
                continue;
            }
            var fi = a.TryCast<CameraFadeIn>();
            if (fi != null)
            {
                if (kind == Kind.DayDiaryExit || kind == Kind.HistoryFadeIn)
                    Scale(pend, fi.time, f, fadeMin, "FadeIn", log);
                continue;
            }
            var mix = a.TryCast<DotweenAudioMixer>(); // the same transition fades the sound
            if (mix != null)
            {
                if (kind == Kind.DayDiaryExit || kind == Kind.SaveFade)
                    Scale(pend, mix.duration, f, MinDur, "Audio", log);
                continue;
            }
            // The stat rows' colour fades, when they run on a time rather than a speed.
            var ec = a.TryCast<EaseColor>();
            if (ec != null)
            {
                // The time is used only when the speed is unset, none, or not positive.
                if (kind == Kind.FloatOnRows && (ec.speed == null || ec.speed.IsNone || ec.speed.Value <= 0f))
                {
                    Scale(pend, ec.time, f, MinDur, null, null);
                    // "All at once" drops the staggered delays instead of scaling them.
                    if (_statsAtOnce.Value) SetDelay(pend, ec.delay, 0f);
                    else Scale(pend, ec.delay, f, 0f, null, null);
                }
                continue;
            }
            // A delayed event sent from "Reset Day".
            var send = a.TryCast<SendEvent>();
            if (send != null && kind == Kind.DayResetDay && send.delay != null && !send.delay.IsNone && send.delay.Value > 0f)
            {
                Scale(pend, send.delay, f, MinDur, "SendEvent '" + send.sendEvent?.Name + "' delay", log);
            }
        }
        if (kind == Kind.FloatOnRows && pend.Floats.Count > 0)
            log.Add($"{pend.Floats.Count} stat fade values{(_statsAtOnce.Value ? " (all at once)" : "")}");
        // A state where nothing changed is not recorded, so OnUpdate has nothing to check for it.
        if (pend.Floats.Count == 0) return;
        // Any earlier entry for this pointer was already removed on entry, so no edits are lost by
        // overwriting.
        _pending[state.Pointer] = pend;
        Core.Log.Msg($"[{Name}] {state.Fsm?.GameObject?.name} / {state.Name}: {string.Join(", ", log)}");
    }

    // Shortens one constant duration by the factor, never below min, and remembers the original.
    private static void Scale(Pending pend, FsmFloat v, float f, float min, string what, List<string> log)
    {
        if (!IsConst(v)) return;
        var o = v.Value;
        // Zero and negative durations are left alone.
        if (o <= 0f) return;
        var n = Math.Max(o * f, min);
        // A duration is never lengthened. At factor 0.25 with min 0.05: 1 s becomes 0.25 s and 0.1
        // s becomes 0.05 s, while 0.04 s is left as it is because 0.05 is not shorter.
        if (n >= o) return;
        pend.Floats.Add((v, o));
        v.Value = n;
        if (what != null) log?.Add($"{what} {o:0.##}s -> {n:0.##}s");
    }

    // Lowers a constant delay to target (never raises it) and remembers the original.
    private static void SetDelay(Pending pend, FsmFloat v, float target)
    {
        if (!IsConst(v)) return;
        var o = v.Value;
        if (o <= target) return;
        pend.Floats.Add((v, o));
        v.Value = target;
    }

    private void Restore(nint ptr, Pending p)
    {
        // The entry is removed before anything is written back, so it goes even if writes fail; a
        // value that throws is skipped.
        _pending.Remove(ptr);
        foreach (var (v, orig) in p.Floats)
        {
            try { v.Value = orig; }
            catch { }
        }
    }

    private void RestoreAll()
    {
        if (_pending.Count == 0) return;
        _tmp.Clear();
        // The keys are copied first because Restore removes entries from _pending while the loop
        // runs.
        _tmp.AddRange(_pending.Keys);
        foreach (var ptr in _tmp) Restore(ptr, _pending[ptr]);
    }

    // ---- classification -----------------------------------------------------------------

    private static Kind Classify(FsmState state)
    {
        var fsm = state.Fsm;
        if (fsm == null || fsm.Name != "FSM") return Kind.None;
        var go = fsm.GameObject;
        if (go == null) return Kind.None;
        var name = go.name;
        var parent = go.transform.parent;
        var pname = parent != null ? parent.name : null;
        var s = state.Name;
        switch (name)
        {
            // DAY must be a root object; the other objects are matched by their parent's name.
            case DayObject when parent == null:
                switch (s)
                {
                    case "Reset Day": return Kind.DayResetDay;
                    case "Fade In Diary": return Kind.DayFadeInDiary;
                    case "State 1":
                        // "State 1" is a generic name, so DAY's is recognised only when it has
                        // both an enabled audio mixer fade and an enabled camera fade-in.
                        return Has<DotweenAudioMixer>(state) && Has<CameraFadeIn>(state)
                            ? Kind.DayDiaryExit : Kind.None;
                    case "Fade Out Loading Icon 2": return Kind.DayMorningFade;
                }
                break;
            case HistoryObject when pname == OverlayObject:
                switch (s)
                {
                    case "Fade Up": return Kind.HistoryFadeUp;
                    case "State 15": return Kind.HistoryFadeIn;
                }
                break;
            case FloatOnObject when pname == EodOnlyObject:
                switch (s)
                {
                    case "State 1": return Kind.FloatOnWait;
                    case "State 2": return Kind.FloatOnRows;
                }
                break;
            case ExitSignObject when pname == EodOnlyObject:
                return s == "Reset Day" ? Kind.ExitSignFade : Kind.None;
            case SaveObject when pname == PauseObject:
                return s == "Save & Continue" || s == "Save & Quit" ? Kind.SaveFade : Kind.None;
        }
        return Kind.None;
    }

    // Whether the state has an enabled action of type T.
    private static bool Has<T>(FsmState state) where T : FsmStateAction
    {
        if (state.Actions == null) return false;
        foreach (var a in state.Actions)
            if (a != null && a.Enabled && a.TryCast<T>() != null) return true;
        return false;
    }

    // Only literal values are edited, never ones backed by a named variable.
    private static bool IsConst(FsmFloat f) => f != null && (!f.UseVariable || string.IsNullOrEmpty(f.Name));
}
