using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Il2Cpp;
using Il2CppBluePrince.UI;
using Il2CppHutongGames.PlayMaker;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;
using BluePrinceQoL.Util;

namespace BluePrinceQoL.Features;

/// <summary>
/// The Billiard Room dartboard puzzle, shown as an equation at the bottom of the screen.
///
/// The equation is built from the DartsStageManager next to the dart collider. Its
/// CurrentStage.RawString holds a start field followed by comma-separated sectors. Operators
/// are coloured with the board's own dial colours (DartsColors); the defaults below are only
/// used if those can't be read. Crossed-out sectors are struck through in grey.
///
/// The board's odd numbers can be tinted red through a material property block.
/// The equation text uses one of the game's TextMeshPro fonts (TypeNeat SDF by default),
/// on a dark panel. No UI assets are loaded.
/// </summary>
public class DartsEquationFeature : Feature
{
    public override string Name => "DartsEquation";
    protected override string Description => "Shows the Billiard Room dartboard puzzle as an equation at the bottom of the screen, and tints the board's odd numbers red";
    protected override bool DefaultEnabled => false;

    private MelonLoader.MelonPreferences_Entry<float> _fontScale = null!;
    private MelonLoader.MelonPreferences_Entry<float> _posY = null!;
    private MelonLoader.MelonPreferences_Entry<string> _fontPref = null!;
    private MelonLoader.MelonPreferences_Entry<bool> _redOdd = null!;

    private const string ColliderName = "Darts - First Collider";
    private const string BoardPath = "Dartboard New";

    /// <summary>
    /// Only odd-number renderers are kept, for tinting.
    /// </summary>
    private readonly List<Renderer> _numbers = new();
    /// <summary>
    /// Pointers of every object already checked, kept or not, so each is looked at once per scene.
    /// </summary>
    private readonly HashSet<nint> _numberSeen = new();
    private const string RampProp = "_RampColor2";
    /// <summary>
    /// Multiplied into the ramp colour: red is kept, and green and blue drop to 70%, so white
    /// becomes (1, 0.7, 0.7).
    /// </summary>
    private static readonly Color OddTint = new(1f, 0.7f, 0.7f);
    private bool _tinted;
    private MaterialPropertyBlock? _block;

    protected override void CreatePrefs()
    {
        var c = Core.Prefs;
        _fontScale = c.CreateEntry($"{Name}_FontScale", 0.045f, "DartsEquation: font scale", "Text size as a fraction of screen height.");
        _posY = c.CreateEntry($"{Name}_PosY", 0.935f, "DartsEquation: position", "Vertical position of the equation as a fraction of the screen height from the top.");
        _fontPref = c.CreateEntry($"{Name}_Font", "TypeNeat SDF", "DartsEquation: font", "A game TextMeshPro font asset name. The default has the × and ÷ signs; other fonts fall back to x and /.");
        _redOdd = c.CreateEntry($"{Name}_RedOddNumbers", true, "DartsEquation: red odd numbers", "Tints the odd numbers around the Billiard Room dartboard slightly red.");
        FsmHooks.AfterEnter += OnAfterEnter;
    }

    public override void OnSceneLoaded(string sceneName)
    {
        _collider = null;
        _board = null;
        _raw = null;
        _numbers.Clear();
        _numberSeen.Clear();
        _tinted = false;
    }

    private void OnAfterEnter(FsmState state)
    {
        var go = state.Fsm?.GameObject;
        if (go == null) return;
        // Any state entered in a "Billiards" FSM offers its object as a possible dartboard number.
        if (state.Fsm.Name == "Billiards") { SeeNumber(go); return; }
        if (go.name != ColliderName || state.Fsm.Name != "FSM") return;
        // The equation only shows while the collider's FSM is in one of these two states; any
        // other state clears _collider.
        var inStage = state.Name is "Camera Move 2" or "Wait for Exit 2";
        // A different board means a different puzzle.
        if (inStage && _collider != go) { _board = null; _raw = null; }
        _collider = inStage ? go : null;
    }

