/*
 * Shows the in-game day, an optional calendar date and the clock time on screen, read live from
 * PlayMaker variables on the game's manager objects. OnUpdate first runs UpdateState, which
 * handles the toggle key, resolves FSM references again at most once a second while any are
 * missing, applies the hide rules and rebuilds the cached strings only when day, minute or format
 * settings change. SyncTmp then pushes those strings into a TextMeshPro overlay row, which it
 * builds lazily with a one-second retry. While no TMP row exists, OnGUI draws the same cached text
 * with IMGUI. OnSceneLoaded drops every cached game reference, but the overlay canvas survives
 * scene loads.
 */
using System;
using System.Globalization;
using System.Text;
using Il2Cpp;
using Il2CppBluePrince.UI;
using MelonLoader;
using Il2CppHutongGames.PlayMaker;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;
using TMP_Text = Il2CppTMPro.TMP_Text;

namespace BluePrinceQoL.Features
{
    // On-screen in-game day, date and time.
    //
    // Reads the game's own PlayMaker variables: the "Global Manager" FSM holds the
    // day counter and the "SYNKA PROJECT" clock object, whose FSM has TEMP HOUR
    // (hours since 08:00) and SYNKA CLOCK (seconds, = TEMP HOUR * 3600). The
    // displayed time is therefore (8 + TEMP HOUR) h, wrapped into one day.
    //
    // Display modes:
    //   "Room Text" (default): text with the font asset, material and colour of
    //   the game HUD's room-name label, in an overlay row with sun/clock icons.
    //   A game TextMeshPro font asset name (e.g. "VersicaSerif SDF"): the first
    //   TMP_FontAsset found with that name.
    //   "IMGUI": plain IMGUI text with a dark outline.
    // Hiding: the game's HUD object (inactive or culled), open game menus, and
    // inactive/missing variables.
    public class HudFeature : Feature
    {
        public override string Name => "Hud";
        protected override string Description => "On-screen in-game day, date and time.";

        /// <summary>
        /// Names looked up by Resolve. They are matched as written against scene object names, FSM
        /// variable names and FSM component names, so a rename in the game makes the lookup return
        /// null.
        /// </summary>
        private const string GlobalManagerName = "Global Manager";
        private const string PersistentManagerName = "Global Persitent Manager";
        private const string GmVarSynka = "SYNKA PROJECT";
        private const string GmVarDay = "DAY";
        private const string GmVarHud = "HUD";
        private const string GmVarDayFsm = "DAY FSM";
        // Clock variables on the SYNKA PROJECT FSM: TEMP HOUR (hours since 08:00)
        // and SYNKA CLOCK (seconds). Day counters read as 0 are skipped, so
        // readers fall back to the next nonzero one.
        private const string SynkaVarTempHour = "TEMP HOUR";
        private const string SynkaVarClock = "SYNKA CLOCK";
        private const string DayFsmVarDay = "Day";
        private const string PersistentVarDay = "DAY";
        /// <summary>
        /// Hierarchy path for GameObject.Find, used only when the Global Manager has no usable HUD
        /// variable.
        /// </summary>
        private const string HudFallbackPath = "__SYSTEM/HUD";
        /// <summary>
        /// Compared with the GameObject names of open screens in MenuOpen. A screen with exactly
        /// this name does not count as a menu while "show while drafting" is on.
        /// </summary>
        private const string DraftScreenName = "DRAFT UI";
        /// <summary>
        /// Added to TEMP HOUR in UpdateText, so a TEMP HOUR of 0 reads as 08:00.
        /// </summary>
        private const float DayStartHour = 8f;

        /// <summary>
        /// Preference entries created in CreatePrefs. Apart from the toggle key, they are read
        /// again on every frame, so edits take effect without recreating anything.
        /// </summary>
        private MelonPreferences_Entry<string> _toggleKeyPref;
        private MelonPreferences_Entry<bool> _visiblePref;
        private MelonPreferences_Entry<float> _posX;
        private MelonPreferences_Entry<float> _posY;
        private MelonPreferences_Entry<float> _fontScale;
        private MelonPreferences_Entry<string> _align;
        private MelonPreferences_Entry<bool> _use24h;
        private MelonPreferences_Entry<bool> _showDate;
        private MelonPreferences_Entry<bool> _hideWithGameHud;
        private MelonPreferences_Entry<bool> _hideInMenus;
        private MelonPreferences_Entry<bool> _showWhileDrafting;
        private MelonPreferences_Entry<string> _fontPref;
        private MelonPreferences_Entry<bool> _showIcons;
        private MelonPreferences_Entry<float> _iconScale;

        /// <summary>
        /// Only assigned in CreatePrefs, from _toggleKeyPref. Falls back to F8 when the name does
        /// not parse.
        /// </summary>
        private KeyCode _toggleKey = KeyCode.F8;

