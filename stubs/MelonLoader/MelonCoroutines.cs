// Stand-in for MelonLoader's MelonCoroutines: coroutines that the host steps once a frame.
using System.Collections;

namespace MelonLoader;

public static class MelonCoroutines
{
    private static readonly List<IEnumerator> Running = new();

    public static object Start(IEnumerator routine)
    {
        Running.Add(routine);
        return routine;
    }

    // Called by the host once a frame: advances every coroutine by one step (nested ones in place).
    public static void Step()
    {
        foreach (var r in Running.ToArray())
            if (!Advance(r)) Running.Remove(r);
    }

    private static bool Advance(IEnumerator r)
    {
        if (r.Current is IEnumerator inner && Advance(inner)) return true;
        return r.MoveNext();
    }
}
