// Stand-in for the Unity engine's object world: Object, GameObject, Component, Transform and the
// static services the mod reads (Time, Input, Screen, Cursor, Physics, Resources, Mathf). Nothing
// renders; a host (the example or a test) steps Time and Input one frame at a time.
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        internal static readonly List<Object> All = new();
        internal bool Destroyed;

        public Object() => All.Add(this);

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => (int)((long)Pointer >> 4);

        public static bool operator ==(Object a, Object b)
        {
            var aDead = a is null || a.Destroyed;
            var bDead = b is null || b.Destroyed;
            if (aDead || bDead) return aDead && bDead;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object obj) => obj is Object o ? this == o : obj is null && Destroyed;
        public override int GetHashCode() => Pointer.GetHashCode();
        public override string ToString() => $"{name} ({GetType().Name})";

        public static void Destroy(Object obj)
        {
            // Destruction happens at once here. Unity defers Destroy to the end of the current
            // frame.
            if (obj is null || obj.Destroyed) return;
            obj.OnDestroy();
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.Scene = SceneManager.DontDestroyScene;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)original.Copy(null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)original.Copy(parent);

        public static T[] FindObjectsOfType<T>() where T : Object =>
            All.OfType<T>().Where(o => o.InActiveWorld()).ToArray();

        internal virtual void OnDestroy()
        {
            Destroyed = true;
            All.Remove(this);
        }

        internal virtual bool InActiveWorld() => false;

        /// <summary>
        /// Here Instantiate works only for a GameObject or a Component, and any other object, such
        /// as a Material, throws. Unity can copy those too.
        /// </summary>
        internal virtual Object Copy(Transform parent) => throw new NotSupportedException($"Instantiate {GetType().Name}");

        // Every live object, destroyed: a new, empty world.
        internal static void DestroyAll()
        {
            foreach (var o in All.ToArray()) if (!o.Destroyed) o.OnDestroy();
        }
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        internal Scene Scene;

        public GameObject(string name)
        {
            this.name = name;
            Scene = SceneManager.GetActiveScene();
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public Scene scene => transform.root.gameObject.Scene;
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;
        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component, new()
        {
            // As in Unity: a RectTransform, or a UI graphic, turns the object's Transform into a RectTransform.
            if (Components.Count > 0 && (typeof(T) == typeof(RectTransform) || typeof(UI.Graphic).IsAssignableFrom(typeof(T))))
            {
                if (transform is not RectTransform) transform.Replace(new RectTransform());
                if (transform is T rect) return rect;
            }
            var c = new T();
            Attach(c);
            return c;
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            Components.Add(c);
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() where T : class => Components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, List<T> found, bool includeInactive) where T : class
        {
            if (!includeInactive && !go.activeSelf) return;
            found.AddRange(go.Components.OfType<T>());
            foreach (var child in go.transform.Children) Collect(child.gameObject, found, includeInactive);
        }

        // A slash path names the object and the parents above it; a leading slash starts at a root.
        public static GameObject Find(string name)
        {
            var rooted = name.StartsWith('/');
            var parts = name.Trim('/').Split('/');
            foreach (var o in All)
            {
                if (o is not GameObject go || go.name != parts[^1] || !go.activeInHierarchy || !go.scene.isLoaded) continue;
                var t = go.transform;
                var ok = true;
                for (var i = parts.Length - 2; i >= 0 && ok; i--)
                {
                    t = t.parent;
                    ok = t != null && t.name == parts[i];
                }
                if (ok && (!rooted || t.parent == null)) return go;
            }
            return null;
        }

        internal override bool InActiveWorld() => activeInHierarchy && scene.isLoaded;

        internal override void OnDestroy()
        {
            foreach (var child in transform.Children.ToArray()) child.gameObject.OnDestroy();
            transform.SetParent(null);
            foreach (var c in Components.ToArray()) c.OnDestroy();
            base.OnDestroy();
        }

        // A deep copy: the object, its components and its children, with references inside the copy
        // pointed at the copied objects.
        internal override Object Copy(Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = Clone(this, map);
            foreach (var o in map.Values)
                if (o is Component c) c.Remap(map);
            copy.transform.SetParent(parent);
            return copy;
        }

        private static GameObject Clone(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { activeSelf = src.activeSelf, tag = src.tag };
            map[src] = go;
            go.transform.OnDestroy(); // the copy's own Transform replaces the new one
            foreach (var c in src.Components)
            {
                var cc = c.CloneComponent();
                go.Attach(cc);
                map[c] = cc;
            }
            foreach (var child in src.transform.Children)
                Clone(child.gameObject, map).transform.SetParent(go.transform);
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject?.name ?? base.name;
            set { if (gameObject != null) gameObject.name = value; else base.name = value; }
        }

        public string tag => gameObject.tag;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override bool InActiveWorld() => gameObject != null && gameObject.InActiveWorld() && (this is not Behaviour b || b.enabled);

        internal override void OnDestroy()
        {
            gameObject?.Components.Remove(this);
            base.OnDestroy();
        }

        internal override Object Copy(Transform parent) => ((GameObject)gameObject.Copy(parent)).Components[gameObject.Components.IndexOf(this)];

        internal virtual Component CloneComponent()
        {
            var c = (Component)Clone();
            c.Destroyed = false;
            All.Add(c);
            return c;
        }

        // Fields that point at an object of the copied hierarchy now point at its copy.
        internal virtual void Remap(Dictionary<Object, Object> map)
        {
            for (var t = GetType(); t != typeof(Component); t = t.BaseType!)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.GetValue(this) is Object o && map.TryGetValue(o, out var to))
                        f.SetValue(this, to);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 eulerAngles { get; set; }

        public Vector3 position
        {
            // Only positions add up, and parent rotation and scale are ignored, unlike Unity's
            // full transform. InverseTransformPoint below does the same.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public Vector3 InverseTransformPoint(Vector3 p) => p - position;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value);
        }

        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;

        public void SetParent(Transform p) => SetParent(p, true);

        /// <summary>
        /// worldPositionStays is ignored: localPosition is kept, so the world position moves with
        /// the new parent. Unity does that only when the argument is false.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
        }

        public Transform GetChild(int index) => Children[index];
        public int GetSiblingIndex() => _parent?.Children.IndexOf(this) ?? 0;

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Clamp(index, 0, _parent.Children.Count), this);
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t._parent)
                if (t == p) return true;
            return false;
        }

        // Children by name, a slash path going down one level a segment; inactive ones too.
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        // `t` takes this Transform's place on its object and in the hierarchy: parent, sibling order,
        // children and position.
        internal void Replace(Transform t)
        {
            (t.gameObject, t.localPosition, t.localScale, t.eulerAngles) = (gameObject, localPosition, localScale, eulerAngles);
            gameObject.Components[0] = t;
            if (_parent != null) _parent.Children[_parent.Children.IndexOf(this)] = t;
            (t._parent, _parent) = (_parent, null);
            foreach (var child in Children) child._parent = t;
            t.Children.AddRange(Children);
            Children.Clear();
            OnDestroy();
        }

        internal override Component CloneComponent()
        {
            var t = (Transform)base.CloneComponent();
            t._parent = null;
            typeof(Transform).GetField(nameof(Children), BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(t, new List<Transform>());
            return t;
        }

        internal override void Remap(Dictionary<Object, Object> map) { }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        // The host's part: one frame of dt real seconds.
        public static void Step(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            time += deltaTime;
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new();
        private static readonly HashSet<KeyCode> Held = new();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKey(KeyCode key) => Down.Contains(key) || Held.Contains(key);

        // The host's part: keys pressed during the coming frame.
        public static void Press(params KeyCode[] keys) => Down.UnionWith(keys);

        public static void Hold(KeyCode key, bool held)
        {
            if (held) Held.Add(key);
            else Held.Remove(key);
        }

        public static void EndFrame() => Down.Clear();
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public static class Physics
    {
        public static void SyncTransforms() { }
    }

    public static class Resources
    {
        // Loaded objects of a type, inactive ones and assets too.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().ToArray();
    }

    public class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.tag == "MainCamera");
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal string Name;
        internal int Index;

        public string name => Name;
        public int buildIndex => Index;
        public bool isLoaded => Name != null && (Name == SceneManager.DontDestroyScene.Name || Name == SceneManager.GetActiveScene().Name);

        public bool IsValid() => Name != null;

        public GameObject[] GetRootGameObjects()
        {
            var self = this;
            return Object.All.OfType<GameObject>().Where(g => g.transform.parent == null && g.scene.Name == self.Name).ToArray();
        }
    }

    public class AsyncOperation { }

    public static class SceneManager
    {
        private static readonly string[] BuildScenes = ["Main Menu", "Mount Holly Estate"];
        private static Scene _active = new() { Name = "Main Menu" };
        private static string _requested;

        internal static readonly Scene DontDestroyScene = new() { Name = "DontDestroyOnLoad", Index = -1 };

        public static Scene GetActiveScene() => _active;

        /// <summary>
        /// Nothing loads here. The name waits for the host's TakeRequestedLoad and Load, and the
        /// returned operation has no members to report progress.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            _requested = sceneName;
            return new AsyncOperation();
        }

        // The host's part: the load the mod asked for, if any, taken once.
        public static string TakeRequestedLoad()
        {
            var r = _requested;
            _requested = null;
            return r;
        }

        // The host's part: loads a scene; only the DontDestroyOnLoad objects stay.
        public static void Load(string sceneName)
        {
            foreach (var go in Object.All.OfType<GameObject>().ToArray())
                if (!go.Destroyed && go.transform.parent == null && go.scene.Name != DontDestroyScene.Name)
                    Object.Destroy(go);
            _active = new Scene { Name = sceneName, Index = Array.IndexOf(BuildScenes, sceneName) };
        }

        // The host's part (tests): an empty world, assets and DontDestroyOnLoad objects gone too.
        public static void Clear()
        {
            Object.DestroyAll();
            _requested = null;
        }
    }
}