        // date text cache
        private string _sceneName = "";
        /// <summary>
        /// Combined day and time string. IMGUI draws it, and the TMP Day cell shows it when icons
        /// are off. _dayText and _timeText hold the two halves for the icon row.
        /// </summary>
        private string _text = "";
        /// <summary>
        /// Separator between the day and the date, and between the day and the time. TryCreateTmp
        /// swaps it for a dash when the chosen font lacks the middle dot.
        /// </summary>
        private string _sep = "  ·  ";
        private string _dayText = "";
        private string _timeText = "";
        /// <summary>
        /// Cache keys for UpdateText. Starting at int.MinValue makes the first call rebuild,
        /// because CurrentDay never returns a negative value.
        /// </summary>
        private int _lastDay = int.MinValue;
        private int _lastMinute = int.MinValue;

        /// <summary>
        /// Game references filled by Resolve and cleared by ClearCache. A null _gm or _synkaGo
        /// makes UpdateState try resolving again.
        /// </summary>
        private PlayMakerFSM _gm;
        private GameObject _synkaGo;
        private FsmFloat _tempHour;
        private FsmFloat _synkaClock;
        // day counter candidates, in priority order (GM-owned first)
        private FsmInt _gmDay;
        private FsmInt _dayFsmDay;
        private FsmInt _persistentDay;
        private GameObject _hudGo;
        private Culler _hudCuller;
        /// <summary>
        /// Unscaled time before which Resolve must not run again. This gives one attempt per second
        /// while references are missing.
        /// </summary>
        private float _nextResolve;
        /// <summary>
        /// Used by Resolve to delay the missing-Global-Manager warning until 30 seconds after a
        /// scene load.
        /// </summary>
        private float _sceneLoadedAt;
        /// <summary>
        /// Set after MenuOpen throws. It is never cleared here, so menu hiding stays off for the
        /// rest of the session.
        /// </summary>
        private bool _menuCheckBroken;
        /// <summary>
        /// Limits the full inactive-object sweep for the clock object to once per scene. ClearCache
        /// resets it.
        /// </summary>
        private bool _triedInactiveFind;
        /// <summary>
        /// One-shot warning flags. ClearCache does not reset them, so each warning is logged at
        /// most once per session.
        /// </summary>
        private bool _warnedGm, _warnedSynka, _warnedTime, _warnedDay, _warnedHud;

        // per-frame state
        private bool _show;
        /// <summary>
        /// -1 cannot match a real font size, so the first OnGUI repaint always builds the style.
        /// </summary>
        private int _styleFontSize = -1;
        private GUIStyle _style;
        private Vector2 _textSize;
        /// <summary>
        /// Set by UpdateText and by style rebuilds. OnGUI measures the text again only when it is
        /// set.
        /// </summary>
        private bool _sizeDirty = true;
        private bool _lastDateFlag;
        private bool _last24h;

        // ----- game-font mode (TMP text on an own overlay canvas) -----
        // tmp null && !_tmpGaveUp: a game font was requested but not created yet (retried in
        // OnUpdate; the HUD objects only exist while on the play screen).
        private const string RoomTextPath = "Room Text";
        /// <summary>
        /// Overlay canvas root. It is made DontDestroyOnLoad, so one instance outlives scene
        /// changes while the game references are re-resolved.
        /// </summary>
        private GameObject _tmpRoot;
        private TextMeshProUGUI _tmp;      // day text (in row layout)
        /// <summary>
        /// Set permanently when IMGUI is requested or the font search fails 30 times. From then on
        /// SyncTmp stops trying and OnGUI draws the text.
        /// </summary>
        private bool _tmpGaveUp;           // asked for a font that doesn't exist
        /// <summary>
        /// Counts only the attempts made while the HUD wanted to be shown, at most one per second
        /// because of _tmpNextTry.
        /// </summary>
        private int _tmpAttempts;          // gives up after 30 attempts of "not there yet"
        private float _tmpNextTry;         // creation retry gate
        /// <summary>
        /// Last strings assigned to the two TMP cells. Text is only reassigned when it differs.
        /// TryCreateTmp sets both to null so the first sync always pushes.
        /// </summary>
        private string _tmpShownText;      // last texts pushed to the TMP objects
        private string _timeShownText;
        private TextMeshProUGUI _timeTmp;  // time text (in row layout)
        private RectTransform _rowRect;    // layout row: [sun|] day [ · clock|] time
        private HorizontalLayoutGroup _rowLayout;
        private Image _sunImg;             // icons shown before day and before time
        private Image _clockImg;
        private LayoutElement _sunLayout, _clockLayout, _gapLayout;
        private GameObject _gap;           // day..time spacer (hidden until both parts exist)
        // icons: raw RGBA embedded as resources
        private static Sprite _sunSprite, _clockSprite;

