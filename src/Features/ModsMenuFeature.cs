/*
 * Adds a MODS screen of this mod's options to the game's pause menu Settings list, or to the main
 * menu's Settings list, depending on which scene is loaded. It builds the screen by cloning
 * existing UI: the Accessibility screen becomes a list of pages, the Motion Assist page is copied
 * once per Page, and the Volume row becomes the entry that opens it. Each toggle and slider reads
 * its MelonPreferences entry through Core.Prefs and writes changes back to it. OnSceneLoaded
 * clears every reference into the previous scene, picks the mode and restarts the build schedule.
 * OnUpdate then tries the build at fixed delays and, once a screen exists, runs deferred closes,
 * hides the screen behind the system menu, keeps the pages' values and descriptions current, and
 * writes slider changes to disk after a delay.
 */
using Il2Cpp;
using Il2CppBluePrince.Inputs;
using Il2CppBluePrince.UI;
using Il2CppHutongGames.PlayMaker;
using Il2CppHutongGames.PlayMaker.Actions;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppTMPro;
using MelonLoader;
using UnityEvent = UnityEngine.Events.UnityEvent;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BluePrinceQoL.Features;

/// <summary>
/// A "MODS" entry in the pause menu's Settings list with this mod's options. It
/// opens its own screen, cloned from Accessibility, with one page per group of
/// options.
///
/// The main menu gets the same entry in its Settings list, next to its Volume row.
/// </summary>
public class ModsMenuFeature : Feature
{
    /// <summary>
    /// Used as the prefix in every log line this class writes, including the warnings from Warn and
    /// the value changes from SetBool.
    /// </summary>
    public override string Name => "ModsMenu";

    protected override string Description =>
        "MODS entry in the pause menu's Settings with the mod's options";

    /// <summary>
    /// The cloned screen's object name; TryBuild looks for a child of PAUSE with this name to tell
    /// whether the screen already exists.
    /// </summary>
    private const string ScreenName = "MODS SUBMENU";
    /// <summary>
    /// The pause entry's object name and label, and the page list's title. The main menu entry is
    /// named "MODS Click" instead, and TryBuildMain checks for that name.
    /// </summary>
    private const string EntryName = "MODS";

    /// <summary>
    /// Set from the scene name in OnSceneLoaded. It decides which build OnUpdate tries, and whether
    /// Open and Close take the pause path or the main menu path.
    /// </summary>
    private Mode _mode;

    /// <summary>
    /// OnSceneLoaded clears all of these, since they point into the scene being left. While _screen
    /// is null, OnUpdate does nothing beyond the build attempts.
    /// </summary>
    private GameObject? _screen;     // the MODS submenu panel
    private GameObject? _entry;      // the Settings-screen row
    private GameObject? _settings;   // the screen the entry lives on
    private GameObject? _systemMenu; // our screen hides while this one shows
    private TMP_Text? _entryText;    // the entry's label

    // Vertical space between rows, by the kinds of the rows above and below.
    private const float ToggleSpacing = 0.89f;
    /// <summary>
    /// Used in BuildPage. Between two sliders y drops by 1.38, between two toggles by 0.89, and by
    /// 1.07 when a slider and a toggle meet. For example, rows slider, toggle, toggle sit 0.96,
    /// 2.03 and 2.92 below the starting height.
    /// </summary>
    private const float SliderSpacing = 1.38f;
    private const float MixedSpacing = 1.07f;
    // Pages that open with a slider go this much lower, so its handle isn't drawn
    // on top of the sub-menu's title.
    private const float SliderStartDrop = 0.96f;

    // A slider change is written to disk this long after the last change.
    private const float SaveDelay = 0.5f;

    // The page list: its title's growth, how far it moves down and how much
    // closer its buttons sit.
    private const float TitleScale = 1.5f;
    /// <summary>
    /// ListDrop is subtracted from the page list's local y. ListSpacingScale multiplies the
    /// column's spacing, so a spacing of 1 would become 0.85.
    /// </summary>
    private const float ListDrop = 0.35f;
    private const float ListSpacingScale = 0.85f;

    /// <summary>
    /// Shared by the ANIMATIONS and ROOMS pages, whose rows are all 1-based speed sliders.
    /// </summary>
    private const string SpeedIntro = "Speed multipliers. 1.0 is the game's normal speed.";

    // The pause menu entry's resting and focused colours.
    private static readonly Color EntryNormal = new(0.851f, 0.851f, 0.851f, 1f);
    /// <summary>
    /// Open sets the label back to EntryNormal before hiding Settings, so the row doesn't keep its
    /// focus colour while our screen is up.
    /// </summary>
    private static readonly Color EntryHover = new(0.412f, 0.796f, 1f, 1f);
    // The main menu entry's focused colour.
    private static readonly Color MainHover = new(0.764f, 0.764f, 0.764f, 1f);

    /// <summary>
    /// Wraps a managed Action in a new UnityEvent with one listener. The selectables' OnSelect,
    /// OnDeselect and OnUse, and the page list selector's OnClose, are assigned events built this
    /// way.
    /// </summary>
    private static UnityEvent Event(Action action)
    {
        UnityEvent evt = new();
        evt.AddListener(action);
        return evt;
    }

    /// <summary>
    /// A toggle row. Min, Max and Step stay 0 and Format keeps its default, none of which toggles
    /// read.
    /// </summary>
    private static Option Check(string label, string pref, string description) =>
        new() { Label = label, Pref = pref, Description = description };

    /// <summary>
    /// A speed slider from 1 to max in steps of 0.5, shown with Option's default one decimal. With
    /// max 6 the positions are 1.0, 1.5 and so on up to 6.0, eleven in all.
    /// </summary>
    private static Option Speed(string label, string pref, string description, float max = 10f) => new()
    {
        Label = label, Pref = pref, Description = description,
        IsSlider = true, Min = 1f, Max = max, Step = 0.5f,
    };

