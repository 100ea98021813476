/*
 * Base for each feature: Init registers its "<Name>_Enabled" preference, then calls CreatePrefs so
 * a subclass adds its own entries and hooks; the scene and per-frame callbacks do nothing unless
 * overridden.
 */
using MelonLoader;

namespace BluePrinceQoL.Features;

public abstract class Feature
{
    public abstract string Name { get; }
    protected virtual string Description => "";
    protected virtual bool DefaultEnabled => true;

    private MelonPreferences_Entry<bool> _enabled;
    /// <summary>
    /// Reads the entry made in Init, so it cannot be read before Init has run.
    /// </summary>
    public bool Enabled => _enabled.Value;
    public virtual bool UpdateWhenDisabled => false;

    internal int Errors;

    public void Init()
    {
        _enabled = Core.Prefs.CreateEntry(Name + "_Enabled", DefaultEnabled,
            Name + ": enabled", Description);
        CreatePrefs();
    }

    protected virtual void CreatePrefs() { }

    public virtual void OnSceneLoaded(string sceneName) { }
    public virtual void OnUpdate() { }
    public virtual void OnLateUpdate() { }
    public virtual void OnGUI() { }
}