        /// <summary>
        /// Registers every preference under a key made from Name, such as "Hud_ToggleKey". The
        /// toggle key name is then parsed case-insensitively as a KeyCode, so "f8" also works.
        /// </summary>
        protected override void CreatePrefs()
        {
            var prefs = Core.Prefs;
            _toggleKeyPref = prefs.CreateEntry(Name + "_ToggleKey", "F8", "Hud: toggle key", "UnityEngine.KeyCode name. Shift+key logs diagnostics.");
            _visiblePref = prefs.CreateEntry(Name + "_Visible", true, "Hud: visible", "Current show/hide state (toggled by the key).");
            _posX = prefs.CreateEntry(Name + "_PosX", 0.5f, "Hud: X position", "Anchor X as a fraction of screen width (0 = left, 1 = right).");
            _posY = prefs.CreateEntry(Name + "_PosY", 0.012f, "Hud: Y position", "Top of text as a fraction of screen height (0 = top).");
            _align = prefs.CreateEntry(Name + "_Align", "Center", "Hud: alignment", "Left, Center or Right: which edge of the text sits at PosX.");
            _fontScale = prefs.CreateEntry(Name + "_FontScale", 0.03f, "Hud: font scale", "Font size as a fraction of screen height.");
            _use24h = prefs.CreateEntry(Name + "_Use24Hour", false, "Hud: 24-hour clock");
            _showDate = prefs.CreateEntry(Name + "_ShowDate", true, "Hud: show calendar date", "e.g. 'Sat Nov 7' (Day 1 = Nov 7).");
            _hideWithGameHud = prefs.CreateEntry(Name + "_HideWithGameHud", true, "Hud: hide when game HUD hidden", "Hide when the game hides its own steps/gems HUD (cutscenes, documents, end of day).");
            _hideInMenus = prefs.CreateEntry(Name + "_HideInMenus", true, "Hud: hide in menus", "Hide while a game menu/screen is open (pause, shops, documents...).");
            _showWhileDrafting = prefs.CreateEntry(Name + "_ShowWhileDrafting", true, "Hud: show while drafting", "Keep showing while the room draft screen is the only open screen.");
            _fontPref = prefs.CreateEntry(Name + "_Font", RoomTextPath, "Hud: font", "'Room Text' = same font and outline as the room name on the game HUD; or a game TextMeshPro font asset name (e.g. 'VersicaSerif SDF', 'Rank Font', 'Versica SDF outline'); or 'IMGUI' for the plain fallback text.");
            _showIcons = prefs.CreateEntry(Name + "_ShowIcons", true, "Hud: show icons", "Sun before the day, clock before the time (game-font mode only).");
            _iconScale = prefs.CreateEntry(Name + "_IconScale", 1.15f, "Hud: icon size", "Icon size relative to the font size.");
            if (!Enum.TryParse(_toggleKeyPref.Value, true, out _toggleKey))
            {
                Core.Log.Warning("[Hud] Unknown toggle key '" + _toggleKeyPref.Value + "', using F8");
                _toggleKey = KeyCode.F8;
            }
        }

        /// <summary>
        /// A null scene name is stored as "" so later string comparisons and logging need no null
        /// checks. Setting _nextResolve to 0 lets the first update after the load resolve at once.
        /// </summary>
        public override void OnSceneLoaded(string sceneName)
        {
            _sceneName = sceneName ?? "";
            ClearCache();
            _sceneLoadedAt = Time.unscaledTime;
            _nextResolve = 0f;
        }

        /// <summary>
        /// Clears game-side references and the visible flag only. The TMP overlay, the font choice,
        /// the text cache and the warning flags are kept.
        /// </summary>
        private void ClearCache()
        {
            _gm = null;
            _synkaGo = null;
            _tempHour = _synkaClock = null;
            _gmDay = _dayFsmDay = _persistentDay = null;
            _hudGo = null;
            _hudCuller = null;
            _show = false;
            _triedInactiveFind = false;
        }

        /// <summary>
        /// UpdateState must run first, because SyncTmp reads the _show, _dayText and _timeText
        /// values it produces in the same frame.
        /// </summary>
        public override void OnUpdate()
        {
            UpdateState();
            SyncTmp();
        }

        /// <summary>
        /// With Shift held, the toggle key logs diagnostics instead of toggling. Otherwise it flips
        /// the visible preference and saves all MelonPreferences to disk.
        /// </summary>
        private void UpdateState()
        {
            if (Input.GetKeyDown(_toggleKey))
            {
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    LogDiagnostics();
                }
                else
                {
                    _visiblePref.Value = !_visiblePref.Value;
                    MelonPreferences.Save();
                }
            }

            // Reset first, so every early return below leaves the HUD hidden for this frame.
            _show = false;
            if (!_visiblePref.Value) return;

            // (Re)resolve when the objects went missing, at most once a second.
            if (_gm == null || _synkaGo == null)
            {
                // While references are missing, Resolve runs at most once per second of unscaled
                // time, so it keeps working while the game is paused.
                if (Time.unscaledTime < _nextResolve) return;
                _nextResolve = Time.unscaledTime + 1f;
                Resolve();
                if (_gm == null || _synkaGo == null) return;
            }
            // An inactive clock object hides the HUD.
            if (!_synkaGo.activeInHierarchy) return;
            if (_hideWithGameHud.Value && GameHudHidden()) return;
            if (_hideInMenus.Value && MenuOpen()) return;

