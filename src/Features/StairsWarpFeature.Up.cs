// The second half of the stairs skip: once the down state has entered, its tweens have read their shortened
// times (restore them) and the move's destinations can be read; the up state ends the warp and fades back in.
using Il2CppHutongGames.PlayMaker;

namespace BluePrinceQoL.Features;

public partial class StairsWarpFeature
{
    void OnAfterEnter(FsmState state)
    {
        // The tweens have started with the shortened times: the actions' values go back to vanilla.
        if (_restoreAfterEnter != null && _restoreAfterEnter.State.Pointer == state.Pointer)
        {
            Restore(_restoreAfterEnter);
            _restoreAfterEnter = null;
        }
        var cur = _cur;
        if (cur == null || cur.TargetsRead || state.Pointer != cur.Plan.Down.Pointer) return;
        foreach (var m in cur.Plan.Moves)
        {
            var go = state.Fsm.GetOwnerDefaultTarget(m.gameObject);
            if (go != null) cur.Targets.Add((go.transform, m.to.Value));
        }
        cur.TargetsRead = true;
    }

    // The warp is over: make sure the move landed, then shorten the fade back in (restored when the state is left).
    void EnterUp(FsmState state, Plan plan)
    {
        var cur = _cur;
        if (cur != null && !cur.Checked) CheckMove(cur);
        _cur = null;
        float f = Factor();
        if (f >= 1f || !_fadeIn.Value || plan.FadeIn == null) return;
        float fadeInOrig = plan.FadeIn.time.Value;
        float fadeIn = Shorter(fadeInOrig, f, MinFadeIn);
        Set(PendingOnExit(state), plan.FadeIn.time, fadeIn);
        Core.Log.Msg($"[{Name}] {plan.Label}: fade-in {fadeInOrig:0.00}s -> {fadeIn:0.00}s");
    }
}
