using System;
using System.Collections.Generic;
using Il2CppDG.Tweening;
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;
using Il2Cpp;
using Il2CppPlayMaker = Il2CppHutongGames.PlayMaker;
using BluePrinceQoL.Util;

namespace BluePrinceQoL.Features;

public partial class IntroSkipFeature
{
    // Runs after the state's actions have entered, so the Cam Intro tweens have
    // started with the zeroed durations: put them back and complete the tweens.
    // Not gated on Enabled, since this is the restore.
    private void OnAfterEnter(FsmState state)
    {
        if (_tweenState == null || state.Pointer != _tweenState.Pointer) return;
        _tweenState = null;
        CompleteTweens(state);
    }
}
