using Il2CppHutongGames.PlayMaker;

namespace BluePrinceQoL.Util;

// Lets a feature multiply/clamp the literal durations of an FSM state: call Begin, then Scale/Set,
// then Commit. The original values are restored when the state is entered again (OnEnter) or once
// it is no longer active (Tick).
internal sealed class StateDurations
{
    private sealed class Pending
    {
        public FsmState State = null!;
        public readonly List<(FsmFloat, float)> Floats = new();
        public readonly List<string> Log = new();
    }

    private readonly Dictionary<nint, Pending> _pending = new();
    private readonly List<nint> _toRestore = new();
    private Pending? _cur;

    public int Count => _pending.Count;

    // Call this for every state whose duration you touch.
    public void OnEnter(FsmState state)
    {
        // Re-entry restores first, so this entry starts from the original values instead of
        // compounding on the shortened ones.
        if (_pending.Count > 0 && _pending.TryGetValue(state.Pointer, out var p)) Restore(state.Pointer, p);
    }

    public void Begin(FsmState state) => _cur = new Pending { State = state };

    // Multiply a literal duration, keeping at least `min` seconds.
    public void Scale(FsmFloat? v, float factor, float min, string? what = null)
    {
        if (_cur == null || !IsConst(v)) return;
        var o = v!.Value;
        // Zero or negative durations are left alone.
        if (o <= 0f) return;
        var n = Math.Max(o * factor, min);
        // This only ever shortens. With 1s, factor 0.25 and min 0.1, the result is 0.25s; if min
        // is at least the original, nothing changes.
        if (n >= o) return;
        _cur.Floats.Add((v, o));
        v.Value = n;
        if (what != null) _cur.Log.Add($"{what} {o:0.##}s -> {n:0.##}s");
    }

    public void Set(FsmFloat? v, float target, string? what = null)
    {
        if (_cur == null || !IsConst(v)) return;
        var o = v!.Value;
        // Nothing is recorded unless the value really changes.
        if (Math.Abs(o - target) < 1e-6f) return;
        _cur.Floats.Add((v, o));
        v.Value = target;
        if (what != null) _cur.Log.Add($"{what} {o:0.##} -> {target:0.##}");
    }

    // Returns the change summary, or null if the state touched nothing.
    public string? Commit()
    {
        var p = _cur;
        _cur = null;
        if (p == null || p.Floats.Count == 0) return null;
        // Records are keyed by the native state pointer, one per state.
        _pending[p.State.Pointer] = p;
        return string.Join(", ", p.Log);
    }

    // Restore records whose state is no longer active.
    public void Tick()
    {
        if (_pending.Count == 0) return;
        _toRestore.Clear();
        foreach (var kv in _pending)
        {
            bool active;
            // Reading Active may throw once the native state is gone; it then counts as inactive
            // and gets restored.
            try { active = kv.Value.State.Active; }
            catch { active = false; }
            if (!active) _toRestore.Add(kv.Key);
        }
        // Keys are collected first because Restore removes entries from _pending.
        foreach (var k in _toRestore) Restore(k, _pending[k]);
    }

    public void RestoreAll()
    {
        if (_pending.Count == 0) return;
        _toRestore.Clear();
        _toRestore.AddRange(_pending.Keys);
        foreach (var k in _toRestore) Restore(k, _pending[k]);
    }

    private void Restore(nint ptr, Pending p)
    {
        _pending.Remove(ptr);
        foreach (var (f, v) in Enumerable.Reverse(p.Floats)) // last change first: a float changed twice ends at its original
            try { f.Value = v; } catch { }
    }

    /// <summary>
    /// Named variables are shared with other states and are never touched; only literals or unnamed
    /// values count.
    /// </summary>
    private static bool IsConst(FsmFloat? f) => f != null && (!f.UseVariable || string.IsNullOrEmpty(f.Name));
}
