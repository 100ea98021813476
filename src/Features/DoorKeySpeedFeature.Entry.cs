/*
 * The door-key speed-up runs on FSM state entries. OnBeforeEnter marks the FSM whose key move it
 * shortens in _runFsm, and shortens that FSM's move and turn tween durations only while their
 * actions enter. OnAfterEnter puts those durations back and queues the key waits, plus any Close
 * wait, as Pending entries. Step releases each wait once its target time and minimum frames have
 * passed. A Close wait that ends clears _runFsm, so the next key move starts a new run.
 */
using Il2CppHutongGames.PlayMaker;
using UnityEngine;

namespace BluePrinceQoL.Features
{
    public partial class DoorKeySpeedFeature
    {
        private void OnBeforeEnter(FsmState state)
        {
            // Durations still shortened from an earlier entry go back first, so that
            // ShortenForEnter reads the original as orig and never shortens an already shortened
            // value.
            if (_restoreAfter.Count > 0)
                RestoreAfter();
            // Entering the state of a pending wait again ends that watch. The loop runs backwards
            // so that RemoveAt skips no entry.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                if (_pending[i].State.Pointer != state.Pointer) continue;
                RestoreFallback(_pending[i]);
                _pending.RemoveAt(i);
            }
            // This check runs on every entry, so turning the feature off undoes all pending waits
            // and forgets the run at the next state entry.
            if (!Enabled)
            {
                foreach (Pending p in _pending)
                    RestoreFallback(p);
                _pending.Clear();
                _runFsm = IntPtr.Zero;
                return;
            }

            Info info = InfoOf(state);
            switch (info.Kind)
            {
                case Kind.RootStart:
                    _rootGo = state.Fsm.GameObject;
                    _rootOpenedAt = Time.unscaledTime;
                    break;
                case Kind.KeyMove:
                    // A factor of 1 or more gives no speed-up, and this entry does not mark the
                    // FSM.
                    if (Factor() >= 1f) break;
                    _runFsm = state.Fsm.Pointer;
                    ShortenForEnter(state, info.Move.duration);
                    break;
                case Kind.KeyTurn:
                    // Turn and spend act only in the FSM whose key move was shortened. The same
                    // states in other FSMs stay vanilla.
                    if (state.Fsm.Pointer == _runFsm)
                        ShortenForEnter(state, info.Rotate.duration);
                    break;
                case Kind.Spend:
                    if (state.Fsm.Pointer == _runFsm)
                        StartSpendCheck(state);
                    break;
            }
        }

        // The tween reads its duration when the state's actions enter; the original is back right after.
        private void ShortenForEnter(FsmState state, FsmFloat duration)
        {
            // A duration bound to a variable is left as it is.
            if (!IsConst(duration)) return;
            float orig = duration.Value;
            // With Factor 0.5, a 0.8 s tween becomes 0.4 s unless MinTween is larger. If the floor
            // reaches the original, nothing changes.
            float shortened = Math.Max(orig * Factor(), MinTween);
            if (shortened >= orig) return;
            // Only one state is remembered. Durations shortened in the same entry share it, and
            // OnAfterEnter of that state puts them all back.
            _restoreAfter.Add((duration, orig));
            _restoreAfterState = state.Pointer;
            duration.Value = shortened;
        }

        private void OnAfterEnter(FsmState state)
        {
            // The restore comes before the Enabled check, so values shortened while enabled come
            // back even after the feature is switched off.
            if (_restoreAfterState != IntPtr.Zero && state.Pointer == _restoreAfterState)
                RestoreAfter();
            if (!Enabled) return;

            Info info = InfoOf(state);
            bool inRun = state.Fsm.Pointer == _runFsm;
            float min;
            int minFrames;
            switch (info.Kind)
            {
                // Key waits count only inside the marked run. A Close wait is watched in any FSM.
                case Kind.KeyMove when inRun:
                    min = MinMoveWait;
                    minFrames = MinFramesMove;
                    break;
                case Kind.KeyTurn when inRun:
                    min = MinTurnWait;
                    minFrames = MinFramesTurn;
                    break;
                case Kind.Close:
                    min = MinClose;
                    minFrames = MinFramesClose;
                    break;
                default:
                    return;
            }
            float vanilla = info.Wait.time.Value;
            // With vanilla 2 s and Factor 0.25 the target is 0.5 s, unless the kind's floor is
            // higher. A target that does not fall below vanilla adds no entry.
            float target = Math.Max(vanilla * Factor(), min);
            if (target >= vanilla) return;
            _pending.Add(new Pending
            {
                Kind = info.Kind,
                Fsm = state.Fsm,
                State = state,
                Wait = info.Wait,
                Target = target,
                MinFrames = minFrames,
                Frame = Time.frameCount,
                EntryTime = Time.time
            });
        }

        // true = keep watching this wait.
        private bool Step(Pending p)
        {
            // The FSM has left the state, so the watch ends. The log shows the wait's time against
            // the time actually spent, for the first three runs unless logging is on.
            FsmState active = p.Fsm.ActiveState;
            if (active == null || active.Pointer != p.State.Pointer)
            {
                RestoreFallback(p);
                if (_log.Value || _runs < 3)
                    Core.Log.Msg($"[{Name}] {Label(p.Kind)}: {p.Wait.time.Value:0.00}s -> {Time.time - p.EntryTime:0.00}s");
                if (p.Kind == Kind.Close)
                {
                    _runs++;
                    _runFsm = IntPtr.Zero;
                }
                return false;
            }

            if (p.Released)
            {
                // After release the Wait should finish by itself. If the state is still active
                // FallbackFrames later, ApplyFallback is used once.
                if (p.Shortened == null && Time.frameCount - p.ReleasedFrame >= FallbackFrames)
                    ApplyFallback(p);
                return true;
            }

            // Both floors must pass. For example, MinFrames 3 and Target 0.5 s need at least 3
            // frames and 0.5 s of scaled time since entry.
            if (Time.frameCount - p.Frame < p.MinFrames || Time.time - p.EntryTime < p.Target)
                return true;

            // Only the turn is gated. Blocked keeps the reason to one log line per entry, and the
            // wait is tried again on the next call.
            if (p.Kind == Kind.KeyTurn)
            {
                string reason = Gate();
                if (reason != null)
                {
                    if (!p.Blocked && (_log.Value || _runs < 3))
                        Core.Log.Msg($"[{Name}] {Label(p.Kind)} held back: {reason}");
                    p.Blocked = true;
                    return true;
                }
            }

            // Setting the timer to the full time makes the Wait treat its time as reached.
            p.Wait.timer = p.Wait.time.Value;
            p.Released = true;
            p.ReleasedFrame = Time.frameCount;
            return true;
        }
    }
}
