/*
 * Speeds up and keyboard-drives the in-game terminal, a set of PlayMaker FSMs under a fixed
 * overlay object. The handlers registered in CreatePrefs see each terminal state as it is entered:
 * typewriter actions are switched off with their final text written at once, and Wait actions are
 * shortened by a cached classification, with each original time kept per action pointer. Each
 * frame OnUpdate looks for the root, hands the queued finish events to FlushPending and, when a
 * digit, Escape, Backspace or keypad Enter is pressed, scans the active states for keyboard
 * listeners and menus. Menus are derived from Return and arrow-key transitions and cached per FSM.
 * Every pointer-keyed cache is emptied in OnSceneLoaded.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Il2Cpp;
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using BluePrinceQoL.Util;

namespace BluePrinceQoL.Features;

/// <summary>
/// Terminal QoL: the FSM typewriter's text comes out at once, terminal menus respond to number
/// keys 1-9 / Escape / Backspace, and pointless delays are removed.
/// Scopes to the "Computer System" object under the global "UI OVERLAY CAM" overlay.
/// </summary>
public partial class TerminalFeature : Feature {
    private const string OverlayName = "UI OVERLAY CAM";
    private const string RootName = "Computer System";
    /// <summary>
    /// A removed wait becomes this many seconds rather than zero; AdjustWait also uses it as the
    /// floor under MaxPause, so a MaxPause of 0 still leaves 0.0001 s.
    /// </summary>
    private const float InstantWait = 0.0001f;

    public override string Name => "Terminal";
    protected override string Description =>
        "Instant terminal text, no artificial waits, number keys / Escape / Backspace in terminal menus";

    /// <summary>
    /// Each entry is read through .Value at the point of use, so a changed setting applies on the
    /// next state entry or key press.
    /// </summary>
    private MelonPreferences_Entry<bool> _instantText, _fastWaits, _numberKeys, _showNumbers,
        _backKeys, _escCloses;
    private MelonPreferences_Entry<float> _maxPause;

    /// <summary>
    /// Entries are keyed by Name plus a suffix, e.g. "Terminal_InstantText".
    /// </summary>
    protected override void CreatePrefs() {
        MelonPreferences_Category p = Core.Prefs;
        _instantText = p.CreateEntry($"{Name}_InstantText", true, $"{Name}: instant text",
            "Terminal text appears at once instead of being typed out");
        _fastWaits = p.CreateEntry($"{Name}_FastWaits", true, $"{Name}: skip waits",
            "Remove the pauses between lines and the menu input lock-out; cap other pauses at MaxPause");
        _maxPause = p.CreateEntry($"{Name}_MaxPause", 0.5f, $"{Name}: max pause (s)",
            "Longest 'reading' pause kept (e.g. PASSWORD ACCEPTED, connecting...). 0 = none");
        _numberKeys = p.CreateEntry($"{Name}_NumberKeys", true, $"{Name}: number keys",
            "1-9 select the Nth option of a terminal menu");
        _showNumbers = p.CreateEntry($"{Name}_ShowNumbers", true, $"{Name}: show numbers",
            "Prefix typed menu option labels with '1. ', '2. ' ... (needs InstantText)");
        _backKeys = p.CreateEntry($"{Name}_BackKeys", true, $"{Name}: Escape/Backspace go back",
            "Escape or Backspace picks the menu's Back/Return/Exit option");
        _escCloses = p.CreateEntry($"{Name}_EscapeClosesTerminal", true,
            $"{Name}: Escape on start screen closes",
            "Escape on a terminal's 'press [enter]' start screen closes the terminal");
        // The hooks are subscribed whatever the Enabled state; the handlers check Enabled
        // themselves, which lets AdjustWait put original wait times back when the feature is off.
        FsmHooks.BeforeEnter += OnBeforeEnter;
        FsmHooks.AfterEnter += OnAfterEnter;
    }

    /// <summary>
    /// Read only by TryFindRoot, to keep the missing-root warning quiet on "Main Menu".
    /// </summary>
    private string _sceneName = "";

    public override void OnSceneLoaded(string sceneName) {
        // A null name becomes "" so the comparison in TryFindRoot still works.
        _sceneName = sceneName ?? "";
        // Drop refs to the previous scene's objects and FSMs.
        _root = null;
        _rootT = null;
        _nextFindAt = 0;
        _findAttempts = 0;
        // These caches are keyed by native pointers or hold objects of the previous scene, so they
        // are emptied together with the root.
        _waitOrig.Clear();
        _waitKind.Clear();
        _menus.Clear();
        _labels.Clear();
        _disabled.Clear();
        _pending.Clear();
    }

    // The "Computer System" root is found by TryFindRoot or caught by the BeforeEnter hook when
    // its FSM first runs; once set, every touch goes through this cheap check + a transform walk.
    private GameObject _root;
    private Transform _rootT;
    /// <summary>
    /// _nextFindAt throttles TryFindRoot; _findAttempts counts failed searches made while the
    /// overlay exists.
    /// </summary>
    private float _nextFindAt;
    private int _findAttempts;
    private bool _warnedRoot, _loggedOpen;

    /// <summary>
    /// Unity's overloaded == treats a destroyed root as null, so a root from an unloaded scene
    /// counts as closed.
    /// </summary>
    private bool IsOpen => _root != null && _root.activeInHierarchy;

    private void TryFindRoot() {
        // Unscaled time keeps the two-second retry going while the game is paused.
        if (_root != null || Time.unscaledTime < _nextFindAt) return;
        _nextFindAt = Time.unscaledTime + 2f;
        GameObject overlay = GameObject.Find(OverlayName);
        Transform t = overlay != null ? overlay.transform.Find(RootName) : null;
        if (t != null) { SetRoot(t.gameObject); return; }
        // The warning is logged once, and only when the overlay exists but its child does not,
        // outside "Main Menu". With retries two seconds apart, the fifth failure comes about eight
        // seconds after the first.
        if (overlay != null && _sceneName != "Main Menu" && ++_findAttempts >= 5 && !_warnedRoot) {
            _warnedRoot = true;
            Core.Log.Warning($"[{Name}] '{OverlayName}/{RootName}' not found; terminal tweaks inactive");
        }
    }

    private void SetRoot(GameObject go) { _root = go; _rootT = go.transform; }
    /// <summary>
    /// Transform.IsChildOf is also true for the root itself, so FSMs on the root count as terminal
    /// FSMs.
    /// </summary>
    private bool InTerminal(GameObject go) => go != null && _rootT != null && go.transform.IsChildOf(_rootT);

    // ---------------- typewriter control ----------------
    private readonly Dictionary<IntPtr, float> _waitOrig = new();
    /// <summary>
    /// Classification is worked out once per Wait action, because it walks the state graph.
    /// </summary>
    private readonly Dictionary<IntPtr, WaitKind> _waitKind = new();

    private void OnBeforeEnter(FsmState state) {
        if (_root == null) {
            // The screen may be built long after the scene loads, so take the root from its
            // FSM the moment it first runs.
            GameObject fsmGo = state.Fsm?.GameObject;
            // Only an object with this exact name whose parent carries the overlay name is taken
            // as the root, so same-named objects elsewhere are ignored.
            if (fsmGo == null || fsmGo.name != RootName) return;
            Transform pt = fsmGo.transform.parent;
            if (pt == null || pt.name != OverlayName) return;
            SetRoot(fsmGo);
        }
        // While the terminal is closed, no typewriter or wait is touched.
        if (!IsOpen) return;
        Fsm fsm = state.Fsm;
        GameObject owner = fsm?.GameObject;
        if (!InTerminal(owner) || state.Actions == null) return;

        foreach (FsmStateAction a in state.Actions) {
            if (a == null || !a.Enabled) continue;
            // TryCast returns null when the action is of another type.
            StringTypewriter tw = a.TryCast<StringTypewriter>();
            if (tw != null) {
                // The continue keeps a typewriter from being checked as a Wait even when instant
                // text is off.
                if (Enabled && _instantText.Value) InstantType(state, fsm, owner, tw);
                continue;
            }
            Wait w = a.TryCast<Wait>();
            // This also runs while the feature is disabled, so that AdjustWait can write the
            // original time back.
            if (w != null) AdjustWait(state, w);
        }
    }

    // Typewriters switched off by InstantType, per state, with the text they were given; they are
    // switched back on once the state's enter pass is done.
    private readonly Dictionary<IntPtr, List<(StringTypewriter tw, string full, GameObject owner)>> _disabled = new();

    /// <summary>
    /// A finish event that a disabled typewriter would have sent. It is keyed by state pointer so
    /// OnAfterEnter can find it, and Frame records the frame it belongs to.
    /// </summary>
    private struct Pending {
        public Fsm Fsm;
        public IntPtr State;
        public FsmEvent Event;
        public int Frame;
    }
    /// <summary>
    /// Emptied by OnUpdate whenever the terminal is closed, and on scene load.
    /// </summary>
    private readonly List<Pending> _pending = [];

    // Position tags stripped from a rich-text typewriter's text.
    private static readonly Regex CustomTags = new("<[ps]=[^>]*>");

    // The text the typewriter would produce - base text, minus the position tags when it uses
    // rich text, plus the menu numbers when ShowNumbers is on.
    private string FullText(StringTypewriter tw, GameObject owner) {
        // A null base string gives empty text.
        string text = tw.baseString?.Value ?? "";
        // Only <p=...> and <s=...> tags are stripped; for example "<p=3>LOG IN" becomes "LOG IN",
        // while other rich-text tags stay.
        if (tw.richText) text = CustomTags.Replace(text, "");
        return _showNumbers.Value ? NumberLabels(owner, text) : text;
    }

    /// <summary>
    /// Writes the whole text to the result variable at once and disables the typewriter so it does
    /// not type it out. Because a disabled action does not run, its finish event is queued instead,
    /// stamped with the current frame.
    /// </summary>
    private void InstantType(FsmState state, Fsm fsm, GameObject owner, StringTypewriter tw) {
        FsmString res = tw.resultString;
        FsmString baseString = tw.baseString;
        // Both strings are needed; otherwise the typewriter is left to work normally.
        if (baseString == null || res == null) return;
        string want = FullText(tw, owner);
        res.Value = want;
        tw.Enabled = false;
        if (!_disabled.TryGetValue(state.Pointer, out List<(StringTypewriter, string, GameObject)> list))
            _disabled[state.Pointer] = list = [];
        list.Add((tw, want, owner));
        FsmEvent fin = tw.finishEvent;
        // An event without a name cannot match any transition, so it is not queued.
        if (fin != null && !string.IsNullOrEmpty(fin.Name))
            _pending.Add(new Pending { Fsm = fsm, State = state.Pointer, Event = fin, Frame = Time.frameCount });
    }

    // After the state's enter pass, switch its typewriters back on; if the text changed in the
    // meantime, show the new text and push the state's pending finish events a frame on.
    private void OnAfterEnter(FsmState state) {
        // The count check avoids a dictionary lookup on every state entry while nothing is
        // disabled.
        if (_disabled.Count == 0 || !_disabled.TryGetValue(state.Pointer,
                out List<(StringTypewriter tw, string full, GameObject owner)> list)) return;
        // The entry is removed first, so the next entry into the state builds a new list.
        _disabled.Remove(state.Pointer);
        foreach ((StringTypewriter tw, string full, GameObject owner) in list) {
            if (tw == null) continue;
            // Re-enabling matters: OnBeforeEnter skips disabled actions, so a typewriter left off
            // would never be handled again when its state is re-entered.
            tw.Enabled = true;
            // Other actions in the same enter pass may have changed the base string after
            // InstantType ran, so the text is rebuilt and compared with what was written.
            string want = FullText(tw, owner);
            if (want == full || tw.resultString == null) continue;
            tw.resultString.Value = want;
            // Every queued finish event of this state moves to the next frame, so it fires after
            // the corrected text is in place.
            for (int i = 0; i < _pending.Count; i++)
                if (_pending[i].State == state.Pointer) {
                    Pending q = _pending[i]; q.Frame = Time.frameCount + 1; _pending[i] = q;
                }
        }
    }

    private enum WaitKind { Leave, Instant, Pause }

    /// <summary>
    /// Time bound to an FSM variable is left alone. Examples with an original of 2 s: Instant gives
    /// 0.0001; Pause with MaxPause 0.5 gives 0.5, and with MaxPause 0 gives 0.0001. An original of
    /// 0.3 s under Pause stays 0.3 because of the Min.
    /// </summary>
    private void AdjustWait(FsmState state, Wait w) {
        FsmFloat t = w.time;
        if (t == null || t.UseVariable) return;
        IntPtr p = w.Pointer;
        if (!_waitOrig.TryGetValue(p, out float orig)) _waitOrig[p] = orig = t.Value;
        float want = orig;
        if (Enabled && _fastWaits.Value) {
            // The kind is cached per action, so MaxPause changes still apply but the
            // classification does not.
            if (!_waitKind.TryGetValue(p, out WaitKind kind)) _waitKind[p] = kind = ClassifyWait(state, w);
            if (kind == WaitKind.Instant) want = Math.Min(orig, InstantWait);
            else if (kind == WaitKind.Pause) want = Math.Min(orig, Math.Max(InstantWait, _maxPause.Value));
        }
        // The value is written only when it differs.
        if (t.Value != want) t.Value = want;
    }

    private const string WordDecoderState = "Clear Em All";

    /// <summary>
    /// Instant = pure pacing (removed outright). Pause = the wait is kept, capped at MaxPause.
    /// Leave = the wait is left as it is (a state without a next state, or a loop).
    /// </summary>
    private static WaitKind ClassifyWait(FsmState state, Wait w) {
        // This one state is always treated as pure pacing, before any other test.
        if (state.Name == WordDecoderState) return WaitKind.Instant;
        // A wait with no next state, or one that cycles back, is left alone. Shortening it would
        // only make the state end sooner or spin faster.
        if (NextState(state) == null) return WaitKind.Leave;
        if (IsLoop(state)) return WaitKind.Leave;
        // onlyWait: no other counted action. onlyTextWrites: every other counted action writes or
        // positions text.
        bool onlyWait = true, onlyTextWrites = true;
        foreach (FsmStateAction a in state.Actions) {
            if (a == null || !a.Enabled) continue;
            if (a.Pointer == w.Pointer) continue;               // the wait itself
            // Sound actions are ignored by both flags.
            if (a.TryCast<PlaySound>() != null) continue;       // a beep doesn't count
            onlyWait = false;
            if (a.TryCast<StringTypewriter>() == null && a.TryCast<setTextmeshProText>() == null
                && a.TryCast<SetPosition>() == null && a.TryCast<SetStringValue>() == null) {
                SetProperty sp = a.TryCast<SetProperty>();
                // A SetProperty on a property named "text" counts as a text write; any other
                // property makes the wait a Pause.
                if (sp != null && sp.targetProperty?.PropertyName == "text") continue;
                onlyTextWrites = false;
            }
        }
        // For example, a state with a Wait and a beep is capped at MaxPause, while Wait plus
        // StringTypewriter is removed outright.
        if (onlyWait) return WaitKind.Pause;                    // nothing but the wait
        return onlyTextWrites ? WaitKind.Instant : WaitKind.Pause; // only text writes: pacing
    }

    /// Target of the event the state's wait finishes with - FINISHED by default.
    private static FsmState NextState(FsmState s) {
        // Takes the first Wait with a named finish event; without one, the transition is looked up
        // under "FINISHED".
        string evt = "FINISHED";
        foreach (FsmStateAction a in s.Actions) {
            Wait w = a?.TryCast<Wait>();
            if (w?.finishEvent is { Name.Length: > 0 } f) { evt = f.Name; break; }
        }
        string to = Target(s, evt);
        // Returns null when no transition handles the event or the target state is not found.
        return to == null ? null : s.Fsm?.GetState(to);
    }

    /// True if following the wait transitions comes back to start within a few states.
    private static bool IsLoop(FsmState start) {
        FsmState s = start;
        // At most eight steps are followed. A cycle that never returns to start, e.g. A→B→C→B,
        // ends the loop and counts as no loop.
        for (int i = 0; i < 8; i++) {
            s = NextState(s);
            if (s == null) return false;
            if (s.Pointer == start.Pointer) return true;
        }
        return false;
    }

    // ---------------- per-frame: detection + input ----------------
    private static readonly KeyCode[] DigitKeys = {
        KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5,
        KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9
    };
    private static readonly KeyCode[] PadKeys = {
        KeyCode.Keypad1, KeyCode.Keypad2, KeyCode.Keypad3, KeyCode.Keypad4, KeyCode.Keypad5,
        KeyCode.Keypad6, KeyCode.Keypad7, KeyCode.Keypad8, KeyCode.Keypad9
    };

    public override void OnUpdate() {
        TryFindRoot();
        if (!IsOpen) {
            // Queued finish events are dropped if the screen closes before they are flushed.
            _pending.Clear();   // in case the screen closed before running the final text
            _loggedOpen = false;
            return;
        }
        if (!_loggedOpen) { _loggedOpen = true; Core.Log.Msg($"[{Name}] terminal open"); }
        // Flushing comes before the timeScale check, so queued events still go out while the game
        // is paused.
        FlushPending();
        if (Time.timeScale == 0f) return;

        int digit = PressedDigit();
        bool esc = _backKeys.Value && Input.GetKeyDown(KeyCode.Escape);
        bool bks = _backKeys.Value && Input.GetKeyDown(KeyCode.Backspace);
        bool enter = Input.GetKeyDown(KeyCode.KeypadEnter);
        // Scan walks every FSM under the root, so it runs only on a frame with a relevant key
        // press.
        if (digit < 0 && !esc && !bks && !enter) return;

        ScanResult scan = Scan();
        // While any active state reads arbitrary keys, none of the shortcuts act.
        if (scan.TextEntry) return; // let the keystroke reach the text entry

        // Keypad Enter works like Return.
        if (enter) FireKeyEverywhere(scan, KeyCode.Return);
        if (digit >= 0 && _numberKeys.Value) SelectNumber(scan, digit);
        // When an FSM handles Escape itself, the key is left to it. The return stops a Backspace
        // pressed in the same frame from also going back.
        if (esc && !scan.NativeEscape) { GoBack(scan, escape: true); return; }
        if (bks && !scan.NativeBackspace) GoBack(scan, escape: false);
    }

    /// <summary>
    /// Returns the zero-based option index, e.g. 2 for "3" or keypad 3, or -1 when number keys are
    /// off or no digit was pressed.
    /// </summary>
    private int PressedDigit() {
        if (!_numberKeys.Value) return -1;
        for (int i = 0; i < DigitKeys.Length; i++)
            if (Input.GetKeyDown(DigitKeys[i]) || Input.GetKeyDown(PadKeys[i])) return i;
        return -1;
    }

    /// <summary>
    /// Listeners are FSMs whose active state has an enabled GetKeyDown. Menus holds those
    /// listeners' menus whose active state is one of the options. The Native flags are set by any
    /// GetKey, GetKeyDown or GetKeyUp on that key.
    /// </summary>
    private sealed class ScanResult {
        public bool TextEntry;
        public bool NativeEscape;
        public bool NativeBackspace;
        public readonly List<Il2Cpp.PlayMakerFSM> Listeners = new();
        public readonly List<Menu> Menus = new();
    }

    private ScanResult Scan() {
        ScanResult r = new();
        // Passing false skips components on inactive objects.
        foreach (Il2Cpp.PlayMakerFSM pm in _root.GetComponentsInChildren<Il2Cpp.PlayMakerFSM>(false)) {
            if (pm == null || !pm.enabled) continue;
            Fsm fsm = pm.Fsm;
            FsmState st = fsm?.ActiveState;
            if (st == null) continue;
            bool listening = false;
            foreach (FsmStateAction a in st.Actions) {
                if (a == null || !a.Enabled) continue;
                // A text-entry action marks the scan but does not make the FSM a listener.
                if (a.TryCast<AnyKeyStoreString>() != null || a.TryCast<AnyKey>() != null) { r.TextEntry = true; continue; }
                KeyCode k;
                // Only GetKeyDown makes the FSM a listener; GetKeyUp and GetKey only feed the
                // Native flags.
                if (a.TryCast<GetKeyDown>() is GetKeyDown gd) { k = gd.key; listening = true; }
                else if (a.TryCast<GetKeyUp>() is GetKeyUp gu) k = gu.key;
                else if (a.TryCast<GetKey>() is GetKey g) k = g.key;
                else continue;
                if (k == KeyCode.Escape) r.NativeEscape = true;
                if (k == KeyCode.Backspace) r.NativeBackspace = true;
            }
            if (!listening) continue;
            r.Listeners.Add(pm);
            Menu m = GetMenu(pm);
            // A menu is counted only while its active state is one of its options, not, e.g., a
            // sub-screen it moved to.
            if (m != null && m.Options.ContainsKey(st.Name)) r.Menus.Add(m);
        }
        return r;
    }

    // ---------------- menu detection ----------------
    private sealed class Menu {
        public Fsm Fsm;
        public Il2Cpp.PlayMakerFSM Component;
        public readonly Dictionary<string, FsmState> Options = new();
        public readonly List<List<string>> Chains = new();
        public bool Grid;
    }

    /// <summary>
    /// Keyed by Fsm pointer; a null value records an FSM that is not a menu.
    /// </summary>
    private readonly Dictionary<IntPtr, Menu> _menus = new();

    private Menu GetMenu(Il2Cpp.PlayMakerFSM pm) {
        Fsm fsm = pm.Fsm; if (fsm == null) return null;
        if (_menus.TryGetValue(fsm.Pointer, out Menu m)) return m;
        m = null;
        // A read failure is logged and treated as "not a menu".
        try { m = Analyze(pm, fsm); }
        catch (Exception e) { Core.Log.Warning($"[{Name}] could not read menu FSM on '{pm.gameObject.name}': {e.Message}"); }
        // Don't cache a negative result for an inactive object - look again next time.
        if (m != null || pm.gameObject.activeInHierarchy) _menus[fsm.Pointer] = m;
        return m;
    }

    private static Menu Analyze(Il2Cpp.PlayMakerFSM pm, Fsm fsm) {
        Menu m = new Menu { Fsm = fsm, Component = pm };
        foreach (FsmState s in fsm.States)
            if (s != null && KeyEvent(s, KeyCode.Return) != null) m.Options[s.Name] = s;
        // A single selectable state is not treated as a menu.
        if (m.Options.Count < 2) return null;
        HashSet<string> used = new();
        // Each option not yet placed in a chain starts a walk: first up to the top, then down from
        // there.
        foreach (string start in m.Options.Keys) {
            if (used.Contains(start)) continue;
            string top = start; HashSet<string> seen = new() { top };
            while (true) {
                string p = Step(m, top, KeyCode.UpArrow, KeyCode.W);
                if (p == null) break;
                // For example, with Up links A→C→B→A, a walk started at A visits C and B, finds A
                // again and takes A as the top.
                if (!seen.Add(p)) { top = start; break; } // cyclic: Up wrapped around, the walk's start is the top
                top = p;
            }
            List<string> chain = new() { top };
            while (true) {
                string n = Step(m, chain[chain.Count - 1], KeyCode.DownArrow, KeyCode.S);
                // The downward walk stops at a dead end or a repeat, so a wrapping menu yields
                // each option once.
                if (n == null || chain.Contains(n)) break;
                chain.Add(n);
            }
            foreach (string x in chain) used.Add(x);
            m.Chains.Add(chain);
        }
        // A Left/Right edge to a state other than the up/down neighbours marks a grid menu.
        foreach (KeyValuePair<string, FsmState> kvp in m.Options) {
            (string name, FsmState s) = kvp;
            string up = Step(m, name, KeyCode.UpArrow, KeyCode.W);
            string down = Step(m, name, KeyCode.DownArrow, KeyCode.S);
            foreach (KeyCode k in new[] { KeyCode.LeftArrow, KeyCode.RightArrow, KeyCode.A, KeyCode.D }) {
                FsmEvent e = KeyEvent(s, k);
                if (e == null) continue;
                string t = Target(s, e.Name);
                // A sideways key that leads to the Up or Down neighbour does not make a grid; only
                // a new target does.
                if (t != null && t != up && t != down) m.Grid = true;
            }
        }
        bool need = m.Grid;
        foreach (List<string> c in m.Chains) need |= c.Count >= 2;
        // A menu is kept only if it is a grid or has at least one chain of two or more; options
        // with no vertical links at all give null.
        return need ? m : null;
    }

    /// <summary>
    /// Tries the arrow key first, then the letter key, and accepts only a target that is itself an
    /// option.
    /// </summary>
    private static string Step(Menu m, string from, KeyCode k1, KeyCode k2) {
        FsmState s = m.Options[from];
        foreach (KeyCode k in new[] { k1, k2 }) {
            FsmEvent e = KeyEvent(s, k);
            if (e == null) continue;
            string t = Target(s, e.Name);
            if (t != null && m.Options.ContainsKey(t)) return t;
        }
        return null;
    }

    /// <summary>
    /// Returns the first enabled GetKeyDown for this key whose event has a name.
    /// </summary>
    private static FsmEvent KeyEvent(FsmState s, KeyCode key) {
        Il2CppReferenceArray<FsmStateAction> acts = s.Actions;
        if (acts == null) return null;
        foreach (FsmStateAction a in acts) {
            GetKeyDown g = a == null ? null : a.TryCast<GetKeyDown>();
            if (g != null && g.Enabled && g.key == key && g.sendEvent != null && !string.IsNullOrEmpty(g.sendEvent.Name))
                return g.sendEvent;
        }
        return null;
    }

    /// <summary>
    /// Returns the target state name of the first transition on this event, or null.
    /// </summary>
    private static string Target(FsmState s, string eventName) {
        Il2CppReferenceArray<FsmTransition> trs = s.Transitions;
        if (trs == null) return null;
        foreach (FsmTransition t in trs)
            if (t != null && t.EventName == eventName) return t.ToState;
        return null;
    }

    private static List<string> ChainOf(Menu m, string state) {
        foreach (List<string> c in m.Chains) if (c.Contains(state)) return c;
        return null;
    }

#pragma warning disable CA1416
    /// <summary>
    /// Moves the FSM to the option state when needed, then sends that state's Return event, as
    /// though the player had moved there and pressed Return. Nothing is sent if the state change
    /// did not land.
    /// </summary>
    private void Select(Menu m, string stateName) {
        Fsm fsm = m.Fsm;
        if (fsm.ActiveStateName != stateName) fsm.SetState(stateName);
        FsmState cur = fsm.ActiveState;
        if (cur == null || cur.Name != stateName) return;
        FsmEvent e = KeyEvent(cur, KeyCode.Return);
        if (e != null) fsm.Event(e);
    }

    /// <summary>
    /// Only the first non-grid menu whose active chain has two or more entries is used. A digit
    /// beyond its length, e.g. 5 on a three-item chain, does nothing but still stops other menus
    /// from reacting.
    /// </summary>
    private void SelectNumber(ScanResult scan, int index) {
        foreach (Menu m in scan.Menus) {
            if (m.Grid) continue;
            List<string> c = ChainOf(m, m.Fsm.ActiveStateName);
            if (c == null || c.Count < 2) continue;
            if (index < c.Count) Select(m, c[index]);
            return; // consume the digit
        }
    }

    // ---------------- Escape / Backspace behaviour ----------------
    private static readonly Regex BackName = new(@"\b(back|return|cancel)\b|main menu",
        RegexOptions.IgnoreCase);
    private static readonly Regex ExitName = new(@"\b(exit|log ?out)\b", RegexOptions.IgnoreCase);
    private static readonly Regex MenuName = new(@"\bmenu\b", RegexOptions.IgnoreCase);
    private static readonly Regex ExitEvent = new(@"^(exit|back|return|evac)$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Back-style names are searched before exit-style ones. For each pattern, option state names
    /// come first, then their Return targets, then on-screen labels from the bottom up. After that
    /// comes the last option whose Return target mentions "menu", and finally the second entry of a
    /// two-item chain. For example, in the chain ["Read", "Back"] "Back" wins by state name.
    /// </summary>
    private string BackOption(Menu m) {
        string current = m.Fsm.ActiveStateName;
        List<string> chain = m.Grid ? null : ChainOf(m, current);
        IEnumerable<string> orderedIter = chain;
        // A non-grid menu is searched in chain order; a grid uses every option in dictionary
        // order.
        List<string> ordered = [.. orderedIter ?? m.Options.Keys];
        List<string> targets = new(ordered.Count);
        // Missing targets become "" because Regex.IsMatch throws on null.
        foreach (string o in ordered) targets.Add(EnterTarget(m, o) ?? "");
        // Labels are fetched only for a chain of two or more, and lines[j] is taken as the label
        // of chain[j].
        string[] lines = chain is { Count: >= 2 } ? Labels(m, chain.Count) : null;
        foreach (Regex rx in new[] { BackName, ExitName }) {
            for (int i = 0; i < ordered.Count; i++)
                if (rx.IsMatch(ordered[i])) return ordered[i];
            for (int i = 0; i < ordered.Count; i++)
                if (rx.IsMatch(targets[i])) return ordered[i];
            if (lines != null)
                for (int j = lines.Length - 1; j >= 0; j--)
                    if (rx.IsMatch(lines[j])) return chain[j];
        }
        for (int i = ordered.Count - 1; i >= 0; i--)
            if (MenuName.IsMatch(targets[i])) return ordered[i];
        // In a two-entry chain with no named way back, the second entry is taken as the way back.
        if (chain is { Count: 2 }) return chain[1];
        return null;
    }

    /// <summary>
    /// The state name an option's Return leads to, or null.
    /// </summary>
    private static string EnterTarget(Menu m, string option) {
        FsmState s = m.Options[option];
        FsmEvent enter = KeyEvent(s, KeyCode.Return);
        return enter == null ? null : Target(s, enter.Name);
    }

    /// <summary>
    /// Tries each scanned menu in turn and selects the first back option found. If there are menus
    /// but none has one, the key does nothing.
    /// </summary>
    private void GoBack(ScanResult scan, bool escape) {
        foreach (Menu m in scan.Menus) {
            string to = BackOption(m);
            if (to == null) continue;
            Select(m, to);
            return;
        }
        // Not on a selection screen: walk the keyboard listeners for an explicit exit/back event...
        if (scan.Menus.Count > 0) return;
        Il2Cpp.PlayMakerFSM fallback = null;
        foreach (Il2Cpp.PlayMakerFSM pm in scan.Listeners) {
            FsmState st = pm.Fsm.ActiveState;
            FsmEvent enter = KeyEvent(st, KeyCode.Return);
            if (enter == null) continue;
            // Fires the Return event of the first listener whose Return event is named exit, back,
            // return or evac, or whose object name contains "exit".
            if (ExitEvent.IsMatch(enter.Name) || pm.gameObject.name.IndexOf("exit", StringComparison.OrdinalIgnoreCase) >= 0) {
                pm.Fsm.Event(enter);
                return;
            }
            // Only screens directly under the root that wait for nothing but Return qualify as a
            // place to close from.
            if (pm.transform.parent == _rootT && OnlyReturn(st)) fallback = pm;
        }
        // ...else, on Escape only, close the terminal from a screen that only waits for Return.
        if (escape && fallback != null && _escCloses.Value) {
            Il2Cpp.PlayMakerFSM fsm = FsmUtil.Get(_root, "FSM");
            if (fsm == null) { Core.Log.Warning($"[{Name}] no FSM on '{RootName}'; cannot close terminal"); return; }
            fsm.SendEvent("deactivate");
        }
    }

    /// <summary>
    /// False when any enabled GetKeyDown listens for a key other than Return; a state with no
    /// GetKeyDown at all also returns true.
    /// </summary>
    private static bool OnlyReturn(FsmState s) {
        foreach (FsmStateAction a in s.Actions) {
            if (a == null || !a.Enabled) continue;
            GetKeyDown g = a.TryCast<GetKeyDown>();
            if (g != null && g.key != KeyCode.Return) return false;
        }
        return true;
    }
#pragma warning restore CA1416

    /// <summary>
    /// Sends the key's GetKeyDown event on every listener whose active state has one.
    /// </summary>
    private static void FireKeyEverywhere(ScanResult scan, KeyCode key) {
        foreach (Il2Cpp.PlayMakerFSM pm in scan.Listeners) {
            FsmState st = pm.Fsm.ActiveState;
            if (st == null) continue;
            FsmEvent e = KeyEvent(st, key);
            if (e != null) pm.Fsm.Event(e);
        }
    }

    // ---------------- numbering labels ----------------
    private static readonly Regex Numbered = new(@"^\s*\d+[.)]");
    /// <summary>
    /// Keyed by a pointer paired with a count; emptied with the other caches on scene load.
    /// </summary>
    private readonly Dictionary<(IntPtr, int), string[]> _labels = new();

    // The trimmed non-empty lines of text when they look like a menu: 2-9 short lines, none
    // starting with markup or already numbered, and with needBlankLines separated by blank lines.
    private static List<string> MenuLines(string text, bool needBlankLines, out List<int> lineIndex) {
        // The out value must be set before any early return.
        lineIndex = null;
        if (string.IsNullOrEmpty(text)) return null;
        // Removing \r makes CRLF text split the same way as LF text.
        string[] raw = text.Replace("\r", "").Split('\n');
        List<string> lines = [];
        List<int> idx = [];
        for (int i = 0; i < raw.Length; i++) {
            string t = raw[i].Trim();
            if (t.Length == 0) continue;
            // One long, markup-led or numbered line rejects the whole text, so numbered text is
            // never numbered again.
            if (t.Length > 40 || t.StartsWith("<") || Numbered.IsMatch(t)) return null;
            // With needBlankLines, each kept line must sit at least two raw lines after the
            // previous one: "A\n\nB" passes (0, 2), "A\nB" fails (0, 1).
            if (needBlankLines && idx.Count > 0 && i - idx[idx.Count - 1] < 2) return null;
            lines.Add(t); idx.Add(i);
        }
        // Two to nine lines, matching the digits 1-9.
        if (lines.Count < 2 || lines.Count > 9) return null;
        lineIndex = idx;
        return lines;
    }

    /// <summary>
    /// Numbers the lines only when some non-grid menu on the same screen, inactive ones included,
    /// has a chain exactly as long as the line count. For example "READ\n\nBACK" next to a
    /// two-option menu becomes "1. READ\n\n2. BACK".
    /// </summary>
    private string NumberLabels(GameObject owner, string text) {
        List<string> lines = MenuLines(text, true, out List<int> li);
        if (lines == null) return text;
        Transform screen = ScreenOf(owner);
        if (screen == null) return text;
        bool isMenu = false;
        foreach (Il2Cpp.PlayMakerFSM pm in screen.GetComponentsInChildren<Il2Cpp.PlayMakerFSM>(true)) {
            if (pm == null) continue;
            Menu m = GetMenu(pm);
            if (m == null || m.Grid) continue;
            foreach (List<string> c in m.Chains)
                if (c.Count == lines.Count) { isMenu = true; break; }
            if (isMenu) break;
        }
        if (!isMenu) return text;
        // The text is split again so that blank lines and indentation survive; the result is
        // joined with \n only.
        string[] raw = text.Replace("\r", "").Split('\n');
        for (int i = 0; i < li.Count; i++) {
            string ln = raw[li[i]];
            int indent = ln.Length - ln.TrimStart().Length;
            // The leading whitespace is kept in front of the number, so "  READ" becomes "  1.
            // READ".
            raw[li[i]] = ln.Substring(0, indent) + (i + 1) + ". " + ln.Substring(indent);
        }
        return string.Join("\n", raw);
    }

    /// The direct child of the root that this object is or lives under.
    private Transform ScreenOf(GameObject go) {
        // For the root itself or any object outside it, the walk passes the root and ends at null.
        if (go == null || _rootT == null) return null;
        Transform t = go.transform;
        while (t != null && t.parent != _rootT) t = t.parent;
        return t;
    }
}
