// Stand-in for BepInEx.Configuration (not served here): a BepInEx-style .cfg file that is read when present and
// written, with every bound entry, whenever an entry is bound.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public T DefaultValue { get; internal set; }
        /// <summary>
        /// A plain property here: setting it writes nothing until the next Bind saves the file,
        /// unlike BepInEx, which by default saves when a value is set.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly BepInPlugin _owner;
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Key, string Description, Type Type, object Default, Func<object> Value)> _entries
            = new List<(string, string, string, Type, object, Func<object>)>();

        public ConfigFile(string path, BepInPlugin owner)
        {
            _path = path;
            _owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, Value = defaultValue };
            // A value that does not convert keeps the default, as the loader does.
            if (_read.TryGetValue((section, key), out var text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
                catch (Exception) { }
            }
            _entries.Add((section, key, description, typeof(T), defaultValue, () => entry.Value));
            Save();
            return entry;
        }

        /// <summary>
        /// Writes only the bound entries; BepInEx also writes back entries that were read from the
        /// file but never bound.
        /// </summary>
        private void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"## Settings file was created by plugin {_owner?.Name} v{_owner?.Version}");
            sb.AppendLine($"## Plugin GUID: {_owner?.GUID}");
            string section = null;
            foreach (var e in _entries)
            {
                if (e.Section != section) { section = e.Section; sb.AppendLine().AppendLine($"[{section}]"); }
                sb.AppendLine().AppendLine($"## {e.Description}").AppendLine($"# Setting type: {e.Type.Name}")
                  .AppendLine($"# Default value: {e.Default}").AppendLine($"{e.Key} = {e.Value()}");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }
    }
}