    /// <summary>
    /// A dartboard number under a "holder" object of the Dartboard System. Only odd numbers
    /// are collected for tinting.
    /// </summary>
    private void SeeNumber(GameObject go)
    {
        // Marked as seen before the checks, so a rejected object is not checked again.
        if (!_numberSeen.Add(go.Pointer)) return;
        var holder = go.transform.parent;
        if (holder == null || holder.parent == null || holder.parent.name != "Dartboard System"
            || !holder.name.EndsWith("holder", StringComparison.Ordinal)) return;
        // The name must parse as an integer; even numbers are skipped.
        if (!int.TryParse(go.name, out var n) || n % 2 == 0) return;
        var r = go.GetComponent<Renderer>();
        if (r == null) return;
        _numbers.Add(r);
        // A number found after tinting was turned on is tinted right away.
        if (_tinted) Tint(r, true);
    }

    /// <summary>
    /// Tints through a property block, so the shared material itself is left untouched.
    /// </summary>
    private void SyncTint()
    {
        var on = Enabled && _redOdd.Value;
        // Renderers are only rewritten when the feature or the preference changes.
        if (on == _tinted) return;
        _tinted = on;
        foreach (var r in _numbers) Tint(r, on);
    }

    private void Tint(Renderer? r, bool on)
    {
        try
        {
            if (r == null) return;
            _block ??= new MaterialPropertyBlock();
            // The renderer's current block is read first, so its other properties are kept.
            r.GetPropertyBlock(_block);
            var m = r.sharedMaterial;
            var c = m != null && m.HasProperty(RampProp) ? m.GetColor(RampProp) : Color.white;
            // Turning the tint off writes the material's own colour into the block rather than
            // removing the property.
            _block.SetColor(RampProp, on ? c * OddTint : c);
            r.SetPropertyBlock(_block);
        }
        catch (Exception e) { Core.Log.Warning($"[{Name}] can't tint a dartboard number: {e.Message}"); }
    }

    // ---- UI --------------------------------------------------------------

    private string _layoutText = "";
    private float _layoutSize, _layoutWidth;
    private int _layoutLines = 1;
    private bool _gaveUp, _menuCheckBroken;
    private int _attempts;
    private float _nextTry;
    private string _shownText = "";

    public override void OnUpdate()
    {
        SyncTint();
        // SyncTint runs even while disabled, so the tint is removed. UpdateText only runs when the
        // other conditions hold.
        var show = Enabled && _collider != null && _collider.activeInHierarchy && !MenuOpen() && UpdateText();
        Sync(show);
    }

    /// <summary>True while one of the game's UI screens is open.</summary>
    private bool MenuOpen()
    {
        // After the first failure the menu check always returns false, so the equation can show
        // over menus.
        if (_menuCheckBroken) return false;
        try { return UIScreen.AnyOpened; }
        catch (Exception e) { _menuCheckBroken = true; Core.Log.Warning($"[{Name}] menu detection failed, disabling it: {e.Message}"); return false; }
    }

    private Il2CppTMPro.TextMeshProUGUI? _tmp;
    private RectTransform? _panel;
    private GameObject? _root;

    private void Sync(bool show)
    {
        if (_tmp == null)
        {
            // A root left without its text is destroyed, and a new one is built.
            if (_root != null) { UnityEngine.Object.Destroy(_root); _root = null; }
            if (!show || _gaveUp || Time.unscaledTime < _nextTry) return;
            // At most one creation attempt per second of unscaled time.
            _nextTry = Time.unscaledTime + 1f;
            if (!TryCreate()) return;
        }
        // Hiding deactivates the root instead of destroying it, so showing it again needs no
        // rebuild.
        if (!show) { if (_root!.activeSelf) _root!.SetActive(false); return; }
        if (!_root!.activeSelf) _root!.SetActive(true);
        // Text is only assigned on change, because TextMeshPro regenerates its mesh on every
        // assignment.
        if (_shownText != _text) { _tmp!.text = _text; _shownText = _text; }

        // The scale is clamped to 0.01–0.2 of the screen height, with a 10 px minimum; 1080 ×
        // 0.045 = 48.6 px.
        var size = Mathf.Max(10f, Screen.height * Mathf.Clamp(_fontScale.Value, 0.01f, 0.2f));
        _tmp!.fontSize = size;
        var hpad = size * 0.6f;
        // Text is measured only when the text or the font size changes.
        if (_layoutText != _text || !Mathf.Approximately(_layoutSize, size))
        {
            _layoutText = _text; _layoutSize = size;
            // The wrapped size gives the width and total height; a single short line's
            // height gives the line pitch, so the number of lines can be counted.
            var wrapped = _tmp!.GetPreferredValues(_text, Screen.width * 0.9f, 0);
            var line = _tmp!.GetPreferredValues("+0", 0, 0).y;
            _layoutWidth = Mathf.Min(wrapped.x, Screen.width * 0.9f);
            // For example, a wrapped height of 100 with a 48 px line gives 2 lines.
            _layoutLines = line > 0 ? Mathf.Max(1, Mathf.RoundToInt(wrapped.y / line)) : 1;
        }
        var width = _layoutWidth;
        // Two lines at 48.6 px give 2 × 46.17 + 14.58 ≈ 106.9 px.
        var height = _layoutLines * size * 0.95f + size * 0.3f;

        // PosY is measured from the top, but the anchor from the bottom, so 0.935 becomes 0.065.
        var a = new Vector2(0.5f, 1f - Mathf.Clamp01(_posY.Value));
        _panel!.anchorMin = a; _panel.anchorMax = a;
        _panel.pivot = new Vector2(0.5f, 0.5f);
        _panel.anchoredPosition = Vector2.zero;
        _panel.sizeDelta = new Vector2(width + 2f * hpad, height);
        var r = _tmp.rectTransform;
        r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
        r.offsetMin = new Vector2(hpad, 0f); r.offsetMax = new Vector2(-hpad, 0f);
    }

