// Stand-in for MelonLoader: the mod base class and its callbacks, the mod list, the logger
// (to standard output) and preferences read from UserData/MelonPreferences.cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MelonLoader.Utils;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
    }

    public abstract class MelonTypeBase<T>
    {
        public static readonly List<T> RegisteredMelons = new();

        private MelonLogger.Instance _logger;
        public MelonInfoAttribute Info { get; set; }
        public MelonLogger.Instance LoggerInstance => _logger ??= new MelonLogger.Instance(Info.Name);
    }

    public abstract class MelonMod : MelonTypeBase<MelonMod>
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;
            public Instance(string name) => _name = name;
            public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
            public void Warning(string text) => Console.WriteLine($"[{_name}] [Warning] {text}");
        }
    }

    public static class MelonPreferences
    {
        public static MelonPreferences_Category CreateCategory(string identifier) => new(identifier);
    }

    public class MelonPreferences_Category
    {
        private readonly Dictionary<string, string> _written = new();

        // What the user wrote under [Category] as `Name = value` lines.
        internal MelonPreferences_Category(string id)
        {
            // Values are only read here: nothing writes MelonPreferences.cfg back, whereas
            // MelonLoader saves its entries to that file. Only plain Name = value lines are
            // understood, not the file's full TOML.
            string path = Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");
            if (!File.Exists(path)) return;
            string section = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (section == id && eq > 0) _written[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim().Trim('"');
            }
        }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value) => new()
        {
            Value = _written.TryGetValue(identifier, out string v) ? (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture) : default_value
        };
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory => Path.GetFullPath("UserData");
    }
}