    /// <summary>
    /// The list is kept for the life of the feature and rebuilt into UI on each scene. Its order
    /// gives the order of the page buttons, and each page's Options order gives its rows from top
    /// to bottom. A Pref that GetEntry doesn't find reads as off or as Min, and changes to it are
    /// dropped.
    /// </summary>
    private readonly List<Page> _pages = new()
    {
        new()
        {
            // The title is shown on the page and on its button, and is used in the object names
            // "MODS DISPLAY" and "BUTTON - DISPLAY".
            Title = "DISPLAY",
            Intro = "What the mod shows on screen.",
            Options = new()
            {
                Check("Clock HUD", "Hud_Visible",
                    "Shows the in-game day, date and time at the top of the screen. F8 also shows or hides it."),
                Check("24-hour clock", "Hud_Use24Hour",
                    "Shows the time as 14:30 instead of 2:30 PM."),
                Check("Calendar date", "Hud_ShowDate",
                    "Shows the date next to the day, for example Sat Nov 7."),
                Check("Run stats", "RunStats_Visible",
                    "Adds a line under the clock with today's rooms, rank, colours, dead ends, digs, items and doors. F10 also shows or hides it."),
                Check("Keep crosshair", "CursorGuard_Enabled",
                    "Keeps the crosshair visible while an object animates and you can still move, for example while a Parlor box's key turns."),
                Check("Dart equation", "DartsEquation_Enabled",
                    "Shows the Billiard Room dartboard puzzle as an equation at the bottom of the screen, with each sign in the colour of its sectors. The board's odd numbers turn slightly red."),
            },
        },
        new()
        {
            Title = "SKIPS",
            Intro = "Animations and screens the mod skips.",
            Options = new()
            {
                Check("Boot logos", "BootSkip_Enabled",
                    "Skips the Dogubomb and Raw Fury logos when the game starts. Takes effect the next time you start the game."),
                Check("Day intro", "IntroSkip_Enabled",
                    "Skips the camera glide at the start of each day, so you start at the gate straight away."),
                Check("Pickup cards", "PickupSkip_Enabled",
                    "Skips item pickup animations and the You Found and You Bought cards. Items are granted as normal. F9 unfreezes you if you ever get stuck."),
                Check("Click unlock", "ClickUnlock_Enabled",
                    "Lets you click again right after pickups, menus and doors instead of waiting about a second."),
            },
        },
        new()
        {
            Title = "ANIMATIONS",
            Intro = SpeedIntro,
            Options = new()
            {
                Speed("Camera zoom", "CameraZoom_Speed",
                    "Zooming in and out of terminals, wall safes, letter locks, the Dining Room plate and the Utility Closet fuse box. Also the safe door opening after the right code.", 10f),
                Speed("Door keys", "DoorKeySpeed_Speed",
                    "The key animation when you unlock a door. You still spend the key only once.", 10f),
                Speed("Digging", "DigSpeed_Speed",
                    "The fade to black when you dig.", 10f),
            },
        },
        new()
        {
            Title = "ROOMS",
            Intro = SpeedIntro,
            Options = new()
            {
                Speed("Secret Garden", "SecretGarden_Speed",
                    "Turning the cranks in the Secret Garden.", 10f),
                Speed("Rotunda", "Rotunda_Speed",
                    "The Rotunda turning. Its sound fades out as the room stops.", 10f),
                Speed("Elevators", "ElevatorSpeed_Speed",
                    "Elevator rides in the Boiler Room, the Chamber of Mirrors, the Foundation and on the cliff.", 6f),
            },
        },
        new()
        {
            Title = "MOVEMENT",
            Intro = "Walking and running speed. 1.00 is the game's normal speed.",
            Options = new()
            {
                new()
                {
                    // Walk and run use steps of 0.05 and show two decimals through F2. SetFloat
                    // snaps input to the step: 1.234 / 0.05 = 24.68, which rounds to 25, giving
                    // 1.25.
                    Label = "Walk speed", Pref = "MoveSpeed_WalkMultiplier",
                    IsSlider = true, Min = 0.50f, Max = 3f, Step = 0.05f, Format = "F2",
                    Description = "Speed while you hold the stroll key. Step costs don't change.",
                },
                new()
                {
                    Label = "Run speed", Pref = "MoveSpeed_RunMultiplier",
                    IsSlider = true, Min = 0.50f, Max = 3f, Step = 0.05f, Format = "F2",
                    Description = "Your normal speed, including running shoes. Step costs don't change.",
                },
                Speed("Stairs warps", "StairsWarp_Speed",
                    "The black screen when you use Stairs Skip (Settings > Accessibility > Motion Assist). 1.0 is the game's normal speed.", 10f),
            },
        },
        new()
        {
            Title = "END OF DAY",
            Intro = "The fades and diary between one day and the next.",
            Options = new()
            {
                Speed("Speed", "EndOfDay_Speed",
                    "How many times faster the end-of-day fades and diary run. 1.0 is the game's normal speed. Save & Continue still waits for you.", 10f),
                Check("Stats all at once", "EndOfDay_StatsAllAtOnce",
                    "The diary's stat rows appear together instead of one after another."),
                Check("Morning fade", "EndOfDay_MorningFade",
                    "Also shortens the fade at the start of the next day."),
            },
        },
        new()
        {
            Title = "CUTSCENES",
            Intro = "Story scenes and longer animations.",
            Options = new()
            {
                Speed("Workshop", "Workshop_Speed",
                    "The black screen while an item is assembled at the Workshop table. 1.0 is the game's normal speed.", 10f),
                Speed("Office safe", "OfficeCompartment_Speed",
                    "The bust in the Office rising to reveal the safe. 1.0 is the game's normal speed.", 10f),
                Check("Security scene", "SecurityVideo_Enabled",
                    "Skips the scene that plays the first time you enter the Security room. It only plays once per save."),
                Check("Skip Dare poem", "DareGameOver_AutoSkip",
                    "Always skips the poem in the Dare mode Game Over scene. Without this, press Space, Enter, Esc or click to skip it."),
            },
        },
        new()
        {
            Title = "TERMINALS",
            Intro = "Text and keyboard controls on computer terminals.",
            Options = new()
            {
                Check("Instant text", "Terminal_InstantText",
                    "Terminal text appears at once instead of being typed out."),
                Check("Number keys", "Terminal_NumberKeys",
                    "Keys 1 to 9 pick a menu option."),
                Check("Option numbers", "Terminal_ShowNumbers",
                    "Shows 1., 2., 3. in front of menu options."),
                Check("Back keys", "Terminal_BackKeys",
                    "Esc and Backspace go back one screen."),
                Check("Esc closes", "Terminal_EscapeClosesTerminal",
                    "Esc on a terminal's start screen closes the terminal."),
            },
        },
    };

    /// <summary>
    /// Runs for every scene. It writes any pending slider change, forgets the previous scene's
    /// objects and arms the build schedule for the pause or main menu scene.
    /// </summary>
    public override void OnSceneLoaded(string sceneName)
    {
        // A pending slider save is written before the scene changes.
        if (_saveAt >= 0f)
        {
            // Cleared before the save, so OnUpdate doesn't write the same change a second time.
            _saveAt = -1f;
            MelonPreferences.Save();
        }

        // Fields that point into the old scene are cleared. Resetting _mainCloseAt also drops a
        // main menu close that was still waiting for its fade.
        _screen = _entry = _settings = _systemMenu = null;
        _mainCam = _overlayCam = _lines = _settingsLine = null;
        _lineText = null;
        _mainCloseAt = -1f;
        // Only these two scene names get a mode. Any other scene gets None, which leaves _try at
        // -1, so no build is tried.
        _mode = sceneName switch
        {
            "Mount Holly Estate" => Mode.Pause,
            "Main Menu" => Mode.Main,
            _ => Mode.None,
        };

        // The pages point into the old scene's objects, so they start over.
        foreach (var p in _pages) { p.Submenu = null; p.Selector = null; p.DescriptionText = null; p.WasOpen = false; }
        // Drops a pause close that was waiting for the next frame, since its screen belonged to
        // the old scene.
        _closeFrame = -1;
        // 0 starts BuildTries at its first delay.
        _try = _mode == Mode.None ? -1 : 0;
        // Unscaled time, so the build delays keep running even if the game's time scale is 0.
        _sceneAt = Time.unscaledTime;
    }

