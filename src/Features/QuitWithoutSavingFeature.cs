using System;
using System.Collections;
using Il2Cpp;
using Il2CppBluePrince.Inputs;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Il2CppObject = Il2CppSystem.Object;
using Object = UnityEngine.Object;

namespace BluePrinceQoL.Features;

/// <summary>
/// Adds a QUIT WITHOUT SAVING row to the pause menu, under SAVE &amp; QUIT.
///
/// The row is a copy of SAVE &amp; QUIT, and its confirmation dialog is a copy of CALL IT A DAY
/// TEXT. The copies have their PlayMaker FSMs and localizers removed, and their selectables
/// are rewired to this feature's own handlers. Accepting the dialog fades the screen and the
/// sound, then loads the main menu scene without writing the save.
/// </summary>
public class QuitWithoutSavingFeature : Feature
{
    private const string RowName = "QUIT WITHOUT SAVING";
    private const string DialogName = "QUIT WITHOUT SAVING TEXT";
    /// <summary>
    /// The copy keeps SAVE &amp; QUIT's position, so the label is pushed below it by the leading
    /// line breaks rather than by moving the transform.
    /// </summary>
    private const string RowText = "\n\n\n\n\nQUIT WITHOUT SAVING";
    private const float FadeTime = 1f;

    private const string Warning = "Everything since this morning will be lost: rooms, items, " +
                                   "resources, discoveries and anything unlocked today. Steam " +
                                   "achievements earned today stay unlocked. Choose CONTINUE on " +
                                   "the main menu to start the day again.";

    // Colours of the menu row and of the dialog's options.
    private static readonly Color RowNormal = new(0.849f, 0.849f, 0.849f, 1f);
    private static readonly Color RowHover = new(0.412f, 0.796f, 1f, 1f);
    private static readonly Color OptionOn = new(0.2627451f, 0.6039216f, 0.8f, 1f);
    private static readonly Color OptionOff = new(0.3882353f, 0.3882353f, 0.3882353f, 1f);

    // Seconds after the scene load at which building the row is tried.
    private static readonly float[] BuildTries = { 1f, 3f, 6f, 10f };

    private GameObject _row;
    private GameObject _dialog;
    private GameObject _systemMenu;
    private GameObject _pause;
    private GameObject _loading;
    private GameObject _arrow;
    private TMP_Text _rowText;
    private TMP_Text _yesText;
    private TMP_Text _noText;
    /// <summary>
    /// -1 means nothing to build in this scene. 0 up to BuildTries.Length - 1 is the next try.
    /// BuildTries.Length means building is finished or was given up.
    /// </summary>
    private int _try = -1;
    private float _sceneAt;
    private bool _warned;
    /// <summary>
    /// -1 means no volume is saved; any value of 0 or more is the listener volume from before the
    /// fade.
    /// </summary>
    private float _savedVolume = -1f;
    private bool _quitting;
    private float _quitAt;
    private float _arrowOffset;

    public override string Name => "QuitWithoutSaving";

    protected override string Description =>
        "QUIT WITHOUT SAVING in the pause menu: back to the main menu, today is discarded";

    public override void OnSceneLoaded(string sceneName)
    {
        _row = _dialog = _systemMenu = _pause = _loading = _arrow = null;
        _rowText = _yesText = _noText = null;
        _try = sceneName == "Mount Holly Estate" ? 0 : -1;
        _sceneAt = Time.unscaledTime;

        // The fade left the volume at or near zero, and the main menu scene load is what ends the
        // quit, so the volume is restored here.
        if (_quitting)
        {
            _quitting = false;
            if (_savedVolume >= 0f) AudioListener.volume = _savedVolume;
            _savedVolume = -1f;
        }
    }

