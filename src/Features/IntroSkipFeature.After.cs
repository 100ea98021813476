using Il2CppHutongGames.PlayMaker;

namespace BluePrinceQoL.Features;

public partial class IntroSkipFeature
{
    // Runs after the state's actions have entered, so the Cam Intro tweens have
    // started with the zeroed durations: put them back and complete the tweens.
    // Not gated on Enabled, since this is the restore.
    private void OnAfterEnter(FsmState state)
    {
        if (_tweenState == null || state.Pointer != _tweenState.Pointer) return;
        // Cleared first, so only the entry that zeroed these tweens restores and completes them.
        _tweenState = null;
        CompleteTweens(state);
    }
}
