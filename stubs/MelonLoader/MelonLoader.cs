// Stand-in for MelonLoader, the loader that starts the mods: the mod base class, its logger,
// MelonInfo, and a small working replacement of its preferences on UserData/MelonPreferences.cfg.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
        }

        public Type SystemType { get; }
        public string Name { get; }
    }

    public abstract class MelonMod
    {
        private MelonLogger.Instance _logger;

        // The logger is named after the mod's MelonInfo, as the loader names it.
        public MelonLogger.Instance LoggerInstance =>
            _logger ??= new MelonLogger.Instance(GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>().Name);

        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnUpdate()
        {
        }

        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
        }

        public virtual void OnDeinitializeMelon()
        {
        }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;

            public Instance(string name)
            {
                _name = name;
            }

            public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");

            public void Error(string text) => Console.Error.WriteLine($"[{_name}] {text}");
        }
    }

    public static class MelonPreferences
    {
        private static readonly Dictionary<string, MelonPreferences_Category> _categories = new();

        // Relative: under the working directory, the game's folder.
        internal static readonly string FilePath = Path.Combine("UserData", "MelonPreferences.cfg");

        // A category made again replaces the old one and reads its entries from the file afresh.
        public static MelonPreferences_Category CreateCategory(string identifier) =>
            _categories[identifier] = new MelonPreferences_Category(identifier);

        // What the loader does when the game closes: every category is written to the file.
        public static void Save()
        {
            foreach (var category in _categories.Values)
            {
                category.SaveToFile(false);
            }
        }

        internal static TomlDocument Load() =>
            File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty();
    }

    public class MelonPreferences_Category
    {
        private readonly string _identifier;

        // The file's table for this category, read once for all its entries.
        private readonly TomlTable _saved;

        // Each entry's current value as TOML, in creation order.
        private readonly List<(string Identifier, Func<TomlValue> Serialize)> _entries = new();

        internal MelonPreferences_Category(string identifier)
        {
            _identifier = identifier;
            _saved = MelonPreferences.Load().TryGetValue(identifier, out var table) ? table as TomlTable : null;
        }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name)
        {
            var entry = new MelonPreferences_Entry<T> { Value = default_value };
            // A value already in the file wins over the default.
            if (_saved != null && _saved.TryGetValue(identifier, out var saved))
            {
                entry.Value = TomletMain.To<T>(saved);
            }
            _entries.Add((identifier, () => TomletMain.ValueFrom(entry.Value)));
            return entry;
        }

        // Writes this category's table and keeps the file's other tables as they are.
        public void SaveToFile(bool printmsg)
        {
            var document = MelonPreferences.Load();
            var table = new TomlTable();
            foreach (var (identifier, serialize) in _entries)
            {
                table.PutValue(identifier, serialize());
            }
            document.Entries[_identifier] = table;
            // Every table under its own [header], the way a player reads and edits the file.
            foreach (var each in document.Entries.Values.OfType<TomlTable>())
            {
                each.ForceNoInline = true;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(MelonPreferences.FilePath));
            File.WriteAllText(MelonPreferences.FilePath, document.SerializedValue);
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }
}