    private bool TryCreate()
    {
        var wanted = (_fontPref.Value ?? "").Trim();
        TMP_FontAsset? font = null, fallback = null;
        foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
        {
            if (f == null) continue;
            if (f.name.Equals(wanted, StringComparison.OrdinalIgnoreCase)) { font = f; break; }
            if (f.name == "Versica SDF") fallback = f;
        }
        // The wanted font gets ten attempts, one a second. After that Versica SDF is used, and
        // with neither the feature gives up until restart.
        if (font == null && ++_attempts < 10) return false;
        font ??= fallback;
        if (font == null) { _gaveUp = true; Core.Log.Warning($"[{Name}] font '{wanted}' not found; the equation can't be shown"); return false; }

        _times = font.HasCharacter('×', true, false) ? "×" : "x";
        _divide = font.HasCharacter('÷', true, false) ? "÷" : "/";

        // Cleared so the next UpdateText rebuilds the text with the chosen × and ÷ symbols.
        _raw = null;
        _root = new GameObject("BluePrinceQoL DartsEquation");
        UnityEngine.Object.DontDestroyOnLoad(_root);
        var canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 502;

        var pgo = new GameObject("Panel");
        pgo.transform.SetParent(_root.transform, false);
        _panel = pgo.AddComponent<RectTransform>();
        var img = pgo.AddComponent<Image>();
        img.color = new Color(0.02f, 0.03f, 0.06f, 0.72f);
        // The panel and text don't take clicks, so input reaches the game.
        img.raycastTarget = false;

        var tgo = new GameObject("Text");
        tgo.transform.SetParent(pgo.transform, false);
        _tmp = tgo.AddComponent<Il2CppTMPro.TextMeshProUGUI>();
        _tmp.font = font;
        _tmp.color = new Color(1f, 0.97f, 0.88f, 1f);
        _tmp.fontStyle = Il2CppTMPro.FontStyles.Bold;
        _tmp.textWrappingMode = Il2CppTMPro.TextWrappingModes.Normal;
        _tmp.overflowMode = Il2CppTMPro.TextOverflowModes.Overflow;
        _tmp.alignment = Il2CppTMPro.TextAlignmentOptions.Center;
        _tmp.raycastTarget = false;
        _tmp.richText = true;

        // Null never equals _text, so the first Sync always assigns it.
        _shownText = null!;
        Core.Log.Msg($"[{Name}] using game font '{font.name}'");
        return true;
    }

    // ---- Building the equation -------------------------------------------
    //
    // Dial colours are read from the board's DartsColors once the board is found; the
    // defaults below are used until then or if that fails.

    private string _text = "";
    private string _times = "×", _divide = "÷";
    private string _colAdd = "#76CEE5", _colSub = "#FFF51E", _colMul = "#B47097", _colDiv = "#7E69C5";
    private const string ColCrossed = "#9A9A9A";

