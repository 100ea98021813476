// Stand-in for Blue Prince's own types (Il2Cpp, Il2CppBluePrince.*, Il2CppCosimo.*), Il2CppSystem's
// ArrayList and DOTween: they hold the values the mod reads and writes. DOTween keeps the tweens that
// the DOTween actions start, so that Complete can put their targets at their end values.
namespace Il2Cpp
{
    using UnityEngine;

    public class PlayMakerArrayListProxy : MonoBehaviour
    {
        public string referenceName = "";
        public Il2CppSystem.Collections.ArrayList _arrayList = new();
    }

    public class DartsStageManager : MonoBehaviour
    {
        public DartsStage CurrentStage { get; set; }
        public DartsTargetGraphics TargetGraphics { get; set; }
    }

    public class DartsStage : Il2CppSystem.Object
    {
        public string RawString { get; set; } = "";
    }

    public class DartsTargetGraphics : Il2CppSystem.Object
    {
        public DartsColors DartsColors { get; set; }
    }

    public class DartsColors : Il2CppSystem.Object
    {
        public ColorData Color_Add { get; set; }
        public ColorData Color_Subtract { get; set; }
        public ColorData Color_Multiply { get; set; }
        public ColorData Color_Divide { get; set; }
    }

    public class ColorData : Il2CppSystem.Object
    {
        public Color DisplayColor { get; set; }
    }
}

namespace Il2CppSystem.Collections
{
    public class ArrayList : Object
    {
        private readonly List<Object> _items = new();

        public int Count => _items.Count;
        /// <summary>
        /// The indexer here can only read, and the list has only Add and Count. The .NET ArrayList
        /// that this copies also has a settable indexer and methods such as Insert, Remove and
        /// Clear.
        /// </summary>
        public Object this[int index] => _items[index];

        public int Add(Object value)
        {
            _items.Add(value);
            return _items.Count - 1;
        }
    }
}

namespace Il2CppBluePrince.UI
{
    using Il2CppBluePrince.Inputs;
    using Il2CppTMPro;
    using UnityEngine;
    using UnityEngine.Events;

    public enum CullingState { Idle, True, False }

    public class Culler : MonoBehaviour
    {
        public CullingState CullingType { get; set; }
    }

    public class UIScreen : MonoBehaviour
    {
        public static bool AnyOpened => BluePrinceUIManager.Active?.OpenedScreens.Count > 0;
    }

    public class BluePrinceUIManager : MonoBehaviour
    {
        public static BluePrinceUIManager Active => FindObjectsOfType<BluePrinceUIManager>().FirstOrDefault();

        public List<UIScreen> OpenedScreens { get; set; } = new();
    }

    public class UISlider : MonoBehaviour
    {
        // An Il2Cpp delegate: a class made from a managed Action.
        public class FloatDelegate
        {
            private readonly Action<float> _action;

            private FloatDelegate(Action<float> action) => _action = action;

            public static implicit operator FloatDelegate(Action<float> action) => new(action);

            public void Invoke(float value) => _action(value);
        }

        public float minimum;
        public float maximum = 1f;
        public float currentValue;
        public float _lastValue;
        public float NavigationStepIncrement = 0.1f;
        public string FormatValue = "0.0";
        public FloatDelegate OnValueChanged;
        public GameObject SlideArea;
        public TextMeshPro MinLabel;

        public float Value
        {
            get => currentValue;
            set
            {
                currentValue = Mathf.Clamp(value, minimum, maximum);
                if (currentValue == _lastValue) return;
                _lastValue = currentValue;
                OnValueChanged?.Invoke(currentValue);
            }
        }
    }

    public class UIToggle : MonoBehaviour
    {
        public class BoolDelegate
        {
            private readonly Action<bool> _action;

            private BoolDelegate(Action<bool> action) => _action = action;

            public static implicit operator BoolDelegate(Action<bool> action) => new(action);

            public void Invoke(bool value) => _action(value);
        }

        public bool _isOn;
        public BoolDelegate OnValueChanged;

        public void RefreshUI() { }

        // What a click on the toggle does.
        public void Toggle()
        {
            _isOn = !_isOn;
            OnValueChanged?.Invoke(_isOn);
        }
    }

    public class UISubmenu : MonoBehaviour
    {
        public void Open() => gameObject.SetActive(true);
    }

    public class UIVerticalLayout : MonoBehaviour
    {
        public float Spacing = 1f;
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GameObject> Gameobjects;

        public void RefreshLayout() { }
    }

    public class UIMenuManager : MonoBehaviour
    {
        public void RequestBlackFadeIn() { }
    }

    public class UIAudioSettings : MonoBehaviour
    {
        public UISlider VolumeSlider;
    }
}

namespace Il2CppBluePrince.Inputs
{
    using Il2Cpp;
    using UnityEngine;
    using UnityEngine.Events;

    public class ExplicitNavigation : Il2CppSystem.Object
    {
        public bool UseExplicit;
    }

    public class ControllerSelectable : MonoBehaviour
    {
        public ExplicitNavigation ExplicitNavigation;
        public PlayMakerFSM TargetFSM;
        public UnityEvent OnSelect;
        public UnityEvent OnDeselect;
        public UnityEvent OnUse;

        // Instantiate gives the copy its own copy of the navigation, as Unity does with serialized plain data.
        internal override Component CloneComponent()
        {
            var c = (ControllerSelectable)base.CloneComponent();
            if (ExplicitNavigation != null) c.ExplicitNavigation = new ExplicitNavigation { UseExplicit = ExplicitNavigation.UseExplicit };
            return c;
        }
    }

    public class ControllerSelector : MonoBehaviour
    {
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<ControllerSelectable> Selectables;
        public ControllerSelectable CurrentSelection;
        public ControllerSelectable DefaultSelection;
        public bool DefaultSelectionIsNull;
        public UnityEvent OnClose;
    }
}

namespace Il2CppCosimo.Music
{
    using UnityEngine;

    public class TrackGroup : MonoBehaviour
    {
        public Transform _sourcesParent;
    }
}

namespace Il2CppDG.Tweening
{
    using Il2CppHutongGames.PlayMaker.Actions;
    using UnityEngine;

    public static class DOTween
    {
        /// <summary>
        /// A tween stays in this list until Complete is called on its target, because nothing here
        /// finishes it over time. StartedDurations is extra to this stub and is not part of
        /// DOTween.
        /// </summary>
        private static readonly List<(Transform Target, DotweenTransformAction Action)> Running = new();

        // Durations the tweens were started with, for a host to read.
        public static readonly List<float> StartedDurations = new();

        internal static void Start(Transform target, DotweenTransformAction action, float duration)
        {
            Running.Add((target, action));
            StartedDurations.Add(duration);
        }

        // Puts every tween running on the target at its end; returns how many there were.
        public static int Complete(object targetOrId, bool withCallbacks = false)
        {
            // A tween is matched only when its target is the very same object. DOTween also
            // matches a tween by its id.
            var done = Running.FindAll(t => ReferenceEquals(t.Target, targetOrId));
            Running.RemoveAll(t => ReferenceEquals(t.Target, targetOrId));
            foreach (var (target, action) in done) action.End(target);
            return done.Count;
        }
    }
}