    /// <summary>
    /// Runs once per frame, in this order: a build attempt, pending closes, hiding behind the
    /// system menu, page updates and the delayed save.
    /// </summary>
    public override void OnUpdate()
    {
        // At most one try runs per frame. If the first frame after 1 s comes at 3.5 s, try 0 runs
        // then, and try 1 runs on the next frame because 3.5 ≥ 3.
        if (_try >= 0 && _try < BuildTries.Length && Time.unscaledTime - _sceneAt >= BuildTries[_try])
        {
            // Computed before the increment. When the 10 s try, index 3, is running, last is true,
            // so its failure is reported.
            bool last = _try == BuildTries.Length - 1;
            // Advanced before the build. Once the menu objects are found, the build sets _try to
            // BuildTries.Length, which stops further tries whether or not building succeeds.
            _try++;
            if (_mode == Mode.Pause) { TryBuild(last); }
            else if (_mode == Mode.Main) { TryBuildMain(last); }
        }

        if (_screen == null) { return; }

        // Second half of a main menu close. CloseMain requested the black fade MainCloseDelay
        // seconds earlier.
        if (_mainCloseAt >= 0f && Time.unscaledTime >= _mainCloseAt)
        {
            _mainCloseAt = -1f;
            FinishMainClose();
        }

        // Second half of a pause close: on the frame after Back, our screen is swapped back for
        // the Settings list.
        if (_closeFrame >= 0 && Time.frameCount >= _closeFrame)
        {
            _closeFrame = -1;
            _screen.SetActive(false);
            if (_settings != null) { _settings.SetActive(true); }
        }

        // Only in the pause menu, and checked every frame, so our screen can never be visible at
        // the same time as the system menu.
        if (_mode == Mode.Pause && _screen.activeSelf && _systemMenu != null && _systemMenu.activeInHierarchy)
        {
            _screen.SetActive(false);
        }

        // Every page is polled, whether or not it is showing. UpdatePage returns early for pages
        // that aren't built or aren't open.
        foreach (Page p in _pages) { UpdatePage(p); }

        // Each SetFloat pushes _saveAt forward, so dragging a slider through many values writes
        // the file once, 0.5 s after the last change.
        if (_saveAt >= 0f && Time.unscaledTime >= _saveAt)
        {
            _saveAt = -1f;
            MelonPreferences.Save();
        }
    }

    /// <summary>
    /// Reloads a page's values when it opens and shows the focused option's
    /// description.
    /// </summary>
    private void UpdatePage(Page p)
    {
        // Selector is set by BuildPage and cleared on every scene load, so pages that weren't
        // built this scene are skipped.
        if (p.Selector == null) { return; }

        bool open = p.Selector.gameObject.activeInHierarchy;
        // Values are read from the preferences each time the page goes from hidden to shown, so
        // the rows match the stored entries even if those changed while the page was hidden.
        if (open && !p.WasOpen) { RefreshValues(p); }
        p.WasOpen = open;
        if (!open || p.DescriptionText == null) { return; }

        // Each option's row is matched to the focused selectable by native Pointer rather than by
        // reference, since two managed wrappers can stand for the same game object.
        ControllerSelectable? current = p.Selector.CurrentSelection;
        // Stays empty when nothing is focused or the focus is on something that isn't one of the
        // page's rows, which clears the panel.
        string text = "";
        if (current != null)
        {
            foreach (Option option in p.Options)
            {
                if (option.Selectable != null && option.Selectable.Pointer == current.Pointer)
                {
                    text = option.Description;
                    break;
                }
            }
        }
        // Assigned only when it differs, so the text isn't set again on every frame.
        if (p.DescriptionText.text != text) { p.DescriptionText.text = text; }
    }

    /// <summary>
    /// Puts the stored preference values into the page's rows. Only rows that were built are
    /// touched, since only they have a Toggle or a Slider.
    /// </summary>
    private static void RefreshValues(Page p)
    {
        foreach (Option option in p.Options)
        {
            if (option.Toggle != null)
            {
                bool on = GetBool(option);
                // Written only when it differs. RefreshUI then redraws the row to match the flag
                // that was set directly.
                if (option.Toggle._isOn != on)
                {
                    option.Toggle._isOn = on;
                    option.Toggle.RefreshUI();
                }
            }
            else if (option.Slider != null)
            {
                float value = GetFloat(option);
                // The slider's last value and current value are set to the same number, as in
                // BuildPage.
                option.Slider._lastValue = value;
                option.Slider.Value = value;
            }
        }
    }

    /// <summary>
    /// A missing entry reads as off.
    /// </summary>
    private static bool GetBool(Option o)
    {
        MelonPreferences_Entry<bool>? entry = Core.Prefs.GetEntry<bool>(o.Pref);
        return entry != null && entry.Value;
    }

    /// <summary>
    /// Unlike sliders, a toggle change is written to disk at once. A missing entry or an unchanged
    /// value does nothing, including no log line.
    /// </summary>
    private void SetBool(Option o, bool on)
    {
        MelonPreferences_Entry<bool>? entry = Core.Prefs.GetEntry<bool>(o.Pref);
        if (entry == null) { return; }
        if (entry.Value == on) { return; }

        entry.Value = on;
        MelonPreferences.Save();
        Core.Log.Msg($"[{Name}] {o.Pref} = {on}");
    }

    /// <summary>
    /// A missing entry or NaN gives Min, and anything else is clamped into range. A stored 12 on a
    /// 1 to 10 slider shows as 10. The stored value itself isn't changed here.
    /// </summary>
    private static float GetFloat(Option o)
    {
        MelonPreferences_Entry<float>? entry = Core.Prefs.GetEntry<float>(o.Pref);
        float value = entry != null ? entry.Value : o.Min;
        return float.IsNaN(value) ? o.Min : Mathf.Clamp(value, o.Min, o.Max);
    }

    /// <summary>
    /// Called by the slider's change delegate. It snaps the raw value to the option's grid and
    /// stores it, and leaves the disk write to OnUpdate.
    /// </summary>
    private void SetFloat(Option o, float raw)
    {
        MelonPreferences_Entry<float>? entry = Core.Prefs.GetEntry<float>(o.Pref);
        if (entry == null || float.IsNaN(raw)) { return; }

        // Snaps to the nearest step, then clamps. For raw 2.74 with step 0.5: 2.74 / 0.5 = 5.48,
        // which rounds to 5, times 0.5 gives 2.5, which is within 1 to 10.
        float value = Mathf.Clamp(Mathf.Round(raw / o.Step) * o.Step, o.Min, o.Max);
        // Rounding to two decimals removes float error left by the multiplication, such as 25 ×
        // 0.05 not coming out exactly 1.25.
        value = (float)Math.Round(value, 2);
        // A value that lands on the stored one schedules no save.
        if (Mathf.Approximately(entry.Value, value)) { return; }

        entry.Value = value;
        // The entry is updated now, but the file is written SaveDelay seconds after the last
        // change.
        _saveAt = Time.unscaledTime + SaveDelay;
    }

    /// <summary>
    /// Used by the entry's OnUse in both menus. The main menu has its own opening steps, with sound
    /// and camera handling.
    /// </summary>
    private void Open()
    {
        if (_mode == Mode.Main)
        {
            OpenMain();
            return;
        }
        // Nothing happens before the pause build has succeeded.
        if (_screen == null || _settings == null) { return; }

        if (_entryText != null) { _entryText.color = EntryNormal; }
        _screen.SetActive(true);
        _settings.SetActive(false);
    }