            // TEMP HOUR wins when present. SYNKA CLOCK is in seconds, so 9000 becomes 2.5 hours,
            // shown as 10:30. NaN, used when neither exists, makes UpdateText leave the time part
            // empty.
            float hoursSince8 = _tempHour != null
                ? _tempHour.Value
                : (_synkaClock != null ? _synkaClock.Value / 3600f : float.NaN);
            int day = CurrentDay();
            UpdateText(day, hoursSince8);
            // Empty when the day is 0 and there is no time, so nothing would be drawn.
            _show = _text.Length > 0;
        }

        // IMGUI drawing (fallback text mode only).
        public override void OnGUI()
        {
            if (_tmp != null) return; // TMP child is handling the text
            if (!_show || !_visiblePref.Value) return;
            if (Event.current.type != EventType.Repaint) return;

            // Font size is the screen height times the clamped scale, with a minimum of 10. At
            // 1080 px and 0.03 that is 32.4, rounded to 32.
            int fontSize = Mathf.Max(10, Mathf.RoundToInt(Screen.height * Mathf.Clamp(_fontScale.Value, 0.005f, 0.2f)));
            // The style is rebuilt only when the computed size changes, for example after a
            // resolution change. Rebuilding marks the cached text size stale.
            if (_style == null || fontSize != _styleFontSize)
            {
                _style = new GUIStyle(GUI.skin.label)
                {
                    fontSize = fontSize,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.UpperLeft,
                    wordWrap = false,
                    clipping = TextClipping.Overflow,
                };
                _styleFontSize = fontSize;
                _sizeDirty = true;
            }
            if (_sizeDirty) { _textSize = _style.CalcSize(new GUIContent(_text)); _sizeDirty = false; }

            float w = _textSize.x;
            float h = _textSize.y;

            float anchorX = Screen.width * Mathf.Clamp01(_posX.Value);
            float y = Screen.height * Mathf.Clamp01(_posY.Value);
            float x;
            // Align chooses which edge of the text sits at the anchor. For Center on a 1920 px
            // screen with PosX 0.5 and a 300 px text, x = 960 − 150 = 810. Unknown values act as
            // Center.
            switch ((_align.Value ?? "").Trim().ToLowerInvariant())
            {
                case "left": x = anchorX; break;
                case "right": x = anchorX - w; break;
                default: x = anchorX - w * 0.5f; break;
            }
            // Clamping keeps the text on screen even when PosX and Align would push it past an
            // edge.
            x = Mathf.Clamp(x, 0f, Mathf.Max(0f, Screen.width - w));
            y = Mathf.Clamp(y, 0f, Mathf.Max(0f, Screen.height - h));
            // Outline thickness scales with the font: 32 / 14 gives about 2.29 px, with a minimum
            // of 1. The rect is widened by twice that so the offset copies are not cut off.
            float o = Mathf.Max(1f, fontSize / 14f);
            var rect = new Rect(x, y, w + o * 2f, h + o * 2f);

            // Eight dark copies are drawn at the diagonal and orthogonal offsets, then the light
            // text on top, which produces the outline.
            _style.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    if (dx != 0 || dy != 0)
                        GUI.Label(new Rect(rect.x + dx * o, rect.y + dy * o, rect.width, rect.height), _text, _style);
            _style.normal.textColor = new Color(1f, 0.97f, 0.88f, 1f);
            GUI.Label(rect, _text, _style);
        }