    public override void OnUpdate()
    {
        if (_try >= 0 && _try < BuildTries.Length &&
            Time.unscaledTime - _sceneAt >= BuildTries[_try])
        {
            // Read before the increment, because _try is used as an index into BuildTries.
            bool last = _try == BuildTries.Length - 1;
            _try++;
            TryBuild(last);
        }

        if (_quitting)
        {
            // t rises from 0 to 1 over FadeTime. Half a second in gives t = 0.5, so the volume is
            // at half.
            float t = Mathf.Clamp01((Time.unscaledTime - _quitAt) / FadeTime);
            if (_savedVolume >= 0f) AudioListener.volume = _savedVolume * (1f - t);
            // No dialog auto-closing while quitting; QuitRoutine hides the dialog itself.
            return;
        }

        // The dialog goes away when the pause menu closes or the system menu is shown again.
        if (_dialog != null && _dialog.activeSelf &&
            (_pause == null || !_pause.activeInHierarchy || (_systemMenu != null && _systemMenu.activeSelf)))
        {
            _dialog.SetActive(false);
        }
    }

    // A black fade over the screen while quitting.
    public override void OnGUI()
    {
        if (!_quitting) return;

        float t = Mathf.Clamp01((Time.unscaledTime - _quitAt) / FadeTime);
        Color prev = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, t);
        // A lower depth draws on top of other OnGUI output.
        GUI.depth = -1000;
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
        GUI.color = prev;
    }

    private void OpenDialog()
    {
        if (_dialog == null || _systemMenu == null || _quitting) return;

        // The row is reset before the system menu is hidden, so it doesn't come back in its hover
        // colour.
        if (_rowText != null) _rowText.color = RowNormal;
        _systemMenu.SetActive(false);
        _dialog.SetActive(true);
    }

    private void CloseDialog()
    {
        if (_dialog == null || _quitting) return;

        _dialog.SetActive(false);
        if (_systemMenu != null) _systemMenu.SetActive(true);
    }

    private void Quit()
    {
        // A use that arrives after the feature is turned off is ignored.
        if (_quitting || !Enabled) return;

        _quitting = true;
        _quitAt = Time.unscaledTime;
        _savedVolume = AudioListener.volume;
        Core.Log.Msg($"[{Name}] leaving for the main menu without saving");
        MelonCoroutines.Start(QuitRoutine());
    }

    private IEnumerator QuitRoutine()
    {
        while (Time.unscaledTime - _quitAt < FadeTime) yield return null;

        if (_dialog != null) _dialog.SetActive(false);
        if (_loading != null) _loading.SetActive(true);
        // A time scale of zero or less is set back to 1 before leaving, so the loaded scene
        // doesn't start stopped.
        if (Time.timeScale <= 0f) Time.timeScale = 1f;
        // The scene is loaded directly instead of going through SAVE & QUIT's FSM, so no save is
        // written.
        SceneManager.LoadSceneAsync("Main Menu");
    }

    private void Select(bool yes)
    {
        if (_yesText != null) _yesText.color = yes ? OptionOn : OptionOff;
        if (_noText != null) _noText.color = yes ? OptionOff : OptionOn;

        // The arrow moves to the selected option.
        if (_arrow == null) return;

        Transform t = yes ? _yesText?.transform : _noText?.transform;
        if (t == null) return;

        // The option's world position is converted into the arrow's parent space; only y changes,
        // so x stays put.
        Vector3 local = _arrow.transform.parent.InverseTransformPoint(t.position);
        Vector3 pos = _arrow.transform.localPosition;
        _arrow.transform.localPosition = new Vector3(pos.x, local.y + _arrowOffset, pos.z);
    }

    private void TryBuild(bool last)
    {
        GameObject overlay = GameObject.Find("UI OVERLAY CAM");
        Transform pause = overlay != null ? overlay.transform.Find("PAUSE") : null;
        Transform systemMenu = pause?.Find("SYSTEM MENU");
        Transform settings = systemMenu?.Find("SETTINGS");
        Transform saveQuit = settings?.Find("SAVE & QUIT");
        Transform callIt = pause?.Find("CALL IT A DAY TEXT");

        if (saveQuit == null || callIt == null)
        {
            // Only the last try warns, because the menu may simply not exist yet on the earlier
            // ones.
            if (last) Warn("the pause menu's SAVE & QUIT or its Call-it-a-day dialog wasn't found");
            return;
        }

        // Marked finished before building, so a build that throws is not tried again on the next
        // scheduled try.
        _try = BuildTries.Length;

        // The row is already there: leave it alone.
        if (settings.Find(RowName) != null) return;

        GameObject row = null;
        GameObject dialog = null;

        try
        {
            dialog = BuildDialog(callIt.gameObject, pause);
            row = BuildRow(saveQuit.gameObject, settings, systemMenu.gameObject);

            _row = row;
            _dialog = dialog;
            _systemMenu = systemMenu.gameObject;
            _pause = pause.gameObject;
            _loading = overlay.transform.Find("LOADING")?.gameObject;

            Core.Log.Msg($"[{Name}] QUIT WITHOUT SAVING added to the pause menu");
        }
        catch (Exception e)
        {
            if (row != null) Object.Destroy(row);
            if (dialog != null) Object.Destroy(dialog);
            _row = _dialog = null;
            Warn($"couldn't build it: {e}");
        }
    }

    private void Warn(string msg)
    {
        // _warned is never reset, so at most one warning is logged for the whole run.
        if (_warned) return;

        _warned = true;
        Core.Log.Warning($"[{Name}] {msg}. The pause menu stays as it is.");
    }

    /// <summary>
    /// Copies src under an inactive holder, removes the copy's PlayMaker FSMs and localizers,
    /// and hands the copy to prepare.
    /// </summary>
    private static GameObject CloneInactive(GameObject src, string name, Action<GameObject> prepare)
    {
        // Built under an inactive holder, so the copy stays inactive while it is being changed.
        var holder = new GameObject("QoL clone holder");
        holder.SetActive(false);

        try
        {
            var go = Object.Instantiate(src, holder.transform);
            go.name = name;

            foreach (var behaviour in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour == null) continue;

                string typeName = behaviour.GetIl2CppType().Name;

                // DestroyImmediate, not Destroy, so the components are already gone when prepare
                // runs in the same frame.
                if (behaviour.TryCast<PlayMakerFSM>() != null || typeName.Contains("Localiz"))
                {
                    // The FSM would still drive the original's logic, and the localizer would
                    // overwrite the text set in prepare.
                    Object.DestroyImmediate(behaviour);
                }
            }

            prepare(go);
            return go;
        }
        finally
        {
            // If prepare throws, the copy is still under the holder and is destroyed along with
            // it.
            Object.Destroy(holder);
        }
    }

    private static UnityEvent Event(Action action)
    {
        var e = new UnityEvent();
        e.AddListener(action);
        return e;
    }

    /// <summary>
    /// Throws instead of returning null, so a missing text aborts the whole build and TryBuild
    /// cleans up.
    /// </summary>
    private static TMP_Text Text(Transform t) =>
        t != null && t.GetComponent<TMP_Text>() is { } text ? text : throw new Exception(
            $"'{t?.name}' has no text");

    // ---- the pause menu row ---------------------------------------------------------

    private GameObject BuildRow(GameObject saveQuit, Transform parent, GameObject system)
    {
        GameObject row = null;
        // The copy is taken from inside prepare; it is assigned there before anything in prepare
        // can throw.
        CloneInactive(saveQuit, RowName, go =>
        {
            row = go;

            var text = Text(go.transform);
            var main = Text(saveQuit.transform);
            _rowText = text;
            text.text = RowText;
            text.color = RowNormal;

            // Widen the hit area to fit the longer label; the labels are right-aligned, so
            // the extra width grows to the left.
            var box = go.GetComponent<BoxCollider>();
            var mainBox = saveQuit.GetComponent<BoxCollider>();
            if (box != null && mainBox != null)
            {
                float mainWidth = main.GetPreferredValues("SAVE & QUIT").x;
                float rowWidth = main.GetPreferredValues(RowName).x;
                Vector3 size = mainBox.size;
                Vector3 center = mainBox.center;

                // The collider is scaled by the ratio of the label widths. For example, size.x 2
                // with widths 100 and 170 gives 3.4. If the width can't be measured, a factor of
                // 1.7 is used instead.
                float width = mainWidth > 0f ? size.x * rowWidth / mainWidth : size.x * 1.7f;
                // The right edge stays fixed. For example, center 0 and size 2 give a right edge
                // at 1; a width of 3.4 then centres at -0.7.
                float right = center.x + size.x / 2f;

                // The row sits one text line below the original, measured from the text itself.
                float line = main.GetPreferredValues("A\nA").y - main.GetPreferredValues("A").y;
                if (line <= 0f) line = 0.706f;

                box.size = new Vector3(width, size.y, size.z);
                box.center = new Vector3(right - width / 2f, center.y - line, center.z);
            }

            var selectable = go.GetComponent<ControllerSelectable>() ??
                             throw new Exception("SAVE & QUIT has no ControllerSelectable");

            // The row no longer talks to the menu's FSM; using it opens our dialog.
            selectable.TargetFSM = null;
            // Copied explicit links would point at SAVE & QUIT's neighbours.
            if (selectable.ExplicitNavigation != null)
                selectable.ExplicitNavigation.UseExplicit = false;

            selectable.OnSelect = Event(() => { if (_rowText != null) _rowText.color = RowHover; });
            selectable.OnDeselect = Event(() => { if (_rowText != null) _rowText.color = RowNormal; });
            selectable.OnUse = Event(OpenDialog);

            go.transform.SetParent(parent, false);
            go.transform.SetSiblingIndex(saveQuit.transform.GetSiblingIndex() + 1);
            // Activated only after it is parented under the live menu.
            go.SetActive(true);

            // Keyboard/gamepad selection goes through the menu's selector array, so the row
            // is inserted there right after SAVE & QUIT.
            var selector = system.GetComponent<ControllerSelector>();
            var saveQuitSel = saveQuit.GetComponent<ControllerSelectable>();
            if (selector != null && saveQuitSel != null)
            {
                selector.Selectables = InsertAfter(selector.Selectables, selectable, saveQuitSel);
            }
            else
            {
                Core.Log.Warning($"[{Name}] QUIT WITHOUT SAVING can't be reached with keyboard/gamepad; mouse only");
            }
        });

        return row;
    }

    // ---- the confirm dialog ---------------------------------------------------------

    private GameObject BuildDialog(GameObject callIt, Transform pause)
    {
        GameObject dialog = null;
        CloneInactive(callIt, DialogName, go =>
        {
            dialog = go;

            var root = go.transform;
            Text(root.Find("call it a day")).text = "QUIT WITHOUT SAVING?";

            // Every child of Explanations is hidden except the explanation text, which
            // carries the warning.
            var explanations = root.Find("Explanations");
            if (explanations != null)
            {
                // All children are hidden first; the explanation text is turned back on below.
                for (int i = 0; i < explanations.childCount; i++) explanations.GetChild(i).gameObject.SetActive(false);
            }

            var explanation = explanations?.Find("'Explanation text:'");
            if (explanation != null)
            {
                explanation.gameObject.SetActive(true);
                Text(explanation).text = Warning;
            }

            var options = root.Find("Options") ?? throw new Exception("dialog has no Options");
            var yes = options.Find("YES") ?? throw new Exception("dialog has no YES");
            var no = options.Find("NO") ?? throw new Exception("dialog has no NO");

            _yesText = Text(yes);
            _noText = Text(no);
            _yesText.text = "QUIT";
            CenterOver(_yesText, _noText);

            _arrow = root.Find("arrow")?.gameObject;
            if (_arrow != null)
            {
                // Remember how far the arrow sits from the options, so Select can move it.
                Vector3 local = _arrow.transform.parent.InverseTransformPoint(yes.position);
                // The arrow's vertical offset from YES, measured in the arrow's parent space.
                _arrowOffset = _arrow.transform.localPosition.y - local.y;
                _arrow.SetActive(true);
            }

            var yesSel = yes.GetComponent<ControllerSelectable>() ?? throw new Exception("YES has no ControllerSelectable");
            var noSel = no.GetComponent<ControllerSelectable>() ?? throw new Exception("NO has no ControllerSelectable");
            foreach (var sel in new[] { yesSel, noSel })
            {
                sel.TargetFSM = null;
                if (sel.ExplicitNavigation != null) sel.ExplicitNavigation.UseExplicit = false;
            }

            yesSel.OnSelect = Event(() => Select(true));
            noSel.OnSelect = Event(() => Select(false));
            // Drop the deselect events copied from the original dialog.
            yesSel.OnDeselect = new UnityEvent();
            noSel.OnDeselect = new UnityEvent();
            yesSel.OnUse = Event(Quit);
            noSel.OnUse = Event(CloseDialog);

            var optionsSel = options.GetComponent<ControllerSelector>();
            if (optionsSel != null)
            {
                // The copied selector's list is replaced, so only these two options can be
                // selected.
                optionsSel.Selectables = new Il2CppReferenceArray<ControllerSelectable>(2) { [0] = yesSel, [1] = noSel };
                // NO is selected by default, so confirming right away doesn't quit.
                optionsSel.DefaultSelection = noSel;
                optionsSel.DefaultSelectionIsNull = false;
                // Backing out of the dialog returns to the system menu.
                optionsSel.OnClose = Event(CloseDialog);
            }

            Select(false); // the safe choice is what shows when it opens

            go.transform.SetParent(pause, false);
            // The copy takes the original dialog's place on screen.
            go.transform.localPosition = callIt.transform.localPosition;
            // Kept hidden until OpenDialog.
            go.SetActive(false);
        });

        return dialog;
    }

    // Lines YES up with NO's left edge after its text changed, and fits its hit area to it.
    private static void CenterOver(TMP_Text yes, TMP_Text no)
    {
        float yesWidth = yes.GetPreferredValues(yes.text).x;
        float noWidth = no.GetPreferredValues(no.text).x;
        if (yesWidth <= 0f || noWidth <= 0f) return;

        var yesT = yes.transform;
        var noT = no.transform;
        var local = yesT.localPosition;
        // Aligns the left edges, taking localPosition.x as the text's centre. For example, NO at 0
        // with width 1 and YES with width 2 puts YES at 0.5, so both left edges are at -0.5.
        float middle = noT.localPosition.x - noWidth / 2f + yesWidth / 2f;
        yesT.localPosition = new Vector3(middle, local.y, local.z);

        // The collider keeps its right edge and is resized to the new text.
        var box = yesT.GetComponent<BoxCollider>();
        if (box == null) return;
        var size = box.size;
        var center = box.center;
        float right = center.x + size.x / 2f;
        // Adds 0.4 of padding to the text width, but never goes below half the old width.
        float width = Math.Max(yesWidth + 0.4f, size.x * 0.5f);
        box.size = new Vector3(width, size.y, size.z);
        box.center = new Vector3(right - width / 2f, center.y, center.z);
    }

    private static Il2CppReferenceArray<T> InsertAfter<T>(Il2CppReferenceArray<T> old, T item, T after)
        where T : Il2CppObject
    {
        // A null array is treated as empty, and the result then holds only item.
        int length = old?.Length ?? 0;
        var next = new Il2CppReferenceArray<T>(length + 1);
        int n = 0;
        bool done = false;

        for (int i = 0; i < length; i++)
        {
            next[n++] = old[i];
            // Compared by Pointer, so two managed wrappers of the same underlying object still
            // count as a match.
            if (!done && old[i] != null && old[i].Pointer == after.Pointer)
            {
                next[n++] = item;
                done = true;
            }
        }

        // If after isn't found, item goes at the end, where n == length.
        if (!done) next[n] = item;
        return next;
    }
}
