// Stand-in for MelonLoader's MelonLogger: writes each line to the console, prefixed with the mod's name.
namespace MelonLoader;

public static class MelonLogger
{
    // Every line written, so that a host can read the log back.
    public static event Action<string>? Written;

    public class Instance
    {
        private readonly string _name;

        public Instance(string name) => _name = name;

        public void Msg(string txt) => Write("", txt);
        public void Warning(string txt) => Write("[WARNING] ", txt);
        public void Error(string txt) => Write("[ERROR] ", txt);

        private void Write(string level, string txt)
        {
            var line = $"[{_name}] {level}{txt}";
            Console.WriteLine(line);
            Written?.Invoke(line);
        }
    }
}
