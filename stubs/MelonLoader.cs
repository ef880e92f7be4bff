// Stand-in for MelonLoader, not MelonLoader: the mod base class and its info attribute, a logger
// that prints, and preferences read from and written to UserData/MelonPreferences.cfg.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelonLoader
{
    /// <summary>
    /// Mods get the MelonMod hooks, which only a host calls here. Preferences live in one file:
    /// CreateEntry takes a saved value from it when one fits, and Save rewrites it from every
    /// category made so far.
    /// </summary>
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public MelonInfoAttribute(Type type, string name, string version, string author) { SystemType = type; Name = name; Version = version; Author = author; }
    }

    public static class MelonLogger
    {
        public static void Msg(string s) { Console.WriteLine("[log] " + s); }
        public static void Warning(string s) { Console.WriteLine("[warn] " + s); }
    }

    public static class MelonEnvironment
    {
        /// <summary>The game's folder; UserData lies inside it.</summary>
        public static string GameRootDirectory { get; set; } = Directory.GetCurrentDirectory();
        public static string UserDataDirectory => Path.Combine(GameRootDirectory, "UserData");
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public string DisplayName { get; internal set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class MelonPreferences_Category
    {
        public string Identifier { get; internal set; }
        public readonly List<MelonPreferences_Entry> Entries = new();

        /// <summary>Takes the saved value when the file has one that fits the type, else the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue, string displayName = null)
        {
            var e = Entries.OfType<MelonPreferences_Entry<T>>().FirstOrDefault(x => x.Identifier == identifier);
            if (e != null) return e;
            e = new MelonPreferences_Entry<T> { Identifier = identifier, DisplayName = displayName ?? identifier, Value = defaultValue };
            if (MelonPreferences.Saved().TryGetValue((Identifier, identifier), out var text))
            {
                try { e.Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T)); }
                catch (Exception) { MelonLogger.Warning("Preference " + identifier + ": can't read \"" + text + "\"; using " + defaultValue + "."); }
            }
            Entries.Add(e);
            return e;
        }
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> _categories = new();
        private static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            var c = GetCategory(identifier);
            if (c == null) { c = new MelonPreferences_Category { Identifier = identifier }; _categories.Add(c); }
            return c;
        }
        public static MelonPreferences_Category GetCategory(string identifier) => _categories.FirstOrDefault(c => c.Identifier == identifier);
        public static IEnumerable<MelonPreferences_Category> Categories => _categories;

        /// <summary>Reads the file as TOML sections of key = value lines.</summary>
        internal static Dictionary<(string, string), string> Saved()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(FilePath)) return values;
            string section = "";
            foreach (var raw in File.ReadAllLines(FilePath))
            {
                var line = raw.Trim();
                // Only [section] headers and bare key = value lines are read. Quotes are stripped
                // from the ends with no escape handling, and arrays, inline tables and trailing
                // comments are not understood as TOML would have them.
                if (line.StartsWith("[")) { section = line.Trim('[', ']').Trim('"'); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) values[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim().Trim('"');
            }
            return values;
        }

        public static void Save()
        {
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            var lines = new List<string>();
            foreach (var c in _categories)
            {
                lines.Add("[\"" + c.Identifier + "\"]");
                foreach (var e in c.Entries)
                    lines.Add(e.Identifier + " = " + (e.BoxedValue is string || e.BoxedValue is Enum ? "\"" + e.BoxedValue + "\"" : Convert.ToString(e.BoxedValue, System.Globalization.CultureInfo.InvariantCulture)));
                lines.Add("");
            }
            File.WriteAllLines(FilePath, lines);
        }
    }
}