    /// <summary>
    /// Finds the board next to the collider, then rebuilds the text whenever the current
    /// stage's RawString changes. False if there is nothing to show.
    /// </summary>
    private bool UpdateText()
    {
        // The board is looked up once per collider; a new collider or a scene load clears it.
        if (_board == null)
        {
            var parent = _collider!.transform.parent;
            var b = parent != null ? parent.Find(BoardPath) : null;
            _board = b != null ? b.GetComponent<Il2Cpp.DartsStageManager>() : null;
            if (_board == null) return false;
            ReadColors();
            // Offers each sibling "holder"'s first child as a number; SeeNumber only keeps it when
            // this parent is named "Dartboard System".
            for (int i = 0; i < parent!.childCount; i++)
            {
                var child = parent.GetChild(i);
                if (child.childCount > 0 && child.name.EndsWith("holder", StringComparison.Ordinal))
                    SeeNumber(child.GetChild(0).gameObject);
            }
        }
        var raw = _board.CurrentStage?.RawString;
        if (string.IsNullOrEmpty(raw)) return false;
        if (raw != _raw)
        {
            _raw = raw;
            // A RawString that fails to build gives empty text, which hides the equation, and is
            // not retried until RawString changes.
            try { _text = Build(raw); }
            catch (Exception e) { _text = ""; Core.Log.Warning($"[{Name}] can't read dart puzzle '{raw}': {e.Message}"); }
        }
        return _text.Length > 0;
    }

    private void ReadColors()
    {
        try
        {
            var colors = _board!.TargetGraphics != null ? _board.TargetGraphics.DartsColors : null;
            if (colors == null) return;
            _colAdd = Hex(colors.Color_Add, _colAdd);
            _colSub = Hex(colors.Color_Subtract, _colSub);
            _colMul = Hex(colors.Color_Multiply, _colMul);
            _colDiv = Hex(colors.Color_Divide, _colDiv);
        }
        catch (Exception e) { Core.Log.Warning($"[{Name}] darts colours not found, using defaults: {e.Message}"); }
    }

    private static string Hex(Il2Cpp.ColorData? d, string fallback)
    {
        // Each channel goes to 0–255, so 0.5 becomes 128, written as 80.
        static int Byte(float v) => Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
        if (d == null) return fallback;
        var c = d.DisplayColor;
        return $"#{Byte(c.r):X2}{Byte(c.g):X2}{Byte(c.b):X2}";
    }

    // ---- The puzzle itself -----------------------------------------------

    private static readonly Regex SectorRe = new(@"^(\d+)([A-Z])(.+)$");

    /// <summary>One parsed sector: its number, ring letter and type.</summary>
    private readonly struct Sector
    {
        public readonly int Number;
        public readonly char Ring;
        public readonly string Type;
        public Sector(int n, char ring, string type)
        { Number = n; Ring = ring; Type = type; }
    }

    /// <summary>
    /// RawString is a start field followed by comma-separated sectors. Sectors are read ring
    /// by ring, in ring order, and turned into rich text.
    /// </summary>
    private string Build(string raw)
    {
        // Trimmed and without empty entries; a start field and at least one sector are needed.
        var parts = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length < 2) return "";

        var start = parts[0];
        // With a short start field, 'B' matches no operator group, so nothing is wrapped, and E
        // adds no shape.
        var wrapGroup = start.Length >= 3 ? start[2] : 'B'; // operator group the bullseye wraps
        var shape = start.Length >= 4 ? start[3..] : "E";   // bullseye shape, E for none

        var marks = new Dictionary<int, string>(); // number -> mark; X = crossed out
        // Sorted, so rings are built in letter order whatever order RawString lists them in.
        var slots = new SortedDictionary<char, List<Sector>>(); // ring -> its sectors

        for (int i = 1; i < parts.Length; i++)
        {
            // A sector is digits, one capital ring letter, then the type: "12CA" is number 12,
            // ring C, type A. A mismatch throws, and UpdateText catches it.
            var m = SectorRe.Match(parts[i]);
            if (!m.Success) throw new FormatException($"sector '{parts[i]}'");
            var ring = m.Groups[2].Value[0];
            var s = new Sector(int.Parse(m.Groups[1].Value), ring, m.Groups[3].Value);
            // Ring E holds marks for numbers rather than terms; a later mark for the same number
            // replaces an earlier one.
            if (ring == 'E') { marks[s.Number] = s.Type; continue; }
            if (!slots.TryGetValue(ring, out var list)) slots[ring] = list = new List<Sector>();
            list.Add(s);
        }

