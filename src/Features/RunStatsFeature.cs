/*
 * Builds one line of run statistics from PlayMaker FSM variables in the current scene and draws it
 * either as a TextMeshPro label on its own overlay canvas or with IMGUI. Each frame, OnUpdate
 * handles the toggle key and works out visibility. The visibility check resolves game objects and
 * variables lazily, at most once per second. OnUpdate then rebuilds the text on a clamped interval
 * and lets the nested Overlay sync or draw it. OnSceneLoaded drops every cached reference, so the
 * next visible frame resolves again against the new scene. Refresh keeps two strings in step:
 * _text with colour tags for drawing, and _plain without tags for measuring and outlining.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MelonLoader;
using Il2Cpp;
using Il2CppBluePrince.UI;
using Il2CppHutongGames.PlayMaker;
using Il2CppTMPro;
using UnityEngine;

namespace BluePrinceQoL.Features;

/// <summary>
/// A second HUD line showing today's run stats read straight from the game: rooms/45,
/// rooms by colour, rank reached, dead ends, digs, items, new rooms, unexplored doors, steps.
///
/// Everything is read from game FSM variables, never typed in by the player:
/// Global Manager "FSM": "RoomsInHouse", the per-colour counts, dead ends, digs, items, new rooms
/// __SYSTEM/THE DRAFT/PLAN MANAGEMENT: "Blackprints Today" (black rooms) and the door list
/// __SYSTEM/THE GRID/Rank Reached: "Rank Reached"
/// __SYSTEM/HUD/Steps: "STEPS" / "Total Steps Taken Today"
///
/// Toggle key F10 (configurable); shift+key logs diagnostics.
/// </summary>
public class RunStatsFeature : Feature
{
    private const string GlobalManagerName = "Global Manager";
    private const string GmVarSynka = "SYNKA PROJECT";
    private const string GmVarHud = "HUD";
    private const string GmVarPlanManagement = "PLAN MANAGEMENT";
    private const string GmVarGrid = "THE GRID";
    private const string GmVarSteps = "Steps";
    private const string HudFallbackPath = "__SYSTEM/HUD";
    private const string PlanManagementPath = "__SYSTEM/THE DRAFT/PLAN MANAGEMENT";
    private const string GridPath = "__SYSTEM/THE GRID";
    private const string StepsPath = "__SYSTEM/HUD/Steps";
    private const string RankReachedChild = "Rank Reached";
    private const string DoorListChild = "doorlist";
    private const string DraftScreenName = "DRAFT UI";
    private const string RoomTextPath = "Room Text";
    /// <summary>
    /// Only used as the fixed denominator of the "Rooms n/45" part.
    /// </summary>
    private const int HouseSize = 45;
    private const string VRooms = "RoomsInHouse";
    private const string VBlue = "Blue Rooms";
    private const string VGreen = "Green Rooms";
    private const string VBed = "Bedrooms";
    private const string VHall = "Hallways";
    private const string VShop = "Shop Rooms";
    private const string VRed = "Redrooms";
    private const string VDead = "Deadend Count";
    private const string VDigs = "Dig count";
    private const string VItems = "Items Found";
    private const string VNew = "New Rooms Drafted";
    private const string PmVarBlack = "Blackprints Today";
    private const string RankVar = "Rank Reached";
    private const string StepsFsmName = "Steps Manager";
    private const string StepsVar = "STEPS";
    private const string StepsTakenVar = "Total Steps Taken Today";
    private const string DoorLockedVar = "LOCKED";
    private const string ColBlue = "#0093EC";
    private const string ColGreen = "#52B74F";
    private const string ColPurple = "#9A6FCF";
    private const string ColOrange = "#E78F52";
    private const string ColYellow = "#D2BE60";
    private const string ColRed = "#C20F00";
    private const string ColBlack = "#6A6E7B";
    private const string ColWarn = "#FF4A3D";

    /// <summary>
    /// FSM state names in which a listed door counts as unexplored. They are compared ordinally, so
    /// case and spacing must match the game's state names exactly.
    /// </summary>
    private static readonly HashSet<string> OpenDoorStates = new HashSet<string>(StringComparer.Ordinal)
    {
        "Wait", "Hover", "Wait Security", "Lock Check", "Lock Animation", "Locked"
    };

    private MelonPreferences_Entry<string> _toggleKeyPref;
    private MelonPreferences_Entry<string> _align;
    private MelonPreferences_Entry<string> _fontPref;
    private MelonPreferences_Entry<bool> _visiblePref;
    private MelonPreferences_Entry<bool> _hideWithGameHud;
    private MelonPreferences_Entry<bool> _hideInMenus;
    private MelonPreferences_Entry<bool> _showWhileDrafting;
    private MelonPreferences_Entry<float> _posX;
    private MelonPreferences_Entry<float> _posY;
    private MelonPreferences_Entry<float> _fontScale;
    private MelonPreferences_Entry<float> _interval;
    private MelonPreferences_Entry<bool> _showRooms;
    private MelonPreferences_Entry<bool> _showRank;
    private MelonPreferences_Entry<bool> _showColors;
    private MelonPreferences_Entry<bool> _tintColors;
    private MelonPreferences_Entry<bool> _showDeadEnds;
    private MelonPreferences_Entry<bool> _showDigs;
    private MelonPreferences_Entry<bool> _showItems;
    private MelonPreferences_Entry<bool> _showNewRooms;
    private MelonPreferences_Entry<bool> _showDoors;
    private MelonPreferences_Entry<bool> _doorsAntechamber;
    private MelonPreferences_Entry<bool> _showSteps;
    private MelonPreferences_Entry<bool> _stepsOnlyWhenLow;
    private MelonPreferences_Entry<bool> _showStepsTaken;
    private MelonPreferences_Entry<int> _lowSteps;

    /// <summary>
    /// Parsed from _toggleKeyPref in CreatePrefs; stays F10 when the stored name does not parse.
    /// </summary>
    private KeyCode _toggleKey = KeyCode.F10;

    /// <summary>
    /// These references are cached by Resolve and cleared by OnSceneLoaded. A null FsmInt means the
    /// variable was not found, and Refresh then leaves that stat out of the line.
    /// </summary>
    private PlayMakerFSM _gm;
    private GameObject _synkaGo;
    private GameObject _hudGo;
    private Culler _hudCuller;
    private FsmInt _rooms;
    private FsmInt _blue;
    private FsmInt _green;
    private FsmInt _bed;
    private FsmInt _hall;
    private FsmInt _shop;
    private FsmInt _red;
    private FsmInt _dead;
    private FsmInt _digs;
    private FsmInt _items;
    private FsmInt _newRooms;
    private FsmInt _black;
    private FsmInt _rank;
    private FsmInt _steps;
    private FsmInt _stepsTaken;
    private PlayMakerArrayListProxy _doorList;
    /// <summary>
    /// Per-door lookups keyed by GameObject instance ID, filled lazily in CountDoors. The cache is
    /// only emptied on scene load, so entries for destroyed doors stay until then.
    /// </summary>
    private readonly Dictionary<int, DoorInfo> _doors = new Dictionary<int, DoorInfo>();

    /// <summary>
    /// Earliest unscaled time at which ComputeVisible may call Resolve again; reset to 0 on scene
    /// load so the first check resolves at once.
    /// </summary>
    private float _nextResolve;
    private float _nextRefresh;
    private float _sceneLoadedAt;
    private string _sceneName = "";
    /// <summary>
    /// Set once MenuOpen throws. Nothing resets it, so menu detection stays off for the rest of the
    /// session, across scene loads too.
    /// </summary>
    private bool _menuCheckBroken;
    private bool _warnedGm;
    private bool _warnedMissing;
    /// <summary>
    /// Result of this frame's visibility check, forced false when the refreshed text is empty; the
    /// Overlay reads it to show or hide.
    /// </summary>
    private bool _show;
    private string _text = "";
    private string _plain = "";
    /// <summary>
    /// -1 means no door count is available or doors are switched off, so Refresh leaves out the
    /// Doors part.
    /// </summary>
    private int _doorsOpen = -1;
    private int _doorsLocked;
    /// <summary>
    /// TryCreate swaps this to a hyphen form when the chosen font lacks the middle dot; the change
    /// shows from the next Refresh.
    /// </summary>
    private string _sep = "  ·  ";
    private Overlay _overlay;

    /// <summary>
    /// Lookups done once per door: its "FSM" component, its LOCKED bool, and whether any ancestor's
    /// name contains "Antechamber". A door whose Fsm is null is skipped on every count.
    /// </summary>
    private sealed class DoorInfo
    {
        public PlayMakerFSM Fsm;
        public FsmBool Locked;
        public bool InAntechamber;
    }

    public override string Name => "RunStats";
    protected override string Description =>
        "Second HUD line with today's run stats (rooms, rank, colours, dead ends, digs, items, doors, steps).";

    protected override void CreatePrefs()
    {
        var prefs = Core.Prefs;
        _toggleKeyPref = prefs.CreateEntry($"{Name}_ToggleKey", "F10", "RunStats: toggle key",
            "UnityEngine.KeyCode name. Shift+key logs diagnostics.");
        _visiblePref = prefs.CreateEntry($"{Name}_Visible", false, "RunStats: visible",
            "Current show/hide state (toggled by the key). Hidden by default; press the toggle key to show.");
        _posX = prefs.CreateEntry($"{Name}_PosX", 0.5f, "RunStats: X position",
            "Anchor X as a fraction of screen width (0 = left, 1 = right).");
        _posY = prefs.CreateEntry($"{Name}_PosY", 0.05f, "RunStats: Y position",
            "Top of text as a fraction of screen height (0 = top). Default sits under the Hud line.");
        _align = prefs.CreateEntry($"{Name}_Align", "Center", "RunStats: alignment",
            "Left, Center or Right: which edge of the text sits at PosX.");
        _fontScale = prefs.CreateEntry($"{Name}_FontScale", 0.022f, "RunStats: font scale",
            "Font size as a fraction of screen height.");
        _fontPref = prefs.CreateEntry($"{Name}_Font", RoomTextPath, "RunStats: font",
            "'Room Text' = same font and outline as the room name on the game HUD; or a game "
            + "TextMeshPro font asset name; or 'IMGUI' for plain text.");
        _interval = prefs.CreateEntry($"{Name}_UpdateInterval", 0.25f, "RunStats: update interval",
            "Seconds between text refreshes.");
        _hideWithGameHud = prefs.CreateEntry($"{Name}_HideWithGameHud", true, "RunStats: hide when game HUD hidden");
        _hideInMenus = prefs.CreateEntry($"{Name}_HideInMenus", true, "RunStats: hide in menus");
        _showWhileDrafting = prefs.CreateEntry($"{Name}_ShowWhileDrafting", true, "RunStats: show while drafting");

        _showRooms = prefs.CreateEntry($"{Name}_ShowRooms", true, "RunStats: rooms",
            "'Rooms 23/45' (rooms in the house, Entrance Hall and Antechamber included).");
        _showRank = prefs.CreateEntry($"{Name}_ShowRank", true, "RunStats: rank reached",
            "Highest rank entered today (1 = Entrance Hall row, 9 = Antechamber row).");
        _showColors = prefs.CreateEntry($"{Name}_ShowColors", true, "RunStats: room colours",
            "Drafted rooms by colour: B blue, G green, P purple (bedrooms), O orange (hallways), "
            + "Y yellow (shops), R red, K black.");
        _tintColors = prefs.CreateEntry($"{Name}_TintColors", true, "RunStats: tint colour counts",
            "Draw each colour count in the room colour (TextMeshPro only).");
        _showDeadEnds = prefs.CreateEntry($"{Name}_ShowDeadEnds", true, "RunStats: dead ends");
        _showDigs = prefs.CreateEntry($"{Name}_ShowDigs", true, "RunStats: digs");
        _showItems = prefs.CreateEntry($"{Name}_ShowItems", true, "RunStats: items found",
            "Special items (tools, keys like the Silver Key, etc.) picked up or bought today.");
        _showNewRooms = prefs.CreateEntry($"{Name}_ShowNewRooms", false, "RunStats: new rooms",
            "Rooms drafted today for the first time ever.");
        _showDoors = prefs.CreateEntry($"{Name}_ShowDoors", true, "RunStats: unexplored doors",
            "Closed doors that still lead to an empty tile ('(n locked)' counts locked/keycard ones).");
        _doorsAntechamber = prefs.CreateEntry($"{Name}_DoorsIncludeAntechamber", false,
            "RunStats: count Antechamber doors",
            "Also count the Antechamber's own doors (only usable from inside the Antechamber).");
        _showSteps = prefs.CreateEntry($"{Name}_ShowSteps", true, "RunStats: steps");
        _stepsOnlyWhenLow = prefs.CreateEntry($"{Name}_StepsOnlyWhenLow", true, "RunStats: steps only when low",
            "Only show steps at or below the threshold (the game HUD shows them anyway).");
        _lowSteps = prefs.CreateEntry($"{Name}_LowStepsThreshold", 10, "RunStats: low steps threshold",
            "Steps at or below this are highlighted. 0 = no highlight.");
        _showStepsTaken = prefs.CreateEntry($"{Name}_ShowStepsTaken", false, "RunStats: steps taken today");

        // Parsing ignores case, so "f10" works.
        if (!Enum.TryParse(_toggleKeyPref.Value, ignoreCase: true, out _toggleKey))
        {
            Core.Log.Warning($"[RunStats] Unknown toggle key '{_toggleKeyPref.Value}', using F10");
            // TryParse leaves the out value at default on failure, so it has to be set back
            // explicitly; the stored preference text is not changed.
            _toggleKey = KeyCode.F10;
        }
    }

    public override void OnSceneLoaded(string sceneName)
    {
        _sceneName = sceneName ?? "";
        // Resolve uses this time to hold back the missing-manager warning until 30 seconds into
        // the scene.
        _sceneLoadedAt = Time.unscaledTime;
        _nextResolve = 0f;
        _gm = null;
        _synkaGo = _hudGo = null;
        _hudCuller = null;
        // Clearing every variable reference makes ComputeVisible resolve again, instead of reading
        // FSMs that belonged to the previous scene.
        _rooms = _blue = _green = _bed = _hall = _shop = _red = _dead = _digs = _items =
            _newRooms = _black = _rank = _steps = _stepsTaken = null;
        _doorList = null;
        _doors.Clear();
        _show = false;
    }

    public override void OnUpdate()
    {
        // GetKeyDown fires once per press, so holding the key flips visibility only once.
        if (Input.GetKeyDown(_toggleKey))
        {
            // Shift with the key -> diagnostics
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                LogDiagnostics();
            }
            else
            {
                // The toggle is written to the preference and saved at once, so the shown/hidden
                // state persists between sessions.
                _visiblePref.Value = !_visiblePref.Value;
                MelonPreferences.Save();
            }
        }

        _show = ComputeVisible();
        if (_show && Time.unscaledTime >= _nextRefresh)
        {
            // The interval is clamped: 0.01 becomes 0.05 s, and 10 becomes 5 s.
            _nextRefresh = Time.unscaledTime + Mathf.Clamp(_interval.Value, 0.05f, 5f);
            Refresh();
        }
        // When every stat is disabled or missing, the text is empty, and the line is treated as
        // hidden so no empty canvas stays active.
        if (_show && _text.Length == 0) _show = false;

        // The Overlay is created on the first update and kept for the feature's lifetime. Sync
        // runs every frame, even while hidden, so it can deactivate the canvas.
        _overlay ??= new Overlay(this);
        _overlay.Sync();
    }

    /// <summary>
    /// DrawImgui returns at once while a TextMeshPro label exists, so this only draws in the
    /// fallback mode.
    /// </summary>
    public override void OnGUI() => _overlay?.DrawImgui();

    #region Visibility

    /// <summary>Whether the line should show: toggled on, game state resolved and active, HUD shown, no menu open.</summary>
    private bool ComputeVisible()
    {
        // Checking the preference first means no scene lookups happen at all while the line is
        // toggled off.
        if (!_visiblePref.Value) return false;

        // While the manager FSM or the SYNKA PROJECT object is missing, Resolve is retried at most
        // once per second, and the line stays hidden both between retries and after a failed one.
        if (_gm == null || _synkaGo == null)
        {
            if (Time.unscaledTime < _nextResolve) return false;
            _nextResolve = Time.unscaledTime + 1f;
            Resolve();
            if (_gm == null || _synkaGo == null) return false;
        }
        // The line only shows while that object is active in the hierarchy.
        if (!_synkaGo.activeInHierarchy) return false;
        if (_hideWithGameHud.Value && GameHudHidden()) return false;
        if (_hideInMenus.Value && MenuOpen()) return false;
        return true;
    }

    /// <summary>Game HUD inactive or culled.</summary>
    private bool GameHudHidden()
    {
        // With no HUD object resolved, the HUD is treated as shown, so this option cannot hide the
        // line.
        if (_hudGo == null) return false;
        if (!_hudGo.activeInHierarchy) return true;
        return _hudCuller != null && _hudCuller.CullingType == CullingState.True;
    }

    /// <summary>Any UIScreen open; the draft screen doesn't count while showing during drafting.</summary>
    private bool MenuOpen()
    {
        // After one failure, menu detection answers "no menu" so it never hides the line.
        if (_menuCheckBroken) return false;
        try
        {
            if (!UIScreen.AnyOpened) return false;
            // With drafting excluded from the exception, the draft screen counts like any other
            // open screen.
            if (!_showWhileDrafting.Value) return true;
            // Only screens other than the draft UI count as a menu.
            var ui = BluePrinceUIManager.Active;
            var opened = ui != null ? ui.OpenedScreens : null;
            // If the manager's screen list cannot be read, any open screen counts as a menu.
            if (opened == null) return true;
            for (int i = 0; i < opened.Count; i++)
            {
                var s = opened[i];
                // For example, only "DRAFT UI" open returns false and the line stays; "DRAFT UI"
                // plus any other screen returns true.
                if (s != null && s.gameObject.name != DraftScreenName) return true;
            }
            return false;
        }
        catch (Exception e)
        {
            _menuCheckBroken = true;
            Core.Log.Warning("[RunStats] Menu detection failed, disabling it: " + e.Message);
            return false;
        }
    }

    #endregion

    #region Resolve

    private void Resolve()
    {
        // All lookups start from the "FSM" component on "Global Manager"; without it nothing else
        // is resolved this round.
        _gm = GetFsm(GameObject.Find(GlobalManagerName), "FSM");
        if (_gm == null)
        {
            // Logged at most once per session, never in "Main Menu", and only once the scene is
            // more than 30 seconds old, so the repeated retries before that stay silent.
            if (!_warnedGm && _sceneName != "Main Menu" && Time.unscaledTime - _sceneLoadedAt > 30f)
            {
                _warnedGm = true;
                Core.Log.Warning($"[RunStats] '{GlobalManagerName}' FSM not found in scene '{_sceneName}'.");
            }
            return;
        }

        // Each object comes first from a GameObject variable on the manager, then from a lookup by
        // name or path. GameObject.Find only returns active objects, so the SYNKA PROJECT fallback
        // searches inactive ones too.
        _synkaGo = GoVar(_gm, GmVarSynka) ?? FindIncludingInactive(GmVarSynka);
        _hudGo = GoVar(_gm, GmVarHud) ?? GameObject.Find(HudFallbackPath);
        // The Culler on the HUD object lets GameHudHidden treat a culled HUD as hidden.
        _hudCuller = _hudGo != null ? _hudGo.GetComponent<Culler>() : null;

        _rooms = IntVar(_gm, VRooms);
        _blue = IntVar(_gm, VBlue);
        _green = IntVar(_gm, VGreen);
        _bed = IntVar(_gm, VBed);
        _hall = IntVar(_gm, VHall);
        _shop = IntVar(_gm, VShop);
        _red = IntVar(_gm, VRed);
        _dead = IntVar(_gm, VDead);
        _digs = IntVar(_gm, VDigs);
        _items = IntVar(_gm, VItems);
        _newRooms = IntVar(_gm, VNew);

        var pm = GoVar(_gm, GmVarPlanManagement) ?? GameObject.Find(PlanManagementPath);
        // The black-room count lives on the plan management FSM, not on the manager.
        _black = IntVar(GetFsm(pm, "FSM"), PmVarBlack);

        _doorList = null;
        var dt = pm != null ? pm.transform.Find(DoorListChild) : null;
        if (dt != null)
        {
            // Prefer the exact "doorlist" proxy when more than one is stored
            foreach (var proxy in dt.GetComponents<PlayMakerArrayListProxy>())
                if (proxy != null && (proxy.referenceName == DoorListChild || _doorList == null))
                    _doorList = proxy;
        }

        var grid = GoVar(_gm, GmVarGrid) ?? GameObject.Find(GridPath);
        var rankGo = grid != null ? grid.transform.Find(RankReachedChild) : null;
        // Rank is read from the FSM on the "Rank Reached" child of the grid object.
        _rank = IntVar(GetFsm(rankGo != null ? rankGo.gameObject : null, "FSM"), RankVar);

        // Both step counters come from the single "Steps Manager" FSM.
        var stepsFsm = GetFsm(GoVar(_gm, GmVarSteps) ?? GameObject.Find(StepsPath), StepsFsmName);
        _steps = IntVar(stepsFsm, StepsVar);
        _stepsTaken = IntVar(stepsFsm, StepsTakenVar);

        // This report is logged at most once per session, because nothing resets _warnedMissing.
        if (!_warnedMissing)
        {
            var missing = new List<string>();
            if (_synkaGo == null) missing.Add(GmVarSynka);
            if (_rooms == null) missing.Add(VRooms);
            if (_blue == null || _green == null || _bed == null || _hall == null || _shop == null || _red == null)
                missing.Add("colour counts");
            if (_black == null) missing.Add(PmVarBlack);
            if (_dead == null) missing.Add(VDead);
            if (_digs == null) missing.Add(VDigs);
            if (_items == null) missing.Add(VItems);
            if (_rank == null) missing.Add(RankVar);
            if (_steps == null) missing.Add(StepsVar);
            if (_doorList == null) missing.Add(DoorListChild);
            if (missing.Count > 0)
            {
                _warnedMissing = true;
                Core.Log.Warning("[RunStats] not found (those stats are left out): " + string.Join(", ", missing));
            }
        }
    }

    /// <summary>
    /// Returns the first PlayMakerFSM on the object whose FsmName matches exactly, or null for a
    /// null object or no match.
    /// </summary>
    private static PlayMakerFSM GetFsm(GameObject go, string fsmName)
    {
        if (go == null) return null;
        foreach (var f in go.GetComponents<PlayMakerFSM>())
            if (f != null && f.FsmName == fsmName) return f;
        return null;
    }

    /// <summary>
    /// Every variable helper goes through this check, so each returns null for a null FSM or an
    /// unknown name instead of calling the Find methods blindly.
    /// </summary>
    private static bool Has(PlayMakerFSM fsm, string name) =>
        fsm != null && fsm.FsmVariables != null && fsm.FsmVariables.Contains(name);

    private static FsmInt IntVar(PlayMakerFSM fsm, string name) =>
        Has(fsm, name) ? fsm.FsmVariables.FindFsmInt(name) : null;

    private static FsmBool BoolVar(PlayMakerFSM fsm, string name) =>
        Has(fsm, name) ? fsm.FsmVariables.FindFsmBool(name) : null;

    private static GameObject GoVar(PlayMakerFSM fsm, string name)
    {
        if (!Has(fsm, name)) return null;
        var v = fsm.FsmVariables.FindFsmGameObject(name);
        var go = v != null ? v.Value : null;
        // Unity's == treats destroyed objects as null, but ?? does not. Turning them into a real
        // null here lets callers' ?? fallbacks take over.
        return go != null ? go : null;
    }

    private static GameObject FindIncludingInactive(string name)
    {
        // FindObjectsOfTypeAll also returns inactive objects and assets. The scene.IsValid check
        // keeps only objects in a loaded scene, and the first exact name match is returned.
        foreach (var t in Resources.FindObjectsOfTypeAll<Transform>())
        {
            if (t != null && t.name == name && t.gameObject.scene.IsValid())
                return t.gameObject;
        }
        return null;
    }

    #endregion

    #region Refresh

    private static int? Val(FsmInt v) => v == null ? (int?)null : v.Value;

    private void Refresh()
    {
        // Doors are counted before the line is built; switching doors off sets -1, so no stale
        // count is shown.
        if (_showDoors.Value) CountDoors(); else _doorsOpen = -1;

        bool tint = _tintColors.Value;
        var sb = new StringBuilder(160);   // what gets drawn (color tags stripped when not tinting)
        var plain = new StringBuilder(160);// what gets measured/centered, always tag-free

        // The separator goes into both builders together, so the drawn and measured text always
        // have the same parts, for example "Rooms 23/45  ·  Rank 4".
        void Part(string part, string plainPart)
        {
            if (sb.Length > 0) { sb.Append(_sep); plain.Append(_sep); }
            sb.Append(part);
            plain.Append(plainPart);
        }
        void Simple(string s) => Part(s, s);

        if (_showRooms.Value && _rooms != null)
            Simple($"Rooms {_rooms.Value}/{HouseSize}");

        // A rank of 0 or less is left out.
        if (_showRank.Value && _rank != null && _rank.Value > 0)
            Simple($"Rank {_rank.Value}");

        if (_showColors.Value)
        {
            var rich = new StringBuilder(96);
            var flat = new StringBuilder(48);
            // A null count is skipped, and a negative one is shown as 0. With tinting, green 3
            // gives "<color=…>G3</color>" in rich text, and "G3" in flat text either way.
            void Col(string letter, int? n, string hex)
            {
                if (n == null) return;
                if (flat.Length > 0) { rich.Append(' '); flat.Append(' '); }
                int v = Math.Max(0, n.Value);
                if (tint) rich.Append("<color=").Append(hex).Append('>').Append(letter).Append(v).Append("</color>");
                else rich.Append(letter).Append(v);
                flat.Append(letter).Append(v);
            }
            // Blue is shown one higher than the stored count.
            Col("B", _blue != null ? _blue.Value + 1 : (int?)null, ColBlue);
            Col("G", Val(_green), ColGreen);
            Col("P", Val(_bed), ColPurple);
            Col("O", Val(_hall), ColOrange);
            Col("Y", Val(_shop), ColYellow);
            Col("R", Val(_red), ColRed);
            Col("K", Val(_black), ColBlack);
            // The colours part is only added when at least one count was available.
            if (flat.Length > 0) Part(rich.ToString(), flat.ToString());
        }

        if (_showDeadEnds.Value && _dead != null) Simple($"Dead ends {_dead.Value}");
        if (_showDigs.Value && _digs != null) Simple($"Digs {_digs.Value}");
        if (_showItems.Value && _items != null) Simple($"Items {_items.Value}");
        if (_showNewRooms.Value && _newRooms != null) Simple($"New {_newRooms.Value}");

        // For example, 5 counted doors with 2 locked gives "Doors 5 (2 locked)"; with no locked
        // doors it gives just "Doors 5".
        if (_showDoors.Value && _doorsOpen >= 0)
            Simple(_doorsLocked > 0
                ? $"Doors {_doorsOpen} ({_doorsLocked} locked)"
                : $"Doors {_doorsOpen}");

        if (_showStepsTaken.Value && _stepsTaken != null) Simple($"Walked {_stepsTaken.Value}");

        if (_showSteps.Value && _steps != null)
        {
            int v = _steps.Value;
            int low = _lowSteps.Value;
            // With a threshold of 10, 7 steps is low and shows as "Steps 7!" in the warning
            // colour. 25 steps is omitted when only-when-low is on. A threshold of 0 is never low,
            // so with only-when-low on, steps never show.
            bool isLow = low > 0 && v <= low;
            if (isLow || !_stepsOnlyWhenLow.Value)
            {
                string labelPlain = $"Steps {v}";
                if (!isLow) Simple(labelPlain);
                else Part($"<color={ColWarn}>{labelPlain}!</color>", labelPlain + "!");
            }
        }

        // Both strings are replaced together; they are empty when no part was added.
        _text = sb.ToString();
        _plain = plain.ToString();
    }

    /// <summary>
    /// Unexplored doors = doors in the door list whose FSM is in one of the OpenDoorStates.
    /// Those with LOCKED set are also counted as locked. Antechamber doors only when enabled.
    /// </summary>
    private void CountDoors()
    {
        // Resetting first means any early return leaves the count at -1, which hides the Doors
        // part.
        _doorsOpen = -1;
        _doorsLocked = 0;
        var list = _doorList != null ? _doorList._arrayList : null;
        if (list == null) return;

        int count = 0, locked = 0;
        bool includeAnte = _doorsAntechamber.Value;
        int n = list.Count;
        for (int i = 0; i < n; i++)
        {
            var obj = list[i]; // Il2Cpp array list gives Il2CppSystem.Object boxes
            if (obj == null) continue;
            // Entries that are not GameObjects, or that fail the cast, are skipped.
            var go = obj.TryCast<GameObject>();
            if (go == null) continue;
            int id = go.GetInstanceID();
            // The FSM, LOCKED variable and Antechamber flag are looked up once per door, so a door
            // moved under another parent later keeps its first flag.
            if (!_doors.TryGetValue(id, out var info))
            {
                var fsm = GetFsm(go, "FSM");
                info = new DoorInfo
                {
                    Fsm = fsm,
                    Locked = BoolVar(fsm, DoorLockedVar),
                    InAntechamber = HasAncestorNamed(go.transform, "Antechamber"),
                };
                _doors[id] = info;
            }
            if (info.Fsm == null) continue;
            if (info.InAntechamber && !includeAnte) continue;
            var state = info.Fsm.ActiveStateName;
            // The state is read on every refresh, since it changes as doors are opened.
            if (state == null || !OpenDoorStates.Contains(state)) continue;
            count++;
            // Locked doors are only counted among doors already counted as unexplored.
            if (info.Locked != null && info.Locked.Value) locked++;
        }
        _doorsOpen = count;
        _doorsLocked = locked;
    }

    private static bool HasAncestorNamed(Transform t, string part)
    {
        // The search starts at the object itself and matches case-insensitive substrings, so
        // "ANTECHAMBER" and "Antechamber(Clone)" both match.
        for (var p = t; p != null; p = p.parent)
            if (p.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    #endregion

    #region Diagnostics

    private void LogDiagnostics()
    {
        // This reads the cached variables as they are and does not resolve anything.
        string S(FsmInt v) => v == null ? "n/a" : v.Value.ToString();
        var sb = new StringBuilder("[RunStats] diagnostics: ");
        sb.Append($"scene='{_sceneName}' visiblePref={_visiblePref.Value} shown={_show} text='{_plain}' | ");
        sb.Append($"GM={(_gm != null)} synkaActive={(_synkaGo != null && _synkaGo.activeInHierarchy)} ");
        sb.Append($"hudActive={(_hudGo != null ? _hudGo.activeInHierarchy.ToString() : "n/a")} "
            + $"culler={(_hudCuller != null ? _hudCuller.CullingType.ToString() : "n/a")} | ");
        sb.Append($"{VRooms}={S(_rooms)} {VBlue}={S(_blue)} {VGreen}={S(_green)} {VBed}={S(_bed)} {VHall}={S(_hall)} ");
        sb.Append($"{VShop}={S(_shop)} {VRed}={S(_red)} {PmVarBlack}={S(_black)} {VDead}={S(_dead)} {VDigs}={S(_digs)} ");
        sb.Append($"{VItems}={S(_items)} {VNew}={S(_newRooms)} {RankVar}={S(_rank)} {StepsVar}={S(_steps)} {StepsTakenVar}={S(_stepsTaken)} | ");
        try
        {
            var list = _doorList != null ? _doorList._arrayList : null;
            if (list == null)
            {
                sb.Append($"{DoorListChild}=n/a");
            }
            else
            {
                var states = new Dictionary<string, int>();
                int destroyed = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    // A null entry and a failed cast are both tallied as destroyed.
                    var go = list[i]?.TryCast<GameObject>();
                    if (go == null) { destroyed++; continue; }
                    var f = GetFsm(go, "FSM");
                    string s = (f != null ? f.ActiveStateName ?? "null" : "no fsm")
                        + (HasAncestorNamed(go.transform, "Antechamber") ? " (ante)" : "");
                    // Doors are grouped by state name plus an "(ante)" suffix, so three doors in
                    // "Wait" outside the Antechamber appear as "Wait:3".
                    states[s] = states.TryGetValue(s, out var c) ? c + 1 : 1;
                }
                sb.Append($"{DoorListChild}={list.Count} destroyed={destroyed} states=[");
                foreach (var kv in states) sb.Append(kv.Key).Append(':').Append(kv.Value).Append(", ");
                // counted and locked come from the last Refresh, so they can lag behind the states
                // listed here.
                sb.Append($"] counted={_doorsOpen} locked={_doorsLocked}");
            }
        }
        catch (Exception e) { sb.Append("doorlist error: ").Append(e.Message); }
        Core.Log.Msg(sb.ToString());
    }

    #endregion

    #region Overlay

    /// <summary>TextMeshPro line on its own screen-space overlay canvas, or IMGUI fallback.</summary>
    private sealed class Overlay
    {
        private readonly RunStatsFeature _f;
        private GameObject _root;
        private TextMeshProUGUI _tmp;
        private bool _gaveUp;
        private int _attempts;
        private float _nextTry;
        private string _shownText;
        private GUIStyle _style;
        private int _styleFontSize = -1;

        public Overlay(RunStatsFeature f) => _f = f;

        public void Sync()
        {
            if (_tmp == null)
            {
                // When the label is gone, whether never created or destroyed, the root is removed.
                // Creation is only tried while the line is shown, not given up, and at most once
                // per second.
                if (_root != null) { UnityEngine.Object.Destroy(_root); _root = null; }
                if (!_f._show || _gaveUp || Time.unscaledTime < _nextTry) return;
                _nextTry = Time.unscaledTime + 1f;
                if (!TryCreate()) return; // try again next second, or _gaveUp
            }

            // Past this point both _root and _tmp exist, because TryCreate sets them together.
            // Hiding only deactivates the root.
            if (!_f._show) { if (_root.activeSelf) _root.SetActive(false); return; }
            if (!_root.activeSelf) _root.SetActive(true);

            // The text is only assigned when it changed, so TextMeshPro isn't asked to rebuild it
            // every frame.
            if (_shownText != _f._text) { _tmp.text = _f._text; _shownText = _f._text; }

            // For example, a 1080 px screen times 0.022 gives 23.76. The scale is clamped to
            // 0.005–0.2 and the size to at least 8.
            _tmp.fontSize = Mathf.Max(8f, Screen.height * Mathf.Clamp(_f._fontScale.Value, 0.005f, 0.2f));
            float pivotX; TextAlignmentOptions align;
            switch ((_f._align.Value ?? "").Trim().ToLowerInvariant())
            {
                case "left": pivotX = 0f; align = TextAlignmentOptions.TopLeft; break;
                case "right": pivotX = 1f; align = TextAlignmentOptions.TopRight; break;
                default: pivotX = 0.5f; align = TextAlignmentOptions.Top; break;
            }
            _tmp.alignment = align;
            var rt = _tmp.rectTransform;
            // PosY counts from the top while anchors count from the bottom, hence 1 - y; a PosY of
            // 0.05 gives an anchor y of 0.95.
            var pos = new Vector2(Mathf.Clamp01(_f._posX.Value), 1f - Mathf.Clamp01(_f._posY.Value));
            // The pivot's top edge sits on the anchor, and pivotX picks which horizontal edge of
            // the text box lines up with PosX.
            rt.anchorMin = pos; rt.anchorMax = pos; rt.pivot = new Vector2(pivotX, 1f);
            rt.anchoredPosition = Vector2.zero;
            // The box is one screen wide and 1.6 font sizes tall; with no wrapping and overflow
            // allowed, longer text still draws past it.
            rt.sizeDelta = new Vector2(Screen.width, _tmp.fontSize * 1.6f);
        }

        private bool TryCreate()
        {
            string wanted = (_f._fontPref.Value ?? "").Trim();
            if (wanted.Equals("IMGUI", StringComparison.OrdinalIgnoreCase))
            {
                // Choosing "IMGUI" gives up at once, so no canvas is ever built and DrawImgui does
                // the drawing.
                _gaveUp = true; return false;
            }

            TMP_FontAsset font = null;
            Material mat = null;
            var color = new Color(1f, 0.97f, 0.88f, 1f);
            if (wanted.Length == 0 || wanted.Equals(RoomTextPath, StringComparison.OrdinalIgnoreCase))
            {
                // Borrow the room-name sample's settings: font and outline material.
                var rt = _f._hudGo != null ? _f._hudGo.transform.Find(RoomTextPath) : null;
                var sample = rt != null ? rt.GetComponent<TMP_Text>() : null;
                if (sample != null && sample.font != null)
                {
                    font = sample.font; mat = sample.fontSharedMaterial; color = sample.color;
                }
            }
            else
            {
                // Any other name picks the first loaded font asset whose name matches, ignoring
                // case.
                foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                    if (f != null && f.name.Equals(wanted, StringComparison.OrdinalIgnoreCase)) { font = f; break; }
            }

            if (font == null)
            {
                // Attempts happen about once per second and the counter is never reset, so after
                // 30 failures the IMGUI fallback takes over for the rest of the session.
                if (++_attempts >= 30)
                {
                    _gaveUp = true;
                    Core.Log.Warning("[RunStats] font '" + wanted + "' not found; using the plain fallback text");
                }
                return false;
            }

            _root = new GameObject("BluePrinceQoL RunStats");
            // The root survives scene changes, so one canvas is reused across scenes rather than
            // rebuilt.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A screen-space overlay canvas draws above overlay canvases with a lower sorting
            // order.
            canvas.sortingOrder = 501;
            var go = new GameObject("Text");
            go.transform.SetParent(_root.transform, false);
            _tmp = go.AddComponent<TextMeshProUGUI>();
            _tmp.font = font;
            if (mat != null) _tmp.fontSharedMaterial = mat;
            _tmp.color = color;
            _tmp.textWrappingMode = TextWrappingModes.NoWrap;
            _tmp.overflowMode = TextOverflowModes.Overflow;
            _tmp.raycastTarget = false;
            // Rich text must be on for the colour tags in _text to render instead of showing
            // literally.
            _tmp.richText = true;
            // Clearing the cached text forces the next Sync to assign the line to the new label.
            _shownText = null;
            // Fallback fonts are searched, but no character is added, so a font without the middle
            // dot switches the separator from the next Refresh.
            if (!font.HasCharacter('·', true, false)) _f._sep = "  -  ";
            Core.Log.Msg("[RunStats] using game font '" + font.name + "'" + (mat != null ? " with material '" + mat.name + "'" : ""));
            return true;
        }

        public void DrawImgui()
        {
            if (_tmp != null) return; // TextMeshPro is drawing
            if (!_f._show || !_f._visiblePref.Value || _f._plain.Length == 0) return;
            // OnGUI runs for several event types per frame; drawing only on Repaint avoids doing
            // the label work repeatedly.
            if (Event.current.type != EventType.Repaint) return;

            // For example, 1080 × 0.022 = 23.76 rounds to 24, with a minimum of 9. The style is
            // only rebuilt when this pixel size changes.
            int size = Mathf.Max(9, Mathf.RoundToInt(Screen.height * Mathf.Clamp(_f._fontScale.Value, 0.005f, 0.2f)));
            if (_style == null || size != _styleFontSize)
            {
                _style = new GUIStyle(GUI.skin.label)
                {
                    fontSize = size,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.UpperLeft,
                    wordWrap = false,
                    clipping = TextClipping.Overflow,
                    richText = true
                };
                _styleFontSize = size;
            }
            var content = new GUIContent(_f._plain); // measured without the color tags
            var ts = _style.CalcSize(content);
            float w = ts.x, h = ts.y;
            float cx = Screen.width * Mathf.Clamp01(_f._posX.Value);
            float top = Screen.height * Mathf.Clamp01(_f._posY.Value);
            // X is the left edge: at PosX for left, one text width before it for right, and half a
            // width before it for centre.
            float x = (_f._align.Value ?? "").Trim().ToLowerInvariant() switch
            {
                "left" => cx,
                "right" => cx - w,
                _ => cx - w * 0.5f,
            };
            // The clamps keep the text on screen when it fits. On a 1920 px screen, 600 px of
            // centred text at PosX 0.95 would start at 1524 and is pulled back to 1320.
            x = Mathf.Clamp(x, 0f, Mathf.Max(0f, Screen.width - w));
            top = Mathf.Clamp(top, 0f, Mathf.Max(0f, Screen.height - h));

            // The outline offset grows with the font: size 24 gives about 1.71 px, and sizes up to
            // 14 give 1 px. The rect is widened by two offsets.
            float o = Mathf.Max(1f, size / 14f);
            var rect = new Rect(x, top, w + 2f * o, h + 2f * o);
            // Outline: 8 dark copies behind the text
            _style.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            // The outline copies use the tag-free text, so the colour tags in _text cannot tint
            // them.
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    if (dx != 0 || dy != 0)
                        GUI.Label(new Rect(rect.x + dx * o, rect.y + dy * o, rect.width, rect.height),
                            _f._plain, _style);
            _style.normal.textColor = new Color(1f, 0.97f, 0.88f, 1f);
            // The main label draws the tagged text on top, with rich text enabled on the style.
            GUI.Label(rect, _f._text, _style);
        }
    }

    #endregion
}