    /// <summary>
    /// Used for the page list's OnClose. In the pause menu the swap back to Settings happens one
    /// frame later in OnUpdate, not inside the selector's close callback.
    /// </summary>
    private void Close()
    {
        if (_mode == Mode.Main)
        {
            CloseMain();
            return;
        }
        _closeFrame = Time.frameCount + 1;
    }

    // Seconds after the scene load at which the build is tried; the last try
    // warns if it fails.
    private static readonly float[] BuildTries = { 1f, 3f, 6f, 10f };

    /// <summary>
    /// When FinishMainClose is due, or -1. A value ≥ 0 also makes CloseMain ignore further Back
    /// presses until the close is done.
    /// </summary>
    private float _mainCloseAt = -1f;

    // The next entry of BuildTries, or -1 when no build is pending.
    private int _try = -1;

    // The pause menu's screen closes on the frame after Back.
    private int _closeFrame = -1;

    // When a pending slider change is written to disk, or -1.
    private float _saveAt = -1f;

    // The main menu's screen closes after its black fade.
    private const float MainCloseDelay = 0.6f;

    // The main menu entry's font size, resting and focused.
    private const float MainFont = 2.5f;
    /// <summary>
    /// On focus the main menu label grows from 2.5 to 2.8 and takes MainHover.
    /// </summary>
    private const float MainHoverFont = 2.8f;

    /// <summary>
    /// Volumes passed to PlayClipAtPoint. The hover sound plays at one tenth of the click's volume.
    /// </summary>
    private const float HoverVolume = 0.015f;
    private const float ClickVolume = 0.15f;
    private GameObject? _mainCam;    // Main Camera: tagged during our screen so the UI cursor exists
    private GameObject? _overlayCam; // UI OVERLAY CAM: holds the layout and our screen

    // Parts of the main menu that are brought back when our screen closes.
    private GameObject? _lines;
    /// <summary>
    /// Like _lines, it is activated again by FinishMainClose only if it was found.
    /// </summary>
    private GameObject? _settingsLine;

    private TMP_Text? _lineText; // the main menu's Lines text, restored on close
    /// <summary>
    /// The Lines text as it was when OpenMain ran. FinishMainClose writes it back.
    /// </summary>
    private string? _lineValue;

    /// <summary>
    /// The main menu label's resting colour, read from the cloned Volume row's text before any
    /// focus changes it.
    /// </summary>
    private Color _mainNormal;
    /// <summary>
    /// Filled by FindSounds, which keeps the first clip it finds of each kind. Play does nothing
    /// while a clip is null.
    /// </summary>
    private AudioClip? _hoverClip;
    private AudioClip? _clickClip;
    /// <summary>
    /// Time of the last scene load, the zero point for BuildTries.
    /// </summary>
    private float _sceneAt;
    /// <summary>
    /// Set by the first Warn call and never cleared here, so at most one warning of this kind is
    /// logged by this instance.
    /// </summary>
    private bool _warned;

    /// <summary>
    /// Opens the screen from the main menu. A use while the screen is already active is ignored, so
    /// the click sound doesn't play twice.
    /// </summary>
    private void OpenMain()
    {
        if (_screen == null || _settings == null || _screen.activeSelf) { return; }

        Play(_clickClip, ClickVolume);
        // The label goes back to its resting look, since the screen replaces the list while the
        // entry still has focus.
        if (_entryText != null)
        {
            _entryText!.color = _mainNormal;
            _entryText!.fontSize = MainFont;
        }

        if (_lineText != null) { _lineValue = _lineText.text; }
        _settings.SetActive(false);           // the rest of the layout
        // Moves the MainCamera tag from Main Camera to UI OVERLAY CAM before showing the screen.
        // Camera.main finds cameras by this tag.
        SetMainCamera(_overlayCam, _mainCam); // the UI cursor exists for our screen
        _screen.SetActive(true);
    }

    /// <summary>
    /// Starts the main menu close. The screen stays up during the fade, and FinishMainClose undoes
    /// OpenMain once MainCloseDelay has passed.
    /// </summary>
    private void CloseMain()
    {
        if (_screen == null || _mainCloseAt >= 0f) { return; }

        // Fades to black; FinishMainClose switches back once it's done.
        try
        {
            // A failing fade is only logged; the close still finishes after the delay.
            _screen!.GetComponent<UIMenuManager>()?.RequestBlackFadeIn();
        }
        catch (Exception e)
        {
            Core.Log.Msg($"[{Name}] black fade: {e.Message}");
        }

        _mainCloseAt = Time.unscaledTime + MainCloseDelay;
    }

    /// <summary>
    /// Reverses OpenMain. The tag goes back to Main Camera first, then the hidden layout and texts
    /// come back and our screen is hidden.
    /// </summary>
    private void FinishMainClose()
    {
        SetMainCamera(_mainCam, _overlayCam);
        if (_lines != null) { _lines.SetActive(true); }
        if (_lineText != null && _lineValue != null) { _lineText!.text = _lineValue; }
        if (_settingsLine != null) { _settingsLine.SetActive(true); }
        if (_settings != null) { _settings.SetActive(true); }
        _screen!.SetActive(false);
    }

    /// <summary>
    /// Gives the MainCamera tag to to. from loses the tag only if it had it. With to null nothing
    /// changes, and from keeps its tag.
    /// </summary>
    private static void SetMainCamera(GameObject? to, GameObject? from)
    {
        if (to == null) { return; }
        if (from != null && from.CompareTag("MainCamera")) { from.tag = "Untagged"; }
        to.tag = "MainCamera";
    }

    /// <summary>
    /// PlayClipAtPoint plays the clip from a temporary source at the entry's position. With no
    /// entry built yet there is no position, so nothing plays.
    /// </summary>
    private void Play(AudioClip? clip, float volume)
    {
        if (clip == null || _entry == null) { return; }

        AudioSource.PlayClipAtPoint(clip, _entry!.transform.position, volume);
    }

