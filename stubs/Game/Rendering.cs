// Stand-in for Unity's rendering, audio and IMGUI types: they hold their values and nothing renders or
// plays. GUI.Label and GUI.DrawTexture record what was drawn this frame so that a host can read it.
namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private Color32[] _pixels = [];

        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        /// <summary>
        /// textureFormat and mipChain are ignored in this stub. Unity creates the texture with that
        /// format and mip chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }

        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        public static Texture2D whiteTexture { get; } = new(4, 4);

        public void SetPixels32(Color32[] colors) => _pixels = colors;
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Sprite : Object
    {
        /// <summary>
        /// Every argument is ignored and an empty sprite comes back, unlike Unity, which builds the
        /// sprite from that region of the texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new();
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new();

        /// <summary>
        /// This is true only for a color set through SetColor, unlike Unity, where any property the
        /// shader declares counts.
        /// </summary>
        public bool HasProperty(string name) => _colors.ContainsKey(name);
        public Color GetColor(string name) => _colors.TryGetValue(name, out var c) ? c : default;
        public void SetColor(string name, Color value) => _colors[name] = value;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> Colors = new();

        public void SetColor(string name, Color value) => Colors[name] = value;
        public Color GetColor(string name) => Colors.TryGetValue(name, out var c) ? c : default;
    }

    public class Renderer : Component
    {
        private readonly Dictionary<string, Color> _block = new();

        public Material sharedMaterial { get; set; }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Colors.Clear();
            foreach (var kv in _block) properties.Colors[kv.Key] = kv.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block.Clear();
            foreach (var kv in properties.Colors) _block[kv.Key] = kv.Value;
        }
    }

    public class Collider : Component { }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; }
        public Vector3 center { get; set; }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1f;
        public AudioClip clip { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }
        public float time { get; set; }

        /// <summary>
        /// Play only sets isPlaying, which stays true until Stop. In Unity it turns false when a
        /// non-looping clip ends.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextClipping { Overflow, Clip }

    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout }

    // IMGUI's current event: the host calls OnGUI once a frame, as the repaint.
    public class Event
    {
        public static Event current { get; } = new();

        /// <summary>
        /// This is always Repaint, unlike Unity, which also calls OnGUI for layout and input
        /// events.
        /// </summary>
        public EventType type => EventType.Repaint;
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// normal is not copied, so the new style's text color starts white whatever the other's
        /// was. Unity copies it.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            richText = other.richText;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
        }

        public TextClipping clipping { get; set; }

        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; } = new();

        // Plain-text size: a fixed advance per character, the font size as the line height.
        public Vector2 CalcSize(GUIContent content)
        {
            var size = fontSize > 0 ? fontSize : 13;
            return new Vector2(content.text.Length * size * 0.5f, size * 1.2f);
        }
    }

    public class GUIContent
    {
        public GUIContent(string text) => this.text = text ?? "";

        public string text { get; set; }
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new();
    }

    public static class GUI
    {
        // What was drawn since the host's BeginFrame.
        public static readonly List<string> Drawn = new();
        public static readonly List<Texture> DrawnTextures = new();

        public static GUISkin skin { get; } = new();
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }

        public static void Label(Rect position, string text) => Drawn.Add(text);
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
        public static void DrawTexture(Rect position, Texture image) => DrawnTextures.Add(image);

        public static void BeginFrame()
        {
            Drawn.Clear();
            DrawnTextures.Clear();
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; set; }
    }

    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> _floats = new();

        public AudioMixerGroup[] Groups { get; set; } = [];

        public bool SetFloat(string name, float value)
        {
            // This always returns true for any name. Unity returns false for a name that is not an
            // exposed parameter.
            _floats[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value) => _floats.TryGetValue(name, out value);

        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            Groups.Where(g => g.name.Contains(subPath, StringComparison.OrdinalIgnoreCase)).ToArray();
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> _calls = new();

        public void AddListener(Action call) => _calls.Add(call);

        public void Invoke()
        {
            foreach (var c in _calls.ToArray()) c();
        }
    }
}
