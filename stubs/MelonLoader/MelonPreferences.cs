// Stand-in for MelonLoader's MelonPreferences: categories of typed entries, saved to and read back from
// UserData/MelonPreferences.cfg ("[Category]" then "Name = value" lines).
using System.Globalization;

namespace MelonLoader;

public static class MelonPreferences
{
    private static readonly List<MelonPreferences_Category> Categories = new();
    private static Dictionary<string, Dictionary<string, string>>? _file;

    public static string FilePath => Path.Combine("UserData", "MelonPreferences.cfg");

    public static MelonPreferences_Category CreateCategory(string identifier)
    {
        var c = Categories.Find(x => x.Identifier == identifier);
        if (c == null) Categories.Add(c = new MelonPreferences_Category(identifier));
        return c;
    }

    public static void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        using var w = new StreamWriter(FilePath);
        foreach (var c in Categories)
        {
            w.WriteLine($"[{c.Identifier}]");
            foreach (var e in c.Entries) w.WriteLine($"{e.Identifier} = {e.Serialize()}");
            w.WriteLine();
        }
        _file = null;
    }

    // Reads the file again and gives each entry its saved value.
    public static void Load()
    {
        _file = null;
        foreach (var c in Categories)
            foreach (var e in c.Entries)
                if (Saved(c.Identifier, e.Identifier) is { } saved) e.Deserialize(saved);
    }

    internal static string? Saved(string category, string identifier)
    {
        _file ??= Read();
        return _file.TryGetValue(category, out var c) && c.TryGetValue(identifier, out var v) ? v : null;
    }

    private static Dictionary<string, Dictionary<string, string>> Read()
    {
        var all = new Dictionary<string, Dictionary<string, string>>();
        if (!File.Exists(FilePath)) return all;
        Dictionary<string, string>? cur = null;
        foreach (var raw in File.ReadAllLines(FilePath))
        {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
                all[line[1..^1]] = cur = new Dictionary<string, string>();
            else if (cur != null && line.IndexOf('=') is var eq and > 0)
                cur[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }
        return all;
    }

    internal static string Format(object? v) => v switch
    {
        string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v?.ToString() ?? ""
    };

    /// <summary>
    /// This stub reads values back as plain text through Convert.ChangeType, so only strings and
    /// IConvertible types round-trip. MelonLoader instead stores preferences as TOML, so its format
    /// and supported types differ.
    /// </summary>
    internal static T Parse<T>(string text)
    {
        if (typeof(T) == typeof(string))
            return (T)(object)(text.Length >= 2 && text[0] == '"'
                ? text[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\")
                : text);
        return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }
}

public class MelonPreferences_Category
{
    internal readonly List<MelonPreferences_Entry> Entries = new();

    public string Identifier { get; }

    internal MelonPreferences_Category(string identifier) => Identifier = identifier;

    /// <summary>
    /// In this stub, display_name and description are ignored and not stored. MelonLoader, by
    /// contrast, keeps them as the entry's DisplayName and Description.
    /// </summary>
    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string? display_name = null,
        string? description = null)
    {
        if (GetEntry<T>(identifier) is { } existing) return existing;
        var e = new MelonPreferences_Entry<T>(identifier, default_value);
        if (MelonPreferences.Saved(Identifier, identifier) is { } saved) e.Deserialize(saved);
        Entries.Add(e);
        return e;
    }

    public MelonPreferences_Entry<T>? GetEntry<T>(string identifier) =>
        Entries.Find(e => e.Identifier == identifier) as MelonPreferences_Entry<T>;
}

public abstract class MelonPreferences_Entry
{
    public string Identifier { get; }

    protected MelonPreferences_Entry(string identifier) => Identifier = identifier;

    internal abstract string Serialize();
    internal abstract void Deserialize(string text);
}

public class MelonPreferences_Entry<T> : MelonPreferences_Entry
{
    private T _value;

    public MelonEvent<T, T> OnEntryValueChanged { get; } = new();

    public T Value
    {
        get => _value;
        set
        {
            var old = _value;
            _value = value;
            if (!EqualityComparer<T>.Default.Equals(old, value)) OnEntryValueChanged.Invoke(old, value);
        }
    }

    internal MelonPreferences_Entry(string identifier, T defaultValue) : base(identifier) => _value = defaultValue;

    internal override string Serialize() => MelonPreferences.Format(_value);

    internal override void Deserialize(string text)
    {
        try { Value = MelonPreferences.Parse<T>(text); }
        catch (FormatException) { }
    }
}

public class MelonEvent<T1, T2>
{
    private readonly List<Action<T1, T2>> _handlers = new();

    public void Subscribe(Action<T1, T2> handler) => _handlers.Add(handler);

    internal void Invoke(T1 a, T2 b)
    {
        foreach (var h in _handlers.ToArray()) h(a, b);
    }
}