    /// <summary>
    /// One attempt at putting the screen and the entry into the pause menu; a
    /// failure destroys what was built.
    /// </summary>
    private void TryBuild(bool last)
    {
        // The objects are found by fixed names along the path UI OVERLAY
        // CAM/PAUSE/SETTINGS/Vertical layout. Any missing link leaves the later lookups null.
        GameObject? overlay = GameObject.Find("UI OVERLAY CAM");
        Transform? pause = overlay != null ? overlay!.transform.Find("PAUSE") : null;
        Transform? settings = pause?.Find("SETTINGS");
        Transform? layout = settings?.Find("Vertical layout");
        Transform? volume = layout?.Find("VOLUME");
        Transform? back = layout?.Find("BACK");
        Transform? access = pause?.Find("ACCESSIBILITY SUBMENU");
        Transform? system = pause?.Find("SYSTEM MENU");
        // Only the last try warns. Earlier failures wait quietly for the next delay.
        if (volume == null || back == null || access == null || system == null)
        {
            if (last) { Warn("the pause menu's Settings list or Accessibility screen wasn't found"); }
            return;
        }
        _try = BuildTries.Length; // stop retrying, whatever the outcome below

        // Already built: setting it up twice would leave two entries stacked up.
        if (pause!.Find(ScreenName) != null || layout!.Find(EntryName) != null) { return; }

        // A failure gives up on everything at once: no screen without its entry
        // and no entry without its screen.
        GameObject? screen = null;
        GameObject? entry = null;
        try
        {
            // The screen is built first, then the entry. If either throws, both are removed, so a
            // half-built menu is never kept.
            screen = BuildScreen(access!.gameObject, pause!);
            entry = BuildEntry(volume!.gameObject, back!.gameObject, layout!, settings!.gameObject);
            // The fields are assigned only after both parts succeed, so OnUpdate and Open never
            // see a screen without its entry.
            _screen = screen;
            _entry = entry;
            _settings = settings!.gameObject;
            _systemMenu = system!.gameObject;
            Core.Log.Msg($"[{Name}] MODS added to the pause menu's Settings");
        }
        catch (Exception e)
        {
            // Destroy is deferred to the end of the frame. A part that failed inside
            // CloneInactive's prepare is already gone with its holder, and its variable here is
            // still null.
            if (entry != null) { UnityEngine.Object.Destroy(entry); }
            if (screen != null) { UnityEngine.Object.Destroy(screen); }
            _screen = _entry = null;
            Warn($"couldn't build the MODS screen: {e}");
        }
    }

    /// <summary>
    /// Main menu counterpart of TryBuild. Its objects are scene roots found by name, and it also
    /// collects the cameras, texts and sounds that opening and closing use.
    /// </summary>
    private void TryBuildMain(bool last)
    {
        // Checks only the root objects of the active scene and returns the first one whose name
        // matches exactly.
        GameObject? Root(string name)
        {
            foreach (GameObject go in SceneManager.GetActiveScene().GetRootGameObjects())
            {
                if (go != null && go.name == name) { return go; }
            }
            return null;
        }

        GameObject? mainMenu = Root("MAIN MENU");
        Transform? list = mainMenu != null ? mainMenu!.transform.Find("SETTINGS LAYOUT") : null;
        Transform? layout = list?.Find("Layout script");
        Transform? volume = layout?.Find("Volume Click");
        Transform? back = layout?.Find("Return Click");
        GameObject? access = Root("ACCESSIBILITY SUBMENU");

        // The cameras are stored even when this try fails. A later try overwrites them.
        _mainCam = Root("Main Camera");
        _overlayCam = Root("UI OVERLAY CAM");
        if (volume == null || back == null || access == null || _mainCam == null || _overlayCam == null)
        {
            if (last) { Warn("the main menu's Settings list or Accessibility screen wasn't found"); }
            return;
        }
        _try = BuildTries.Length;
        // The name BuildMainEntry gives its clone, so a second build in the same scene stops here.
        if (layout!.Find($"{EntryName} Click") != null) { return; } // already built

        // Optional parts. A missing one stays null, and FinishMainClose skips it.
        _lines = mainMenu!.transform.Find("MAINMENU LAYOUT/Lines")?.gameObject;
        Transform? linesLine = mainMenu!.transform.Find("MAINMENU LAYOUT/Lines/Line");
        _lineText = linesLine != null ? linesLine!.GetComponent<TMP_Text>() : null;
        _settingsLine = mainMenu!.transform.Find("VERSION LINE/Settings Text")?.gameObject;
        // Read from the real Volume row before it is cloned, because Strip removes the clone's
        // FSMs.
        FindSounds(volume!.gameObject);

        GameObject? screen = null;
        GameObject? entry = null;
        try
        {
            // With a null parent the screen becomes a root object like ACCESSIBILITY SUBMENU, at
            // the same local position.
            screen = BuildScreen(access!, null);
            entry = BuildMainEntry(volume!.gameObject, back!.gameObject, layout!, list!.gameObject);
            _screen = screen;
            _entry = entry;
            _settings = list!.gameObject;
            Core.Log.Msg($"[{Name}] MODS added to the main menu's Settings");
        }
        catch (Exception e)
        {
            if (entry != null) { UnityEngine.Object.Destroy(entry); }
            if (screen != null) { UnityEngine.Object.Destroy(screen); }
            _screen = _entry = null;
            Warn($"couldn't build the main menu's MODS screen: {e}");
        }
    }

