// Stand-in for MelonLoader's preferences: categories of typed entries stored in plain TOML-style
// text files ("[Category]" lines, then "Key = value" lines). The default file is
// UserData/MelonPreferences.cfg; a category given SetFilePath lives in its own file. Stored values
// win over CreateEntry defaults; Load re-reads every file and fires OnEntryValueChanged on changes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MelonLoader.Preferences;
using MelonLoader.Utils;

namespace MelonLoader.Preferences
{
    public abstract class ValueValidator
    {
        public abstract object EnsureValid(object value);
    }
}

namespace MelonLoader
{
    public class MelonEvent<T1, T2>
    {
        private readonly List<Action<T1, T2>> _subscribers = new List<Action<T1, T2>>();

        public void Subscribe(Action<T1, T2> action)
        {
            if (action != null) _subscribers.Add(action);
        }

        public void Invoke(T1 a, T2 b)
        {
            foreach (var s in _subscribers.ToArray())
            {
                try { s(a, b); }
                catch (Exception ex) { Console.WriteLine("[MelonLoader] [Error] " + ex); }
            }
        }
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> _categories = new List<MelonPreferences_Category>();
        // Raw stored text per file, category and key, as last read from (or written to) disk.
        private static readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> _stored =
            new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();

        internal static string DefaultFile => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            var cat = _categories.FirstOrDefault(c => c.Identifier == identifier);
            if (cat == null)
            {
                cat = new MelonPreferences_Category(identifier, displayName);
                _categories.Add(cat);
            }
            return cat;
        }

        public static void Load()
        {
            var files = new HashSet<string>(_stored.Keys) { DefaultFile };
            foreach (var c in _categories) files.Add(c.FilePath);
            foreach (var f in files) ReadFile(f);
            foreach (var c in _categories) c.ApplyStored(true);
        }

