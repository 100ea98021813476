using Il2CppUnityStandardAssets.Characters.FirstPerson;
using MelonLoader;
using UnityEngine;

namespace BluePrinceQoL.Features;

// The player is Unity's standard first-person controller: its component holds the walk speed (the
// stroll key held) and the run speed (the normal one, raised by the running shoes). Each frame they
// are set to the game's own values times the multipliers. A value the game writes itself becomes the
// new vanilla value, so the multipliers never compound.
public class MoveSpeedFeature : Feature
{
    public override string Name => "MoveSpeed";
    protected override string Description => "Walking and running speed (1 = the game's normal speed)";

    private const string PlayerPath = "__SYSTEM/FPS Home/FPSController - Prince";
    // the MODS menu's slider range
    private const float MinMultiplier = 0.5f;
    private const float MaxMultiplier = 3f;

    private MelonPreferences_Entry<float> _walk;
    private MelonPreferences_Entry<float> _run;

    private FirstPersonController _controller;
    private nint _controllerPtr;
    private float _nextSearch;
    // the game's own speeds, and whether the controller holds ours (then _walkSet / _runSet)
    private float _walkBase, _runBase;
    private float _walkSet, _runSet;
    private bool _applied;

    /// <summary>
    /// Updates keep running while disabled, so the frame after switching off can write the game's
    /// values back.
    /// </summary>
    public override bool UpdateWhenDisabled => true;

    protected override void CreatePrefs()
    {
        _walk = Core.Prefs.CreateEntry("MoveSpeed_WalkMultiplier", 1f, "MoveSpeed: walk speed",
            "Speed while you hold the stroll key. Step costs don't change.");
        _run = Core.Prefs.CreateEntry("MoveSpeed_RunMultiplier", 1f, "MoveSpeed: run speed",
            "Your normal speed, including running shoes. Step costs don't change.");
    }

    public override void OnSceneLoaded(string sceneName)
    {
        // The pointer is kept, so a player object that survives the load keeps its recorded base
        // speeds.
        _controller = null;
        _nextSearch = 0f;
    }

    public override void OnUpdate()
    {
        if (!Enabled && !_applied) return; // off, and the game's values are in place
        var c = Controller();
        if (c == null) return;

        // a value we did not write (running shoes) is the game's new one
        if (!_applied || c.m_WalkSpeed != _walkSet) _walkBase = c.m_WalkSpeed;
        if (!_applied || c.m_RunSpeed != _runSet) _runBase = c.m_RunSpeed;

        // A stored multiplier outside the slider range is held to 0.5–3. For example, a base of 4
        // at 5× gives 12.
        float walk = Enabled ? _walkBase * Mathf.Clamp(_walk.Value, MinMultiplier, MaxMultiplier) : _walkBase;
        float run = Enabled ? _runBase * Mathf.Clamp(_run.Value, MinMultiplier, MaxMultiplier) : _runBase;
        // Writing and logging happen only when a speed changes, not every frame.
        if (walk != c.m_WalkSpeed || run != c.m_RunSpeed)
        {
            Core.Log.Msg($"[{Name}] walk {c.m_WalkSpeed:0.##} -> {walk:0.##}, run {c.m_RunSpeed:0.##} -> {run:0.##}");
            c.m_WalkSpeed = walk;
            c.m_RunSpeed = run;
        }
        _walkSet = walk;
        _runSet = run;
        // Once disabled, the game's values are written back on one frame and _applied becomes
        // false. From then on the early return at the top skips all work.
        _applied = Enabled;
    }

    private FirstPersonController Controller()
    {
        if (_controller != null) return _controller;
        // Unscaled time, so the once-a-second search also runs while the game is paused.
        if (Time.unscaledTime < _nextSearch) return null;
        _nextSearch = Time.unscaledTime + 1f; // the player object appears after its scene
        var go = GameObject.Find(PlayerPath);
        _controller = go != null ? go.GetComponent<FirstPersonController>() : null;
        // another player object holds the game's values; the same one (kept over a load) holds ours
        if (_controller != null && _controller.Pointer != _controllerPtr)
        {
            _controllerPtr = _controller.Pointer;
            _applied = false;
        }
        return _controller;
    }
}