        // ----- game-font mode ------------------------------------------
        private void SyncTmp()
        {
            // Building is only tried while the HUD wants to be shown, has not given up, and at
            // least a second has passed since the last try.
            if (_tmp == null)
            {
                if (!_show || _tmpGaveUp || Time.unscaledTime < _tmpNextTry) return;
                _tmpNextTry = Time.unscaledTime + 1f;
                if (!TryCreateTmp()) return;
            }

            if (!_show)
            {
                if (_tmpRoot.activeSelf) _tmpRoot.SetActive(false);
                return;
            }

            if (!_tmpRoot.activeSelf) _tmpRoot.SetActive(true);

            // Icon mode needs both sprites. Without them the whole combined text goes into the Day
            // cell and the Time cell is emptied and hidden.
            bool icons = _showIcons.Value && _sunSprite != null && _clockSprite != null;
            string dayPart = icons ? _dayText : _text;
            string timePart = icons ? _timeText : "";
            if (_tmpShownText != dayPart) { _tmp.text = dayPart; _tmpShownText = dayPart; }
            if (_timeShownText != timePart) { _timeTmp.text = timePart; _timeShownText = timePart; }
            // Each cell is hidden when its text is empty. The gap only shows between a non-empty
            // day and a non-empty time.
            SetActive(_sunImg.gameObject, icons && dayPart.Length > 0);
            SetActive(_tmp.gameObject, dayPart.Length > 0);
            SetActive(_gap, icons && dayPart.Length > 0 && timePart.Length > 0);
            SetActive(_clockImg.gameObject, icons && timePart.Length > 0);
            SetActive(_timeTmp.gameObject, timePart.Length > 0);

            // Same size formula as OnGUI, without rounding. With 32.4 px and icon scale 1.15,
            // icons are about 37.3 px, the gap 19.4 px and the spacing 8.1 px.
            float size = Mathf.Max(10f, Screen.height * Mathf.Clamp(_fontScale.Value, 0.005f, 0.2f));
            // Sizes are only written when the font size changes, so icon, gap and spacing sizes
            // are derived only in this branch.
            if (!Mathf.Approximately(size, _tmp.fontSize))
            {
                _tmp.fontSize = size;
                _timeTmp.fontSize = size;
                float iconSide = size * Mathf.Clamp(_iconScale.Value, 0.3f, 3f);
                foreach (var l in new[] { _sunLayout, _clockLayout })
                { l.preferredWidth = iconSide; l.preferredHeight = iconSide; }
                _gapLayout.preferredWidth = size * 0.6f;
                _rowLayout.spacing = size * 0.25f;
            }

            // Row anchored with TMP alignment semantics: PosX/Align is the row edge.
            float pivotX;
            switch ((_align.Value ?? "").Trim().ToLowerInvariant())
            {
                case "left": pivotX = 0f; break;
                case "right": pivotX = 1f; break;
                default: pivotX = 0.5f; break;
            }
            var rect = _rowRect;
            // UI anchors count Y from the bottom while PosY counts from the top, so PosY 0.012
            // becomes an anchor Y of 0.988. The top pivot hangs the row below that point.
            var anchor = new Vector2(Mathf.Clamp01(_posX.Value), 1f - Mathf.Clamp01(_posY.Value));
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = new Vector2(pivotX, 1f);
            rect.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Calls SetActive only on a real change, so unchanged objects are left alone each frame.
        /// </summary>
        private static void SetActive(GameObject go, bool on) { if (go.activeSelf != on) go.SetActive(on); }

        // Creates the overlay row: [sun icon] day [gap] [clock icon] time.
        // Room Text mode takes the font asset, shared material and colour of the
        // game HUD's room-name label; other names pick the first TMP font asset
        // with that name. After 30 failed tries the IMGUI text is used instead.
        private bool TryCreateTmp()
        {
            // An empty name counts as Room Text. "IMGUI" gives up at once, so OnGUI handles the
            // text from the first frame.
            string want = (_fontPref.Value ?? "").Trim();
            if (want.Equals("IMGUI", StringComparison.OrdinalIgnoreCase))
            { _tmpGaveUp = true; return false; }

            TMP_FontAsset font = null;
            Material mat = null;
            Color color = new Color(1f, 0.97f, 0.88f, 1f);
            bool roomText = want.Length == 0 || want.Equals(RoomTextPath, StringComparison.OrdinalIgnoreCase);
            if (roomText)
            {
                // Room Text mode copies from the "Room Text" child of the resolved HUD object.
                // Until Resolve has found the HUD, the font stays null and the attempt counts
                // toward the limit of 30.
                var hudText = _hudGo != null ? _hudGo.transform.Find(RoomTextPath) : null;
                var src = hudText != null ? hudText.GetComponent<TMP_Text>() : null;
                if (src != null && src.font != null)
                {
                    font = src.font;
                    mat = src.fontSharedMaterial;
                    color = src.color;
                }
            }
            else
            {
                // Resources.FindObjectsOfTypeAll also returns loaded assets that are not in any
                // scene. The first case-insensitive name match wins.
                foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    if (f != null && f.name.Equals(want, StringComparison.OrdinalIgnoreCase)) { font = f; break; }
                }
            }
            if (font == null)
            {
                if (++_tmpAttempts >= 30)
                {
                    _tmpGaveUp = true;
                    Core.Log.Warning("[Hud] font '" + want + "' not found; using the plain fallback text");
                }
                return false;
            }

            if (_sunSprite == null) _sunSprite = LoadIcon("sun_icon.rgba");
            if (_clockSprite == null) _clockSprite = LoadIcon("clock_icon.rgba");

            // The overlay canvas uses sortingOrder 500, so it draws above screen-space-overlay
            // canvases with a lower order.
            _tmpRoot = new GameObject("BluePrinceQoL HUD");
            UnityEngine.Object.DontDestroyOnLoad(_tmpRoot);
            var canvas = _tmpRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 500;

            // The row's layout group sizes the children from their preferred sizes, and the
            // ContentSizeFitter shrinks the row to its content. This lets the pivot set in SyncTmp
            // align the row's actual edge. Child order sets the visual order.
            var row = new GameObject("Row");
            row.transform.SetParent(_tmpRoot.transform, false);
            _rowRect = row.AddComponent<RectTransform>();
            _rowLayout = row.AddComponent<HorizontalLayoutGroup>();
            _rowLayout.childAlignment = TextAnchor.MiddleCenter;
            _rowLayout.childControlWidth = true;
            _rowLayout.childControlHeight = true;
            _rowLayout.childForceExpandWidth = false;
            _rowLayout.childForceExpandHeight = false;
            var rowFit = row.AddComponent<ContentSizeFitter>();
            rowFit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            rowFit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _sunImg = MakeIcon(row, "Sun", _sunSprite, out _sunLayout);
            _tmp = MakeText(row, "Day", font, mat, color);
            _gap = new GameObject("Gap");
            _gap.transform.SetParent(row.transform, false);
            _gap.AddComponent<RectTransform>();
            _gapLayout = _gap.AddComponent<LayoutElement>();
            _clockImg = MakeIcon(row, "Clock", _clockSprite, out _clockLayout);
            _timeTmp = MakeText(row, "Time", font, mat, color);
            _tmpShownText = _timeShownText = null;

            // The font may lack '·'; plain dash instead.
            if (!font.HasCharacter('·', true, false)) _sep = "  -  ";
            // Resetting the cache key forces UpdateText to rebuild with the possibly changed
            // separator and push it into the new cells.
            _lastDay = int.MinValue; // refresh the cache into the TMP objects
            Core.Log.Msg("[Hud] using game font '" + font.name + "'"
                + (mat != null ? " with material '" + mat.name + "'" : "")
                + (_sunSprite != null && _clockSprite != null ? ", with icons" : ", icons unavailable"));
            return true;
        }