        public static void Save()
        {
            var files = new HashSet<string>(_categories.Select(c => c.FilePath));
            if (_stored.ContainsKey(DefaultFile)) files.Add(DefaultFile);
            foreach (var file in files)
            {
                var sb = new StringBuilder();
                var cats = _categories.Where(c => c.FilePath == file).ToList();
                foreach (var c in cats)
                    c.Write(sb, Stored(file, c.Identifier));
                // Categories of the file that nobody created this run are kept as they were.
                if (_stored.TryGetValue(file, out var old))
                    foreach (var kv in old.Where(kv => cats.All(c => c.Identifier != kv.Key)))
                    {
                        sb.Append('[').Append(kv.Key).Append("]\n");
                        foreach (var e in kv.Value) sb.Append(e.Key).Append(" = ").Append(e.Value).Append('\n');
                        sb.Append('\n');
                    }
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, sb.ToString());
                _stored[file] = Parse(sb.ToString());
            }
        }

        internal static Dictionary<string, string> Stored(string file, string category)
        {
            return _stored.TryGetValue(file, out var cats) && cats.TryGetValue(category, out var keys) ? keys : null;
        }

        internal static void ReadFile(string file)
        {
            if (!File.Exists(file)) return;
            try { _stored[file] = Parse(File.ReadAllText(file)); }
            catch (IOException ex) { Console.WriteLine("[MelonLoader] [Warning] Could not read " + file + ": " + ex.Message); }
        }

        private static Dictionary<string, Dictionary<string, string>> Parse(string text)
        {
            var result = new Dictionary<string, Dictionary<string, string>>();
            Dictionary<string, string> cur = null;
            foreach (var raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    string name = Unquote(line.Substring(1, line.Length - 2).Trim());
                    if (!result.TryGetValue(name, out cur)) result[name] = cur = new Dictionary<string, string>();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0 || cur == null) continue;
                // The raw text after the first '=' is kept whole, unlike TOML, which drops an
                // inline # comment and reads a multi-line array or string across lines. So a
                // trailing comment stays part of the value, and such a value is cut at its first
                // line. For most types Apply then fails to convert it and the entry keeps its
                // value, while a string entry takes the whole text.
                cur[Unquote(line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            return result;
        }

        internal static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        internal static string Unquote(string s)
        {
            if (s.Length < 2 || s[0] != '"' || s[s.Length - 1] != '"') return s;
            var sb = new StringBuilder();
            for (int i = 1; i < s.Length - 1; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length - 1)
                {
                    c = s[++i];
                    if (c == 'n') c = '\n';
                    else if (c == 't') c = '\t';
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }

    public class MelonPreferences_Category
    {
        private readonly List<MelonPreferences_Entry> _entries = new List<MelonPreferences_Entry>();
        private string _filePath;

        internal MelonPreferences_Category(string identifier, string displayName)
        {
            Identifier = identifier;
            DisplayName = displayName;
        }

        public string Identifier { get; }
        public string DisplayName { get; }
        internal string FilePath => _filePath ?? MelonPreferences.DefaultFile;

        // Moves the category to its own file and takes the values stored there.
        public void SetFilePath(string filePath)
        {
            _filePath = Path.GetFullPath(filePath);
            MelonPreferences.ReadFile(_filePath);
            ApplyStored(true);
        }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
            string description = null, bool is_hidden = false, bool dont_save_default = false,
            ValueValidator validator = null, string oldIdentifier = null)
        {
            var existing = _entries.FirstOrDefault(e => e.Identifier == identifier);
            if (existing != null) return (MelonPreferences_Entry<T>)existing;
            var entry = new MelonPreferences_Entry<T>(identifier, default_value, dont_save_default, validator);
            var stored = MelonPreferences.Stored(FilePath, Identifier);
            if (stored != null && (stored.TryGetValue(identifier, out var raw) || (oldIdentifier != null && stored.TryGetValue(oldIdentifier, out raw))))
                entry.Apply(raw, false);
            _entries.Add(entry);
            return entry;
        }

        internal void ApplyStored(bool notify)
        {
            var stored = MelonPreferences.Stored(FilePath, Identifier);
            if (stored == null) return;
            foreach (var e in _entries)
                if (stored.TryGetValue(e.Identifier, out var raw)) e.Apply(raw, notify);
        }

        internal void Write(StringBuilder sb, Dictionary<string, string> stored)
        {
            sb.Append('[').Append(Identifier).Append("]\n");
            foreach (var e in _entries)
                if (!e.SkipSave) sb.Append(e.Identifier).Append(" = ").Append(e.Format()).Append('\n');
            // Keys in the file that no entry claims are kept.
            if (stored != null)
                foreach (var kv in stored.Where(kv => _entries.All(e => e.Identifier != kv.Key)))
                    sb.Append(kv.Key).Append(" = ").Append(kv.Value).Append('\n');
            sb.Append('\n');
        }
    }

    public abstract class MelonPreferences_Entry
    {
        protected MelonPreferences_Entry(string identifier) { Identifier = identifier; }
        public string Identifier { get; }
        internal abstract bool SkipSave { get; }
        internal abstract string Format();
        internal abstract void Apply(string raw, bool notify);
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        private readonly T _default;
        private readonly bool _dontSaveDefault;
        private readonly ValueValidator _validator;
        private T _value;

        internal MelonPreferences_Entry(string identifier, T defaultValue, bool dontSaveDefault, ValueValidator validator)
            : base(identifier)
        {
            _default = defaultValue;
            _dontSaveDefault = dontSaveDefault;
            _validator = validator;
            _value = Validate(defaultValue);
        }

        public MelonEvent<T, T> OnEntryValueChanged { get; } = new MelonEvent<T, T>();

        public T Value
        {
            get => _value;
            set
            {
                value = Validate(value);
                T old = _value;
                if (EqualityComparer<T>.Default.Equals(old, value)) return;
                _value = value;
                OnEntryValueChanged.Invoke(old, value);
            }
        }

        private T Validate(T v) => _validator != null ? (T)_validator.EnsureValid(v) : v;

        internal override bool SkipSave => _dontSaveDefault && EqualityComparer<T>.Default.Equals(_value, _default);

        internal override string Format()
        {
            object v = _value;
            switch (v)
            {
                case null: return "\"\"";
                case string s: return MelonPreferences.Quote(s);
                case bool b: return b ? "true" : "false";
                case Enum e: return MelonPreferences.Quote(e.ToString());
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return MelonPreferences.Quote(v.ToString());
            }
        }

        // Unparseable text keeps the current value.
        internal override void Apply(string raw, bool notify)
        {
            T parsed;
            try
            {
                string s = MelonPreferences.Unquote(raw);
                if (typeof(T) == typeof(string)) parsed = (T)(object)s;
                else if (typeof(T).IsEnum)
                {
                    if (!Enum.TryParse(typeof(T), s, true, out object e)) return;
                    parsed = (T)e;
                }
                else parsed = (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception) { return; }
            if (notify) Value = parsed;
            else _value = Validate(parsed);
        }
    }
}
