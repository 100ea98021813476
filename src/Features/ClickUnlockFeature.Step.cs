using Il2CppHutongGames.PlayMaker;
using UnityEngine;

namespace BluePrinceQoL.Features
{
    public partial class ClickUnlockFeature
    {
        // Returns the pending lock to keep watching, or null when it is done (or left vanilla).
        private Pending Step(Pending p)
        {
            // Nothing pending passes straight through.
            if (p == null)
                return null;

            FsmState active = p.Fsm.ActiveState;
            // The state was left or another state is active, so any fallback time is put back and
            // watching stops.
            if (active == null || active.Pointer != p.State.Pointer)
            {
                RestoreFallback(p);
                return null;
            }

            if (p.Released)
            {
                // Fast-forwarded but still there: the Wait didn't pick up its timer, shorten its time once.
                if (p.Shortened == null && Time.frameCount - p.ReleasedFrame >= FallbackFrames)
                    ApplyFallback(p);
                return p;
            }

            // Player locks use the configured delay, except the quick unfreeze, which goes to 0.
            // Crosshair waits always target 0. MinFrames still applies to both.
            float target = p.Kind == Kind.Player && p.State.Name != QuickUnfreezeState ? Delay() : 0f;
            // Example: a delay of 1.2 against a vanilla 0.99 leaves the lock untouched. A wait
            // with no time has Vanilla 0 and is always dropped here.
            if (target >= p.Vanilla)
                return null; // nothing to gain
            if (Time.frameCount - p.Frame < MinFrames || Time.time - p.EntryTime < target)
                return p;

            string reason = Gate(p);
            if (reason != null)
            {
                // Blocked is never cleared, so each pending lock logs its hold-back reason once.
                if (!p.Blocked && (_log.Value || _releases < 3))
                    Core.Log.Msg($"[{Name}] {Label(p)} held back: {reason}");
                p.Blocked = true;
                return p;
            }

            // Filling the timer up to its time lets the Wait finish on its own next update. This
            // happens only once per pending lock because of Released.
            p.Wait.timer = p.Wait.time.Value;
            p.Released = true;
            p.ReleasedFrame = Time.frameCount;
            if (_log.Value || _releases < 3)
                Core.Log.Msg($"[{Name}] {Label(p)}: {p.Vanilla:0.00}s -> {Time.time - p.EntryTime:0.00}s");
            _releases++;
            return p;
        }
    }
}