        // After each ring that holds an uncrossed term of the start's operator group, the
        // bullseye shape is wrapped around everything built so far.
        var sb = new StringBuilder();
        var first = true;
        foreach (var list in slots.Values)
        {
            var wrap = false;
            foreach (var s in list)
            {
                var (op, col, g) = Op(s.Type);
                marks.TryGetValue(s.Number, out var mark);
                var num = Number(s.Number, mark);
                // Types 3 and 1 add or subtract a third: number 5 of type 3 becomes "+ 5/3".
                if (s.Type is "3" or "1") num += "/3";
                var term = new StringBuilder();
                // The first term has no spaces around its operator, so "+12" or "0 ×4".
                if (first && g is 'D' or 'M') term.Append("0 "); // a leading × would be a syntax error
                if (!first) term.Append(' ');
                term.Append($"<color={col}>{op}</color>");
                if (!first) term.Append(' ');
                term.Append(num);
                first = false;
                // A crossed-out term loses its colours, is struck through in grey, and never
                // triggers the wrap.
                if (mark == "X") sb.Append($"<color={ColCrossed}><s>").Append(StripColors(term.ToString())).Append("</s></color>");
                else
                {
                    sb.Append(term);
                    if (g == wrapGroup) wrap = true;
                }
            }
            // Wrapped at most once per ring, after all of that ring's terms.
            if (wrap) Bullseye(sb, shape, ColorOf(wrapGroup));
        }
        return sb.ToString();
    }

    private (string op, string color, char group) Op(string type) => type switch
    {
        "A" or "3" => ("+", _colAdd, 'A'),
        "S" or "1" => ("-", _colSub, 'S'),
        "M" => (_times, _colMul, 'M'),
        "D" => (_divide, _colDiv, 'D'),
        _ => ("?", ColCrossed, '?'),
    };

    /// <summary>
    /// Bullseye shape letters and the wrappers they apply, innermost first.
    /// </summary>
    private static readonly Dictionary<string, string[]> Shapes = new()
    {
        ["S"] = ["sq"], ["D"] = ["sq4"], ["V"] = ["rev"], ["O"] = ["r1"], ["T"] = ["r10"], ["H"] = ["r100"],
        ["W"] = ["sq", "rev"], ["Q"] = ["rev", "sq"],
        ["1"] = ["r1", "sq"], ["2"] = ["r10", "sq"], ["3"] = ["r100", "sq"],
        ["4"] = ["rev", "r1"], ["5"] = ["rev", "r10"], ["6"] = ["rev", "r100"],
        ["7"] = ["r1", "rev"], ["8"] = ["r10", "rev"], ["9"] = ["r100", "rev"],
        ["A"] = ["sq", "r1"], ["B"] = ["sq", "r10"], ["C"] = ["sq", "r100"],
    };

    private string ColorOf(char group) => group switch
    {
        'A' => _colAdd, 'S' => _colSub, 'M' => _colMul, 'D' => _colDiv, _ => ColCrossed,
    };

    /// <summary>
    /// W doubles, H halves and V reverses the number; any other unknown mark gets a "?"
    /// superscript.
    /// </summary>
    private string Number(int n, string? mark) => mark switch
    {
        "W" => $"({n}{_times}2)",
        "H" => $"({n}/2)",
        "V" => $"rev({n})",
        "X" or null => n.ToString(),
        _ => $"{n}<sup>?</sup>",
    };

    private static string StripColors(string s) => Regex.Replace(s, @"</?color[^>]*>", "");

    private static void Bullseye(StringBuilder sb, string shape, string color)
    {
        if (shape == "E") return;
        // An unknown shape letter gives one "(...)?" wrapper.
        if (!Shapes.TryGetValue(shape, out var ms)) ms = ["?"];
        foreach (var m in ms)
        {
            var (a, b) = m switch
            {
                "sq" => ("(", ")<sup>2</sup>"),
                "sq4" => ("(", ")<sup>4</sup>"),
                "rev" => ("rev(", ")"),
                "r1" => ("round(", ")"),
                "r10" => ("round<sub>10</sub>(", ")"),
                "r100" => ("round<sub>100</sub>(", ")"),
                _ => ("(", ")<sup>?</sup>"),
            };
            // Inserting at the start wraps everything built so far, including earlier rings'
            // wrappers.
            sb.Insert(0, $"<color={color}>{a}</color>")
              .Append($"<color={color}>{b}</color>");
        }
    }


    private Il2Cpp.DartsStageManager? _board;
    private string? _raw;
    private GameObject? _collider;
}