    /// <summary>
    /// The hover and click clips, read from the row's PlaySound actions (the
    /// quiet ones are hovers), with the vanilla clips by name as a fallback.
    /// </summary>
    private void FindSounds(GameObject row)
    {
        // Any error while reading the FSMs is logged and ends the scan. The name-based fallback
        // below still runs.
        try
        {
            foreach (PlayMakerFSM fsm in row.GetComponents<PlayMakerFSM>())
            {
                foreach (FsmState state in fsm.FsmStates)
                {
                    if (state?.Actions == null) { continue; }

                    foreach (FsmStateAction action in state.Actions)
                    {
                        // TryCast gives null for actions that aren't PlaySound and for clips that
                        // aren't AudioClips. Both are skipped.
                        PlaySound? play = action?.TryCast<PlaySound>();
                        AudioClip? clip = play?.clip?.Value?.TryCast<AudioClip>();
                        if (clip == null) { continue; }

                        // Volumes below 0.05 are taken as the hover sound and louder ones as the
                        // click. The first clip of each kind wins.
                        if (play!.volume.Value < 0.05f)
                        {
                            _hoverClip ??= clip;
                        }
                        else
                        {
                            _clickClip ??= clip;
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            Core.Log.Msg($"[{Name}] menu sounds from FSM: {e.Message}");
        }

        // The fallback searches every loaded AudioClip, including unused ones, for two exact
        // names. It fills only the slots still empty.
        if (_hoverClip != null && _clickClip != null) { return; }
        foreach (AudioClip clip in Resources.FindObjectsOfTypeAll<AudioClip>())
        {
            if (clip == null) { continue; }
            if (clip.name == "Pickup&Clicks66 - Mono") { _hoverClip ??= clip; }
            else if (clip.name == "Pickup&Clicks02 - Mono") { _clickClip ??= clip; }
        }
    }

    /// <summary>
    /// The main menu's row, cloned from its Volume row and placed above Return.
    /// It grows and changes colour on focus, with the menu's hover and click sounds.
    /// </summary>
    private GameObject BuildMainEntry(GameObject volume, GameObject back, Transform layout, GameObject settings)
    {
        // Set inside prepare. If prepare throws, CloneInactive's exception reaches TryBuildMain
        // before this method returns.
        GameObject? entry = null;
        // The row is named "MODS Click", the name TryBuildMain checks for.
        CloneInactive(volume, $"{EntryName} Click", go =>
        {
            entry = go;
            Strip(go);

            // The row's own text renames and restyles.
            TMP_Text? label = null;
            // Inactive children are included. The first text whose name ends in " TEXT" is the
            // label. Renaming it to "MODS TEXT" keeps that suffix.
            foreach (TMP_Text t in go.GetComponentsInChildren<TMP_Text>(true))
            {
                if (t.name.EndsWith(" TEXT")) { label = t; break; }
            }
            // Throwing here aborts the build. CloneInactive destroys the holder, with the clone
            // still in it.
            _entryText = label ?? throw new Exception("Volume Click has no label");
            _entryText!.gameObject.name = $"{EntryName} TEXT";
            _entryText!.text = EntryName;
            _mainNormal = _entryText!.color;
            _entryText!.fontSize = MainFont;

            // TargetFSM off so only our highlight and handlers are in use.
            ControllerSelectable item = go.GetComponent<ControllerSelectable>()
                ?? throw new Exception("Volume Click has no ControllerSelectable");
            // Without the TargetFSM and explicit navigation from the cloned row, selection and use
            // go only through the events set below.
            item.TargetFSM = null;
            if (item.ExplicitNavigation != null) { item.ExplicitNavigation!.UseExplicit = false; }

            // Focus grows and recolours the label and plays the quiet hover clip. Losing focus
            // restores the colour and font size taken from the clone.
            item.OnSelect = Event(() =>
            {
                if (_entryText != null) { _entryText!.color = MainHover; _entryText!.fontSize = MainHoverFont; }
                Play(_hoverClip, HoverVolume);
            });
            item.OnDeselect = Event(() =>
            {
                if (_entryText != null) { _entryText!.color = _mainNormal; _entryText!.fontSize = MainFont; }
            });
            item.OnUse = Event(Open);

            // In the layout and the selector chain, just before Return.
            go.transform.SetParent(layout, false);
            // Taking BACK's current index puts the row just before it and moves BACK down one
            // place.
            go.transform.SetSiblingIndex(back.transform.GetSiblingIndex());
            // The row was moved out of the inactive holder first, so it wakes up already inside
            // the layout.
            go.SetActive(true);

            // The layout script keeps its own list of rows, which has to be updated too before
            // RefreshLayout places them.
            UIVerticalLayout? l = layout.GetComponent<UIVerticalLayout>();
            if (l != null)
            {
                l.Gameobjects = InsertBefore(l.Gameobjects, go, back);
                l.RefreshLayout();
            }

            // The selector on the Settings list drives keyboard and gamepad focus. Without it or
            // Return's selectable, the row still works with the mouse.
            ControllerSelector? selector = settings.GetComponent<ControllerSelector>();
            ControllerSelectable? backButton = back.GetComponent<ControllerSelectable>();
            if (selector != null && backButton != null)
            {
                selector!.Selectables = InsertBefore(selector!.Selectables, item, backButton);
            }
            else
            {
                Core.Log.Warning($"[{Name}] MODS can't be reached with keyboard/gamepad in the main menu; mouse only");
            }
        });
        return entry!;
    }

    /// <summary>
    /// Logs one warning. Later calls do nothing, since _warned is never reset here.
    /// </summary>
    private void Warn(string msg)
    {
        if (_warned) { return; }
        _warned = true;
        Core.Log.Warning($"[{Name}] {msg}. The options are still in UserData/MelonPreferences.cfg.");
    }

    /// <summary>
    /// A copy of the array with item inserted before <paramref name="before"/>,
    /// or at the end if <paramref name="before"/> isn't in it.
    /// </summary>
    private static Il2CppReferenceArray<T> InsertBefore<T>(
        Il2CppReferenceArray<T>? old, T item, T before) where T : Il2CppSystem.Object
    {
        // A null array counts as empty, giving a one-element array holding item.
        int count = old?.Length ?? 0;
        Il2CppReferenceArray<T> next = new(count + 1);

        int at = 0;
        bool done = false;
        for (int i = 0; i < count; i++)
        {
            // Only the first match counts, compared by native Pointer. Inserting X before BACK
            // into [A, B, BACK] gives [A, B, X, BACK]. If BACK is absent, [A, B, C] becomes [A, B,
            // C, X].
            if (!done && old![i] != null && old![i]!.Pointer == before.Pointer)
            {
                next[at++] = item;
                done = true;
            }
            next[at++] = old![i]!;
        }
        // at equals count here, the one free slot at the end.
        if (!done) { next[at] = item; } // before not found: goes last

        return next;
    }

    /// <summary>
    /// Clones src under an inactive holder, so the clone doesn't wake up while
    /// prepare sets it up; the holder is destroyed afterwards.
    /// </summary>
    private static GameObject CloneInactive(GameObject src, string name, Action<GameObject> prepare)
    {
        // Created in the active scene and deactivated at once. A clone under an inactive parent
        // isn't active in the hierarchy, so its Awake and OnEnable wait until it's moved and
        // enabled.
        GameObject holder = new("QoL clone holder");
        holder.SetActive(false);

        try
        {
            GameObject clone = UnityEngine.Object.Instantiate(src, holder.transform);
            clone.name = name;
            // Both callers move the clone out of the holder inside prepare. A clone that is still
            // under the holder when this block ends is destroyed along with it.
            prepare(clone);
            return clone;
        }
        finally
        {
            // Runs on success and on failure. Object.Destroy takes effect at the end of the frame.
            UnityEngine.Object.Destroy(holder);
        }
    }

    /// <summary>
    /// Removes the clone's FSMs and its localization and settings behaviours, so
    /// it doesn't act like the vanilla object it was cloned from.
    /// </summary>
    private static void Strip(GameObject go)
    {
        // Inactive children are included, so nested rows and panels are stripped as well.
        foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (mb == null) { continue; }

            // The Il2Cpp type name is used because the managed wrapper's type is only
            // MonoBehaviour.
            string type = mb.GetIl2CppType().Name;
            bool remove = mb.TryCast<PlayMakerFSM>() != null
                || type.Contains("Localiz")
                || type.Contains("Settings")        // writers, reads, volume callbacks
                || type == "EnableGameobjectOnSelection";
            if (!remove) { continue; }

            // Removed at once, not at the end of the frame. The callers enable the clone in the
            // same frame, and these behaviours would otherwise still run on it.
            UnityEngine.Object.DestroyImmediate(mb);
        }
    }

    /// <summary>
    /// A child by its path, or an exception naming what's missing.
    /// </summary>
    private static Transform Need(Transform parent, string path)
    {
        // The path may have several parts separated by slashes, as in "Title/Motion Assist
        // Settings".
        Transform? t = parent.Find(path);
        if (t == null) { throw new Exception($"'{path}' not found under '{parent.name}'"); }
        return t;
    }

    private static TMP_Text Text(Transform t) =>
        t.GetComponent<TMP_Text>() ?? throw new Exception($"'{t.name}' has no text");

    /// <summary>
    /// Destroys the transform's whole GameObject at once; null is ignored.
    /// </summary>
    private static void Destroy(Transform? t)
    {
        // DestroyImmediate, so childCount and Find reflect the removal at once. The reverse loops
        // and later lookups rely on that.
        if (t != null) { UnityEngine.Object.DestroyImmediate(t.gameObject); }
    }

    /// <summary>
    /// Clones the Accessibility screen into the MODS screen, with one page per Page, parented under
    /// parent. It throws through CloneInactive if any expected child is missing.
    /// </summary>
    private GameObject BuildScreen(GameObject access, Transform? parent)
    {
        GameObject? root = null;
        CloneInactive(access, ScreenName, go =>
        {
            root = go;
            Strip(go);

            Transform pageList = Need(go.transform, "ACCESSIBILITY SETTINGS");
            Transform submenus = Need(go.transform, "ACCESSIBILITY SUBMENUS");

            // Motion Assist's page is the template for our pages; the other
            // sub-menus go.
            Transform template = Need(submenus, "MOTION ASSIST SETTINGS");
            // Goes backwards because each removal shrinks the child list at once.
            for (int i = submenus.childCount - 1; i >= 0; i--)
            {
                if (submenus.GetChild(i) != template) { Destroy(submenus.GetChild(i)); }
            }
            foreach (var p in _pages)
            {
                // One copy of the Motion Assist page for each entry of _pages, in list order,
                // named for instance "MODS DISPLAY".
                Transform np = UnityEngine.Object.Instantiate(template.gameObject, submenus).transform;
                np.name = "MODS " + p.Title;
                BuildPage(p, np);
            }
            // Destroyed only after every page has been copied from it.
            Destroy(template);

            BuildPageList(pageList);

            go.transform.SetParent(parent, false);
            go.transform.localPosition = access.transform.localPosition;
            // Hidden once it leaves the holder. Open or OpenMain shows it.
            go.SetActive(false);
        });
        return root!;
    }

    /// <summary>
    /// Turns one cloned Motion Assist page into the rows of p. It stores the page's submenu,
    /// selector, description text and each option's widgets on p and its options, and throws when
    /// an expected child is missing.
    /// </summary>
    private void BuildPage(Page p, Transform page)
    {
        p.Submenu = page.GetComponent<UISubmenu>()
            ?? throw new Exception("page has no UISubmenu");
        p.Selector = Need(page, "Motion settings selector").GetComponent<ControllerSelector>()
            ?? throw new Exception("page has no ControllerSelector");

        Text(Need(page, "Title/Motion Assist Settings")).text = p.Title;

        // Of the two description panels, the one with "motion assist" shows the
        // page's intro; the other one shows the focused option's description.
        Transform? description = null;
        // Every child named "Descriptions" is checked. The one with a "motion assist" child shows
        // the intro, and one without it becomes the per-option description panel. If there are
        // several of these, the last one is used.
        for (int i = 0; i < page.childCount; i++)
        {
            Transform child = page.GetChild(i);
            if (child.name != "Descriptions") { continue; }

            Transform? panel = child.Find("motion assist");
            if (panel == null) { description = child; }
            else
            {
                TMP_Text text = Text(panel);
                text.text = p.Intro;
                text.alignment = TextAlignmentOptions.Center;
            }
        }
        if (description == null) { throw new Exception("description panel not found"); }

        Transform look = Need(description!, "Look Description");
        // Everything in that panel except Look Description is removed, backwards because each
        // removal is immediate.
        for (int i = description!.childCount - 1; i >= 0; i--)
        {
            if (description!.GetChild(i) != look) { Destroy(description!.GetChild(i)); }
        }
        look.gameObject.SetActive(true);
        Destroy(look.Find("Image?")); // picture of whichever setting is focused
        // Emptied here. UpdatePage fills it with the focused row's description.
        p.DescriptionText = Text(Need(look, "Description"));
        p.DescriptionText.text = "";

        // The vanilla rows our toggles and sliders are cloned from.
        Transform toggleTemplate = Need(page, "Toggle (Smooth_look)");
        Transform sliderTemplate = Need(page, "Slider (Look_sensitivity)");

        // The rows start at the Link_button row's height; that row and the other
        // vanilla ones go.
        float y = Need(page, "Cursor Set (Link_button)").localPosition.y;
        // The starting y was read above, before this row is removed.
        Destroy(page.Find("Cursor Set (Link_button)"));
        Destroy(page.Find("Slider (FoV)"));
        Destroy(page.Find("Toggle (Stairs_skip)"));

        // The gap above a row depends on whether it and the row above are sliders.
        var selectables = new Il2CppReferenceArray<ControllerSelectable>(p.Options.Count);
        // From the starting height y0, three sliders sit at y0-0.96, y0-2.34 and y0-3.72. Slider,
        // toggle, toggle sit at y0-0.96, y0-2.03 and y0-2.92.
        for (int i = 0; i < p.Options.Count; i++)
        {
            Option option = p.Options[i];
            if (i == 0)
            {
                if (option.IsSlider) { y -= SliderStartDrop; }
            }
            else
            {
                Option above = p.Options[i - 1];
                y -= above.IsSlider && option.IsSlider ? SliderSpacing
                    : !above.IsSlider && !option.IsSlider ? ToggleSpacing : MixedSpacing;
            }
            Transform widget = option.IsSlider ? sliderTemplate : toggleTemplate;
            Transform row = UnityEngine.Object.Instantiate(widget.gameObject, page).transform;
            row.name = "QoL " + option.Label;
            // x and z come from the template row, and y from the running total.
            Vector3 lp = widget.localPosition;
            row.localPosition = new Vector3(lp.x, y, lp.z);

            Destroy(row.Find("Default text")); // the vanilla row's own reset label
            // Sliders and toggles keep their headline at different paths.
            Text(Need(row, option.IsSlider
                ? "Sens label new/Headline Text 1"
                : "Toggle Label/Headline Text 1")).text = option.Label;

            // The row's value comes from this mod's preferences, and its changes
            // go back to them.
            Option captured = option;
            if (option.IsSlider)
            {
                option.Slider = row.GetComponentInChildren<UISlider>(true)
                    ?? throw new Exception("row has no UISlider");
                option.Slider.minimum = option.Min;
                option.Slider.maximum = option.Max;
                // F1 shows 2.5, and F2 shows 1.25.
                option.Slider.FormatValue = option.Format;
                // Each keyboard or gamepad step moves the slider by the option's Step.
                option.Slider.NavigationStepIncrement = option.Step;
                // The start value comes from the preference, already clamped to range by GetFloat.
                float start = GetFloat(option);
                option.Slider.currentValue = start;
                option.Slider._lastValue = start;
                // The managed lambda is converted to the slider's delegate type. Every change goes
                // to SetFloat, which snaps it to the step.
                option.Slider.OnValueChanged = (UISlider.FloatDelegate)(
                    new Action<float>(v => SetFloat(captured, v)));
                option.Selectable = option.Slider.GetComponent<ControllerSelectable>();
            }
            else
            {
                option.Toggle = row.GetComponentInChildren<UIToggle>(true)
                    ?? throw new Exception("row has no UIToggle");
                option.Toggle._isOn = GetBool(option);
                option.Toggle.OnValueChanged = (UIToggle.BoolDelegate)(
                    new Action<bool>(v => SetBool(captured, v)));
                option.Selectable = option.Toggle.GetComponent<ControllerSelectable>();
            }
            // Used only when the toggle or slider has no selectable of its own. A row with none
            // anywhere aborts the build.
            option.Selectable ??= row.GetComponentInChildren<ControllerSelectable>(true)
                ?? throw new Exception("row has no ControllerSelectable");

            // No FSM and no explicit navigation borrowed from the cloned row.
            option.Selectable!.TargetFSM = null;
            if (option.Selectable!.ExplicitNavigation != null) { option.Selectable!.ExplicitNavigation!.UseExplicit = false; }
            // The selector's chain lists the rows in the order they are placed, top to bottom.
            selectables[i] = option.Selectable;
        }

        // The vanilla rows the clones came from go too.
        Destroy(toggleTemplate);
        Destroy(sliderTemplate);

        // Replaces the page's own chain, whose entries belonged to the rows destroyed above.
        p.Selector.Selectables = selectables;
    }

    /// <summary>
    /// Turns the Accessibility page list into one button per Page. Each button opens its page's
    /// submenu, and Back from the list runs Close.
    /// </summary>
    private void BuildPageList(Transform list)
    {
        // The title is optional. Its font grows by half, so a size of 20 would become 30.
        Transform? title = list.Find("Title/MOUSE");
        if (title != null)
        {
            TMP_Text text = Text(title);
            text.text = EntryName;
            text.fontSize = text.fontSize * TitleScale;
        }

        Transform layout = Need(list, "Vertical Layout");
        Transform template = Need(layout, "BUTTON 5 - Motion Assist"); // Motion Assist's button, to clone

        UIVerticalLayout? column = layout.GetComponent<UIVerticalLayout>();
        Il2CppReferenceArray<GameObject> objects = new(_pages.Count);
        Il2CppReferenceArray<ControllerSelectable> selectables = new(_pages.Count);
        for (int i = 0; i < _pages.Count; i++)
        {
            Page p = _pages[i];
            // Clones go to the end of the layout. Their "BUTTON - " prefix is how the cleanup
            // below tells them apart.
            Transform button = UnityEngine.Object.Instantiate(template.gameObject, layout).transform;
            button.name = "BUTTON - " + p.Title;
            TMP_Text? label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null) { label.text = p.Title; }

            ControllerSelectable item = button.GetComponent<ControllerSelectable>()
                ?? throw new Exception("page button has no ControllerSelectable");
            // With its FSM off, the only action the button takes is the OnUse set below.
            item.TargetFSM = null; // its FSM won't open a vanilla page
            if (item.ExplicitNavigation != null) { item.ExplicitNavigation!.UseExplicit = false; }
            // Each button opens its own page. Submenu?.Open does nothing if the page has no
            // submenu.
            Page page = p; // the closure captures the current one
            item.OnUse = Event(() => page.Submenu?.Open());

            objects[i] = button.gameObject;
            selectables[i] = item;
        }

        // The vanilla page buttons go, and the list moves down.
        for (int i = layout.childCount - 1; i >= 0; i--)
        {
            // Removes the vanilla buttons, including the template "BUTTON 5 - Motion Assist", and
            // keeps the clones named "BUTTON - …". It goes backwards because each removal is
            // immediate.
            if (layout.GetChild(i).name.StartsWith("BUTTON ") && !layout.GetChild(i).name.StartsWith("BUTTON - "))
            {
                Destroy(layout.GetChild(i));
            }
        }
        layout.localPosition += Vector3.down * ListDrop;
        if (column != null)
        {
            // The column's object list is replaced with only the new buttons before RefreshLayout
            // places them.
            column!.Spacing *= ListSpacingScale;
            column!.Gameobjects = objects;
            column!.RefreshLayout();
        }

        // Back from the page list closes the whole screen.
        ControllerSelector? control = Need(list, "Access settings selector").GetComponent<ControllerSelector>();
        if (control == null) { throw new Exception("page list has no ControllerSelector"); }
        // Only the new buttons are in the navigation chain, in page order.
        control!.Selectables = selectables;
        // Back from the list runs Close, which closes the whole screen in either menu.
        control!.OnClose = Event(Close);
    }

    /// <summary>
    /// Pause menu counterpart of BuildMainEntry. The VOLUME row carries its text itself, and focus
    /// changes only the colour, with no sound or size change.
    /// </summary>
    private GameObject BuildEntry(GameObject volume, GameObject back, Transform layout, GameObject settings)
    {
        GameObject? entry = null;
        CloneInactive(volume, EntryName, go =>
        {
            entry = go;
            Strip(go);

            // The text must be on the row's own object, unlike the main menu row, where it is on a
            // child.
            _entryText = go.GetComponent<TMP_Text>() ?? throw new Exception("VOLUME has no text");
            _entryText!.text = EntryName;
            _entryText!.color = EntryNormal;

            ControllerSelectable? item = go.GetComponent<ControllerSelectable>()
                ?? throw new Exception("VOLUME has no ControllerSelectable");
            item.TargetFSM = null; // its FSM won't open the volume screen
            // Only the label colour changes on focus.
            item.OnSelect = Event(() => { if (_entryText != null) { _entryText!.color = EntryHover; } });
            item.OnDeselect = Event(() => { if (_entryText != null) { _entryText!.color = EntryNormal; } });
            item.OnUse = Event(Open);

            // In the layout, above BACK.
            go.transform.SetParent(layout, false);
            // Taking BACK's index puts the entry directly above BACK.
            go.transform.SetSiblingIndex(back.transform.GetSiblingIndex());
            go.SetActive(true);

            UIVerticalLayout? l = layout.GetComponent<UIVerticalLayout>();
            if (l != null)
            {
                l.Gameobjects = InsertBefore(l.Gameobjects, go, back);
                l.RefreshLayout();
            }

            // And in the keyboard/gamepad chain, before BACK.
            ControllerSelector? selector = settings.GetComponent<ControllerSelector>();
            // Without a selector or BACK's selectable, the entry is left out of the navigation
            // chain and a warning is logged.
            ControllerSelectable? backButton = back.GetComponent<ControllerSelectable>();
            if (selector != null && backButton != null)
            {
                selector!.Selectables = InsertBefore(selector!.Selectables, item, backButton);
            }
            else
            {
                Core.Log.Warning($"[{Name}] MODS can't be reached with keyboard/gamepad; mouse only");
            }
        });
        return entry!;
    }

    /// <summary>
    /// One row of a page. The fields up to Step and Format describe the option. Toggle or Slider,
    /// depending on IsSlider, and Selectable are filled by BuildPage in the scene where it ran.
    /// </summary>
    private sealed class Option
    {
        public string Label = null!;
        public string Description = null!;
        public string Pref = null!;
        /// <summary>
        /// Min, Max and Step matter only when IsSlider is set. Step is the grid SetFloat snaps to.
        /// </summary>
        public bool IsSlider;
        public float Min;
        public float Max;
        public float Step;
        public UIToggle? Toggle;
        public UISlider? Slider;
        public ControllerSelectable? Selectable;
        /// <summary>
        /// Number format for the slider's shown value. The Speed sliders keep this default, and the
        /// movement sliders use F2.
        /// </summary>
        public string Format = "F1";
    }

    /// <summary>
    /// One page of the screen. The last four fields point into the current scene and are reset by
    /// OnSceneLoaded.
    /// </summary>
    private sealed class Page
    {
        public string Title = null!;
        public string Intro = null!;
        public List<Option> Options = null!;
        public UISubmenu? Submenu;
        public ControllerSelector? Selector;
        public TMP_Text? DescriptionText;
        /// <summary>
        /// Whether the page was open on the previous update, so UpdatePage reloads values only on
        /// the frame it opens.
        /// </summary>
        public bool WasOpen;
    }

    /// <summary>
    /// Pause is chosen for "Mount Holly Estate" and Main for "Main Menu". None means no build is
    /// tried in that scene.
    /// </summary>
    private enum Mode
    {
        None,
        Pause,
        Main,
    }
}
