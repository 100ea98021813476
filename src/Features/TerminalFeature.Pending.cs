using Il2Cpp;
using Il2CppHutongGames.PlayMaker;
using UnityEngine;

namespace BluePrinceQoL.Features;

public partial class TerminalFeature {
    // Send the finish events of the typewriters InstantType switched off, once due, to FSMs
    // still in the state that queued them. The due entries leave the list first: a send
    // re-enters OnBeforeEnter, which may queue new ones.
    private void FlushPending() {
        if (_pending.Count == 0) return;
        List<Pending> due = [];
        for (int i = 0; i < _pending.Count; i++) {
            // An entry is due from its own frame on. One pushed a frame on by OnAfterEnter waits
            // one more.
            if (_pending[i].Frame > Time.frameCount) continue;
            due.Add(_pending[i]);
            // Stepping back keeps the index on the entry that slid into the freed slot.
            _pending.RemoveAt(i--);
        }
        foreach (Pending p in due) {
            FsmState cur = p.Fsm?.ActiveState;
            // Compared by native pointer. If the FSM has moved to another state, the event is
            // dropped.
            if (cur != null && cur.Pointer == p.State) p.Fsm.Event(p.Event);
        }
    }

    // The menu's option labels top to bottom, read from the typewriters on its screen: the
    // first text with exactly count menu lines, or null.
    private string[] Labels(Menu m, int count) {
        // Cached per FSM and line count, null included, until the next scene load.
        if (_labels.TryGetValue((m.Fsm.Pointer, count), out string[] cached)) return cached;
        string[] found = null;
        // The search includes inactive children of the screen.
        Transform screen = ScreenOf(m.Component.gameObject);
        if (screen != null)
            foreach (Il2Cpp.PlayMakerFSM pm in screen.GetComponentsInChildren<Il2Cpp.PlayMakerFSM>(true)) {
                if (pm?.Fsm?.States == null) continue;
                foreach (FsmState s in pm.Fsm.States) {
                    if (s?.Actions == null) continue;
                    foreach (FsmStateAction a in s.Actions) {
                        StringTypewriter tw = a?.TryCast<StringTypewriter>();
                        if (tw == null) continue;
                        string text = tw.baseString?.Value ?? "";
                        // Stripped as in FullText, so the lines match what the typewriter shows.
                        if (tw.richText) text = CustomTags.Replace(text, "");
                        List<string> lines = MenuLines(text, false, out _);
                        if (lines == null || lines.Count != count) continue;
                        found = [.. lines];
                        break;
                    }
                    if (found != null) break;
                }
                if (found != null) break;
            }
        _labels[(m.Fsm.Pointer, count)] = found;
        return found;
    }
}
