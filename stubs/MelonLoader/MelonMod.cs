// Stand-in for MelonLoader's MelonMod, MelonInfo and MelonGame: the base a mod derives from and the
// attributes through which the loader finds it. Only what BluePrinceQoL uses.
using HarmonyLib;

namespace MelonLoader;

public abstract class MelonMod
{
    public MelonLogger.Instance LoggerInstance { get; internal set; } = new("Mod");
    public Harmony HarmonyInstance { get; internal set; } = new("Mod");

    public virtual void OnInitializeMelon() { }
    public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
    public virtual void OnUpdate() { }
    public virtual void OnLateUpdate() { }
    public virtual void OnGUI() { }

    // The loader's part: a mod gets its logger and Harmony instance under its MelonInfo name.
    public static MelonMod Create(Type type, string name)
    {
        var mod = (MelonMod)Activator.CreateInstance(type)!;
        mod.LoggerInstance = new MelonLogger.Instance(name);
        mod.HarmonyInstance = new Harmony(name);
        return mod;
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    public Type SystemType { get; }
    public string Name { get; }

    public MelonInfoAttribute(Type type, string name, string version, string author)
    {
        SystemType = type;
        Name = name;
    }
}

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class MelonGameAttribute : Attribute
{
    public string Developer { get; }
    public string Name { get; }

    public MelonGameAttribute(string developer, string name)
    {
        Developer = developer;
        Name = name;
    }

    public bool IsCompatible(string developer, string name) => Developer == developer && Name == name;
}