        // One centred, non-wrapping text cell.
        private static TextMeshProUGUI MakeText(GameObject row, string name, TMP_FontAsset font, Material mat, Color color)
        {
            var go = new GameObject(name);
            go.transform.SetParent(row.transform, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            t.font = font;
            if (mat != null) t.fontSharedMaterial = mat;
            t.color = color;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            t.alignment = TextAlignmentOptions.CenterGeoAligned;
            t.raycastTarget = false;
            t.richText = false;
            return t;
        }

        // Icon cell: aspect-preserving image plus a LayoutElement for its size.
        private static Image MakeIcon(GameObject row, string name, Sprite sprite, out LayoutElement layout)
        {
            var go = new GameObject(name);
            go.transform.SetParent(row.transform, false);
            var img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.preserveAspect = true;
            img.raycastTarget = false;
            layout = go.AddComponent<LayoutElement>();
            return img;
        }

        // Icons are embedded as raw RGBA: a little-endian header (int32 width,
        // int32 height) followed by width*height RGBA bytes.
        private static Sprite LoadIcon(string resource)
        {
            try
            {
                using (var stream = typeof(HudFeature).Assembly.GetManifestResourceStream(resource))
                {
                    if (stream == null) return null;
                    // Stream.Read may return fewer bytes than asked for, so reading loops until
                    // the buffer is full or the stream ends.
                    byte[] data = new byte[stream.Length];
                    int read = 0;
                    while (read < data.Length)
                    {
                        int n = stream.Read(data, read, data.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }
                    int w = BitConverter.ToInt32(data, 0);
                    int h = BitConverter.ToInt32(data, 4);
                    // The payload must hold 4 bytes per pixel after the 8-byte header. A 64×64
                    // icon needs 16392 bytes, and anything shorter or with a non-positive size
                    // yields no icon.
                    if (w <= 0 || h <= 0 || data.Length < 8 + w * h * 4) return null;
                    var pixels = new Color32[w * h];
                    int i = 0;
                    for (int o = 8; i < pixels.Length; i++, o += 4)
                        pixels[i] = new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]);
                    // Created with mipmaps. Apply(true, true) builds them and makes the texture
                    // non-readable, so later pixel reads of it would fail.
                    var tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
                    tex.SetPixels32(pixels);
                    tex.Apply(true, true);
                    tex.filterMode = FilterMode.Trilinear;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.hideFlags = HideFlags.HideAndDontSave; // keep-alive: referenced only from an object
                    var sprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
                    sprite.hideFlags = HideFlags.HideAndDontSave;
                    return sprite;
                }
            }
            catch (Exception e)
            {
                Core.Log.Warning("[Hud] could not load icon '" + resource + "': " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds the day and time strings from the day counter and the hours since 08:00. The
        /// result is cached by day, minute and the two format settings.
        /// </summary>
        private void UpdateText(int day, float hoursSince8)
        {
            int minute = int.MinValue;
            if (!float.IsNaN(hoursSince8) && !float.IsInfinity(hoursSince8))
            {
                // hours since 08:00 -> minutes of day, wrapped into 0..1439
                long total = (((long)Math.Floor(Math.Round((DayStartHour + (double)hoursSince8) * 3600.0) / 60.0)) % 1440 + 1440) % 1440;
                minute = (int)total;
            }

            bool showDate = _showDate.Value;
            bool use24h = _use24h.Value;
            if (day == _lastDay && minute == _lastMinute && showDate == _lastDateFlag && use24h == _last24h) return;
            _lastDay = day;
            _lastMinute = minute;
            _lastDateFlag = showDate;
            _last24h = use24h;

            var sb = new StringBuilder(32);
            // Day 0 means no counter was found, so the day part and the date are left out.
            if (day > 0)
            {
                sb.Append("Day ").Append(day);
                if (showDate)
                    sb.Append(_sep).Append(DayZeroDate.AddDays(day).ToString("ddd MMM d", CultureInfo.InvariantCulture));
            }
            _dayText = sb.ToString();

            sb.Clear();
            if (minute != int.MinValue)
            {
                int hh = minute / 60, mm = minute % 60;
                if (use24h)
                {
                    sb.Append(hh.ToString("00")).Append(':').Append(mm.ToString("00"));
                }
                else
                {
                    // Hour 0 shows as 12 AM and hour 13 as 1 PM. The hour has no leading zero in
                    // 12-hour mode.
                    int mod = hh % 12;
                    sb.Append(mod == 0 ? 12 : mod).Append(':').Append(mm.ToString("00")).Append(hh < 12 ? " AM" : " PM");
                }
            }
            _timeText = sb.ToString();
            _text = _dayText.Length > 0 && _timeText.Length > 0
                ? _dayText + _sep + _timeText
                : _dayText + _timeText;
            // Tells OnGUI to measure the new text again.
            _sizeDirty = true;
        }

        // The day counters, in priority order: Global Manager DAY, DAY FSM's Day,
        // then the persistent manager's DAY. All are skipped while 0.
        private int CurrentDay()
        {
            // A counter that reads 0 is skipped rather than returned, so a later candidate with a
            // real value wins.
            if (_gmDay != null && _gmDay.Value > 0) return _gmDay.Value;
            if (_dayFsmDay != null && _dayFsmDay.Value > 0) return _dayFsmDay.Value;
            if (_persistentDay != null && _persistentDay.Value > 0) return _persistentDay.Value;
            return 0;
        }

        /// <summary>
        /// An unknown HUD never hides the overlay. An inactive HUD always does, and otherwise a
        /// Culler reporting CullingState.True does.
        /// </summary>
        private bool GameHudHidden()
        {
            if (_hudGo == null) return false;
            if (!_hudGo.activeInHierarchy) return true;
            return _hudCuller != null && _hudCuller.CullingType == CullingState.True;
        }

        // "A game menu/screen is open" = UIScreen.AnyOpened. With "show while
        // drafting" on, open screens that are all the draft screen do not count.
        private bool MenuOpen()
        {
            if (_menuCheckBroken) return false;
            try
            {
                // Missing manager or screen list counts as a menu being open. Null entries are
                // ignored, so a list holding only null or draft screens does not.
                if (!UIScreen.AnyOpened) return false;
                if (!_showWhileDrafting.Value) return true;
                var mgr = BluePrinceUIManager.Active;
                var screens = mgr != null ? mgr.OpenedScreens : null;
                if (screens == null) return true;
                for (int i = 0; i < screens.Count; i++)
                {
                    var s = screens[i];
                    if (s == null) continue;
                    if (s.gameObject.name != DraftScreenName) return true;
                }
                return false;
            }
            catch (Exception e)
            {
                // After the first exception this check is switched off for good and reports "no
                // menu", so menus no longer hide the HUD.
                _menuCheckBroken = true;
                Core.Log.Warning("[Hud] Menu detection (UIScreen/BluePrinceUIManager) failed, disabling it: " + e.Message);
                return false;
            }
        }

        // ----- object/FSM resolution ------------------------------------
        private void Resolve()
        {
            GameObject globalManager = GameObject.Find(GlobalManagerName);
            _gm = GetFsm(globalManager, "FSM");
            if (_gm == null)
            {
                // The warning is skipped on the "Main Menu" scene and during the first 30 seconds
                // after a load.
                if (!_warnedGm && _sceneName != "Main Menu" && Time.unscaledTime - _sceneLoadedAt > 30f)
                {
                    // 30s since scene load with no Global Manager.
                    _warnedGm = true;
                    Core.Log.Warning($"[Hud] '{GlobalManagerName}' FSM not found in scene '{_sceneName}'; HUD disabled until it appears.");
                }
                return;
            }

            _synkaGo = GoVar(_gm, GmVarSynka);
            if (_synkaGo == null && !_triedInactiveFind)
            {
                _triedInactiveFind = true;
                // Falls back to a sweep that includes inactive objects, once per scene.
                _synkaGo = FindIncludingInactive(GmVarSynka);
            }
            var synkaFsm = GetFsm(_synkaGo, "FSM");
            if (synkaFsm == null)
            {
                WarnOnce(ref _warnedSynka, "'" + GmVarSynka + "' clock object/FSM not found (Global Manager var '" + GmVarSynka + "').");
                // Clearing the clock object keeps the UpdateState retry going once per second
                // until its FSM appears.
                _synkaGo = null;
            }
            else
            {
                _tempHour = FloatVar(synkaFsm, SynkaVarTempHour);
                _synkaClock = FloatVar(synkaFsm, SynkaVarClock);
                if (_tempHour == null && _synkaClock == null)
                    WarnOnce(ref _warnedTime, "Clock FSM has neither '" + SynkaVarTempHour + "' nor '" + SynkaVarClock + "'; time hidden.");
            }

            _gmDay = IntVar(_gm, GmVarDay);
            // Chained lookups can pass null along, because Has rejects a null FSM and every helper
            // then returns null.
            _dayFsmDay = IntVar(GetFsm(GoVar(_gm, GmVarDayFsm), "FSM"), DayFsmVarDay);
            _persistentDay = IntVar(GetFsm(GameObject.Find(PersistentManagerName), "FSM"), PersistentVarDay);
            if (_gmDay == null)
                WarnOnce(ref _warnedDay, "Global Manager int '" + GmVarDay + "' not found; falling back to " +
                    (_dayFsmDay != null ? "DAY FSM '" + DayFsmVarDay + "'." : _persistentDay != null ? "persistent " + PersistentVarDay + "." : "nothing (day hidden)."));

            _hudGo = GoVar(_gm, GmVarHud);
            // Without a Culler, only the HUD's active state can hide the overlay.
            if (_hudGo == null) _hudGo = GameObject.Find(HudFallbackPath);
            _hudCuller = _hudGo != null ? _hudGo.GetComponent<Culler>() : null;
            if (_hudGo == null || _hudCuller == null)
                WarnOnce(ref _warnedHud, "Game HUD object/Culler not found (Global Manager var '" + GmVarHud + "'); 'hide with game HUD' only partially works.");
        }

        private static void WarnOnce(ref bool flag, string msg)
        {
            if (flag) return;
            flag = true;
            Core.Log.Warning("[Hud] " + msg);
        }

        /// <summary>
        /// Returns the first PlayMakerFSM on the object whose FsmName matches. Every lookup here
        /// asks for the FSM named "FSM".
        /// </summary>
        private static PlayMakerFSM GetFsm(GameObject go, string fsmName)
        {
            if (go == null) return null;
            foreach (var f in go.GetComponents<PlayMakerFSM>())
                if (f != null && f.FsmName == fsmName) return f;
            return null;
        }

        private static bool Has(PlayMakerFSM fsm, string name)
        {
            return fsm != null && fsm.FsmVariables != null && fsm.FsmVariables.Contains(name);
        }

        private static FsmFloat FloatVar(PlayMakerFSM fsm, string name) => Has(fsm, name) ? fsm.FsmVariables.GetFsmFloat(name) : null;
        private static FsmInt IntVar(PlayMakerFSM fsm, string name) => Has(fsm, name) ? fsm.FsmVariables.GetFsmInt(name) : null;

        /// <summary>
        /// Null when the variable is missing or holds no object. Callers treat both the same way.
        /// </summary>
        private static GameObject GoVar(PlayMakerFSM fsm, string name)
        {
            if (!Has(fsm, name)) return null;
            var v = fsm.FsmVariables.GetFsmGameObject(name);
            return v != null ? v.Value : null;
        }

        // Last resort: sweeps every Transform, inactive ones included, and takes
        // the first one with that name that belongs to a scene.
        private static GameObject FindIncludingInactive(string name)
        {
            foreach (var t in Resources.FindObjectsOfTypeAll<Transform>())
            {
                if (t == null || t.name != name) continue;
                // Objects that are only assets have no valid scene, so this check keeps the match
                // to objects that are part of a loaded scene.
                if (t.gameObject.scene.IsValid()) return t.gameObject;
            }
            return null;
        }

        /// <summary>
        /// Writes one log line with the resolved references, the raw clock and day values, the HUD
        /// state and the open screens. The menu part is wrapped so an exception from it appears in
        /// the line instead of stopping the log.
        /// </summary>
        private void LogDiagnostics()
        {
            var sb = new StringBuilder("[Hud] diagnostics: ");
            sb.Append($"scene='{_sceneName}' visiblePref={_visiblePref.Value} shown={_show} text='{_text}' | ");
            sb.Append($"GM={_gm != null} synkaGo={_synkaGo != null} synkaActive={(_synkaGo != null && _synkaGo.activeInHierarchy)} | ");
            sb.Append($"{SynkaVarTempHour}={(_tempHour != null ? _tempHour.Value.ToString("0.000") : "n/a")} ");
            sb.Append($"{SynkaVarClock}={(_synkaClock != null ? _synkaClock.Value.ToString("0.0") : "n/a")} | ");
            sb.Append($"day GM={_gmDay?.Value.ToString() ?? "n/a"} DAYFSM={_dayFsmDay?.Value.ToString() ?? "n/a"} persistent={_persistentDay?.Value.ToString() ?? "n/a"} | ");
            sb.Append($"hudActive={(_hudGo != null ? _hudGo.activeInHierarchy.ToString() : "n/a")} culler={(_hudCuller != null ? _hudCuller.CullingType.ToString() : "n/a")} | ");
            try
            {
                sb.Append($"UIScreen.AnyOpened={UIScreen.AnyOpened} open=[");
                var mgr = BluePrinceUIManager.Active;
                var screens = mgr != null ? mgr.OpenedScreens : null;
                if (screens != null)
                    for (int i = 0; i < screens.Count; i++)
                        sb.Append(screens[i] != null ? screens[i].gameObject.name : "null").Append(i < screens.Count - 1 ? ", " : "");
                sb.Append(']');
            }
            catch (Exception e)
            {
                sb.Append("menu check error: ").Append(e.Message);
            }
            Core.Log.Msg(sb.ToString());
        }

        // Day 0 = 2020-11-06: Day 10 -> Sun Nov 15.
        private static readonly DateTime DayZeroDate = new DateTime(2020, 11, 6);
    }
}
