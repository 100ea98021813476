// Stand-in for PlayMaker's actions (and the game's own custom actions): each only holds the fields
// the mod reads or writes, except Wait, which counts its timer and sends its finish event, and the
// DOTween move/rotate actions, which start a tween that DOTween.Complete can finish.
using Il2CppHutongGames.PlayMaker;
using UnityEngine;

namespace Il2CppHutongGames.PlayMaker.Actions
{
    public class Wait : FsmStateAction
    {
        public FsmFloat time;
        public FsmEvent finishEvent;
        public bool realTime;
        public float timer;

        /// <summary>
        /// In this stub a time of zero or less finishes only on the first update. PlayMaker's Wait
        /// sends its finish event in OnEnter already.
        /// </summary>
        public override void OnEnter() => timer = 0f;

        public override void OnUpdate()
        {
            timer += realTime ? Time.unscaledDeltaTime : Time.deltaTime;
            if (timer < time.Value) return;
            Finish();
            if (finishEvent != null) Fsm.Event(finishEvent);
        }
    }

    /// <summary>
    /// This action, and each one below that only holds fields, does nothing when its state is
    /// entered. PlayMaker's real actions do their work in OnEnter, such as sending the event or
    /// starting the camera fade.
    /// </summary>
    public class SendEvent : FsmStateAction
    {
        public FsmEventTarget eventTarget;
        public FsmEvent sendEvent;
        public FsmFloat delay;
        public bool everyFrame;
    }

    public class CameraFadeOut : FsmStateAction
    {
        public FsmColor color;
        public FsmFloat time;
        public FsmEvent finishEvent;
        public bool realTime;
    }

    public class CameraFadeIn : FsmStateAction
    {
        public FsmColor color;
        public FsmFloat time;
        public FsmEvent finishEvent;
        public bool realTime;
    }

    public class SetFsmInt : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmString fsmName;
        public FsmString variableName;
        public FsmInt setValue;
        public bool everyFrame;
    }

    public class SetFsmBool : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmString fsmName;
        public FsmString variableName;
        public FsmBool setValue;
        public bool everyFrame;
    }

    public class GetFsmBool : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmString fsmName;
        public FsmString variableName;
        public bool everyFrame;
    }

    public class GetFsmGameObject : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmString fsmName;
        public FsmString variableName;
        public bool everyFrame;
    }

    public class DotweenEaseColor : FsmStateAction
    {
        public FsmFloat duration;
        public FsmFloat setDelay;
    }

    public class DotweenAudioMixer : FsmStateAction
    {
        public FsmFloat duration;
    }

    public class FloatClamp : FsmStateAction
    {
        public FsmFloat floatVariable;
        public FsmFloat minValue;
        public FsmFloat maxValue;
        public bool everyFrame;
    }

    public class GetChild : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmString childName;
    }

    public class iTweenScaleTo : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmGameObject transformScale;
        public FsmVector3 vectorScale;
        public FsmFloat time;
        public FsmFloat delay;
        public FsmFloat speed;
        public Il2Cpp.iTween.LoopType loopType;
        public FsmEvent finishEvent;   // read by name through reflection (PickupSkip)
    }

    public class iTweenRotateBy : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmFloat time;
        public FsmFloat delay;
        public FsmFloat speed;
    }

    public class iTweenRotateAdd : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmFloat time;
        public FsmFloat delay;
        public FsmFloat speed;
    }

    public class iTweenMoveTo : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmFloat time;
        public FsmFloat delay;
        public FsmFloat speed;
    }

    public class EaseColor : FsmStateAction
    {
        public FsmFloat time;
        public FsmFloat delay;
        public FsmFloat speed;
    }

    public class EnableFOVOffsetAction : FsmStateAction
    {
        public FsmFloat FadeTime;
    }

    public class TrackFadeToVolumeAction : FsmStateAction
    {
        public FsmFloat fadeTime;
    }

    public class PmtDeSpawn : FsmStateAction
    {
        public FsmFloat delay;
    }

    public class PlayRandomSound : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmObject[] audioClips;
    }

    public class PlaySound : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmObject clip;
        public FsmFloat volume;
    }

    public class SetAnimatorSpeed : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmFloat speed;
    }

    public class SetProperty : FsmStateAction
    {
        public FsmProperty targetProperty;
        public bool everyFrame;
    }

    public class SetPosition : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public bool everyFrame;
    }

    public class GetPosition : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public bool everyFrame;
    }

    public class SetRotation : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public bool everyFrame;
    }

    public class GetRotation : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public bool everyFrame;
    }

    public class GetKeyDown : FsmStateAction
    {
        public KeyCode key;
        public FsmEvent sendEvent;
    }

    public class GetKeyUp : FsmStateAction
    {
        public KeyCode key;
        public FsmEvent sendEvent;
    }

    public class GetKey : FsmStateAction
    {
        public KeyCode key;
        public bool everyFrame;
    }

    public class AnyKey : FsmStateAction
    {
        public FsmEvent sendEvent;
    }

    public class AnyKeyStoreString : FsmStateAction
    {
    }

    public class ActivateGameObject : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmBool activate;
        public bool everyFrame;
    }

    public class setTextmeshProText : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmString text;
    }

    public class SetStringValue : FsmStateAction
    {
    }

    public class FloatOperator : FsmStateAction
    {
        public enum Operation { Add, Subtract, Multiply, Divide, Min, Max }

        public FsmFloat float1;
        public FsmFloat float2;
        public Operation operation;
        public bool everyFrame;
    }

    public enum UpdateType { normal, late, fixedUpdate }

    // The DOTween actions start a tween on their target in OnEnter; DOTween.Complete puts the target at its end.
    public abstract class DotweenTransformAction : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmVector3 to;
        public FsmGameObject toObject;
        public FsmFloat duration;
        public FsmFloat setDelay;
        public FsmBool isSpeedBased;
        public FsmBool isTimeIndependent;
        public FsmInt loopsQuantity;
        public UpdateType updateTypeSelect;
        public FsmEvent finishEvent;

        public override void OnEnter()
        {
            var target = Fsm.GetOwnerDefaultTarget(gameObject);
            // The stub's tween never advances with time, so the target stays put until
            // DOTween.Complete moves it to its end value. A real DOTween tween moves it a little
            // every frame.
            if (target != null && to != null) Il2CppDG.Tweening.DOTween.Start(target.transform, this, duration?.Value ?? 0f);
        }

        internal abstract void End(Transform t);
    }

    public class DotweenMoveTransformTo : DotweenTransformAction
    {
        internal override void End(Transform t) => t.position = to.Value;
    }

    public class DotweenRotateTransformTo : DotweenTransformAction
    {
        internal override void End(Transform t) => t.eulerAngles = to.Value;
    }
}

namespace Il2Cpp
{
    using Il2CppHutongGames.PlayMaker;

    // The game's typewriter action: types baseString into resultString, then sends finishEvent.
    public class StringTypewriter : FsmStateAction
    {
        public FsmString baseString;
        public FsmString resultString;
        public bool richText;
        public FsmEvent finishEvent;
    }

    public static class iTween
    {
        public enum LoopType { none, loop, pingPong }
    }
}
