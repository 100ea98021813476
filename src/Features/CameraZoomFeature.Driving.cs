using Il2CppHutongGames.PlayMaker;
using UnityEngine;

namespace BluePrinceQoL.Features;

/// <summary>
/// The driving half: state entries arm and scale the zooms, and put the original
/// values back after the state or on its next entry.
/// </summary>
public partial class CameraZoomFeature
{
    private void OnBeforeEnter(FsmState state)
    {
        Restore(_restoreOnEntry, state.Pointer);
        if (!Enabled)
        {
            RestoreAll(_restoreAfter);
            RestoreAll(_restoreOnEntry);
            Disarm();
            ClearReset();
            return;
        }
        Expire();
        if (_resetState != IntPtr.Zero && state.Pointer == _resetState) ApplyPanelReset(state);

        Info info = InfoOf(state);
        switch (info.Kind)
        {
            case Kind.Sender:
                if (Active(info.Scope)) Arm(state, info);
                break;
            case Kind.PlayerTween:
                ScalePlayerTween(state);
                break;
            case Kind.PlayerOther:
                // The zoom tween is over: let the physics catch up with the moved player.
                if (_tweenActive)
                {
                    _tweenActive = false;
                    _syncFrames = 3;
                }
                break;
            case Kind.ComputerRoot:
                if (Active(Scope.Terminal)) ScaleFov(state);
                break;
            case Kind.DiningFade:
                if (Active(Scope.Dining) && _eatFade!.Value) ScaleFades(state);
                break;
            case Kind.PanelDelay:
                if (Active(Scope.Utility)) ScaleDelays(state);
                break;
            case Kind.PanelDoor:
                if (Active(Scope.Utility)) ScaleDoor(state);
                break;
            case Kind.CandleTweens:
                if (Active(Scope.Candle)) ScaleCandleTweens(state);
                break;
            case Kind.SafeOpen:
                if (Active(Scope.Safe))
                {
                    ScaleCandleTweens(state);
                    ScaleDelays(state);
                }
                break;
        }
    }

    private void OnAfterEnter(FsmState state)
    {
        // The actions have read their values in OnEnter: put the originals back.
        Restore(_restoreAfter, state.Pointer);

        if (_armFollow == IntPtr.Zero || state.Pointer != _armFollow
            || state.Fsm == null || state.Fsm.Pointer != _armFsm || Time.unscaledTime > _armUntil) return;
        if (_tweenScaled) ApplyFollow(state);
        else _pendingFollow = state;   // applied once the player's tween is scaled
    }

    /// <summary>
    /// The sender's follow-up: shorten the wait covering the zoom to the scaled zoom
    /// (plus a margin), and arm the reset wait after it.
    /// </summary>
    private void ApplyFollow(FsmState follow)
    {
        FsmFloat? time = _armWait?.time;
        if (time != null)
        {
            float d = time.Value, f = Math.Max(d * Factor(), _tweenDur + Margin);
            if (f < d)
            {
                // A CamDistance wait is recomputed on each entry; a constant one is put back.
                if (IsConst(time)) AddRestore(_restoreOnEntry, follow.Pointer, time, d);
                time.Value = f;
            }
        }
        if (_armAfter != IntPtr.Zero)
        {
            _resetState = _armAfter;
            _resetWait = _armAfterWait;
            _resetScope = _armScope;
            _resetUntil = Time.unscaledTime + PanelResetTime;
        }
        Disarm();
    }

    public override void OnUpdate()
    {
        if (_syncFrames > 0)
        {
            _syncFrames--;
            Physics.SyncTransforms();
        }
        Expire();
    }

    /// <summary>Drop the arm and the panel reset once their time is up.</summary>
    private void Expire()
    {
        if (_armUntil >= 0f && Time.unscaledTime > _armUntil) Disarm();
        if (_resetUntil >= 0f && Time.unscaledTime > _resetUntil) ClearReset();
    }

    /// <summary>Put back (and forget) the original values remembered for a state.</summary>
    private static void Restore(Dictionary<nint, List<(FsmFloat, float)>> d, nint state)
    {
        if (!d.Remove(state, out var list)) return;
        foreach ((FsmFloat v, float orig) in list) v.Value = orig;
    }

    private static void RestoreAll(Dictionary<nint, List<(FsmFloat, float)>> d)
    {
        foreach (var list in d.Values)
            foreach ((FsmFloat v, float orig) in list) v.Value = orig;
        d.Clear();
    }
}
