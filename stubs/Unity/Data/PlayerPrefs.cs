// Stand-in for UnityEngine.PlayerPrefs (Unity engine preferences): int, float and string values kept in a small text file
// under Application.persistentDataPath, written on every Set and on Save, so a second run reads them back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        const string k_FileName = "playerprefs.txt";

        enum Kind
        {
            Int,
            Float,
            String,
        }

        struct Entry
        {
            public Kind kind;
            public int intValue;
            public float floatValue;
            public string stringValue;
        }

        static readonly object s_Lock = new object();
        static Dictionary<string, Entry> s_Values;
        static string s_LoadedPath;

        static PlayerPrefs()
        {
            // A fresh world re-reads the file; the stored preferences themselves survive, as they do between runs.
            EngineLoop.Reset += DropCache;
        }

        public static int GetInt(string key)
        {
            return GetInt(key, 0);
        }

        public static int GetInt(string key, int defaultValue)
        {
            lock (s_Lock)
            {
                return Values().TryGetValue(key, out Entry e) && e.kind == Kind.Int ? e.intValue : defaultValue;
            }
        }

        public static void SetInt(string key, int value)
        {
            Set(key, new Entry { kind = Kind.Int, intValue = value });
        }

        public static float GetFloat(string key, float defaultValue)
        {
            lock (s_Lock)
            {
                return Values().TryGetValue(key, out Entry e) && e.kind == Kind.Float ? e.floatValue : defaultValue;
            }
        }

        public static void SetFloat(string key, float value)
        {
            Set(key, new Entry { kind = Kind.Float, floatValue = value });
        }

        public static string GetString(string key)
        {
            return GetString(key, "");
        }

        public static string GetString(string key, string defaultValue)
        {
            lock (s_Lock)
            {
                return Values().TryGetValue(key, out Entry e) && e.kind == Kind.String ? e.stringValue : defaultValue;
            }
        }

        public static void SetString(string key, string value)
        {
            Set(key, new Entry { kind = Kind.String, stringValue = value ?? "" });
        }

        public static bool HasKey(string key)
        {
            lock (s_Lock)
            {
                return key != null && Values().ContainsKey(key);
            }
        }

        public static void Save()
        {
            lock (s_Lock)
            {
                Write();
            }
        }

        // The file the preferences live in (for the host and tests).
        internal static string FilePath
        {
            get { return Path.Combine(Application.persistentDataPath, k_FileName); }
        }

        // Forgets the in-memory copy; the next read loads the file again.
        internal static void DropCache()
        {
            lock (s_Lock)
            {
                s_Values = null;
                s_LoadedPath = null;
            }
        }

        static void Set(string key, Entry entry)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            lock (s_Lock)
            {
                Values()[key] = entry;
                Write();
            }
        }

        static Dictionary<string, Entry> Values()
        {
            string path = FilePath;
            if (s_Values != null && s_LoadedPath == path)
            {
                return s_Values;
            }
            s_Values = new Dictionary<string, Entry>(StringComparer.Ordinal);
            s_LoadedPath = path;
            if (!File.Exists(path))
            {
                return s_Values;
            }
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                // One preference a line: kind, tab, key, tab, value (tabs, newlines and backslashes escaped).
                string[] parts = line.Split('\t');
                if (parts.Length != 3)
                {
                    continue;
                }
                string key = Unescape(parts[1]);
                string text = Unescape(parts[2]);
                var entry = new Entry();
                switch (parts[0])
                {
                    case "i":
                        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out entry.intValue))
                        {
                            continue;
                        }
                        entry.kind = Kind.Int;
                        break;
                    case "f":
                        if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out entry.floatValue))
                        {
                            continue;
                        }
                        entry.kind = Kind.Float;
                        break;
                    case "s":
                        entry.kind = Kind.String;
                        entry.stringValue = text;
                        break;
                    default:
                        continue;
                }
                s_Values[key] = entry;
            }
            return s_Values;
        }

        static void Write()
        {
            if (s_Values == null)
            {
                return;
            }
            string path = FilePath;
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, Entry> pair in s_Values)
            {
                string kind;
                string text;
                switch (pair.Value.kind)
                {
                    case Kind.Int:
                        kind = "i";
                        text = pair.Value.intValue.ToString(CultureInfo.InvariantCulture);
                        break;
                    case Kind.Float:
                        kind = "f";
                        text = pair.Value.floatValue.ToString("R", CultureInfo.InvariantCulture);
                        break;
                    default:
                        kind = "s";
                        text = pair.Value.stringValue;
                        break;
                }
                sb.Append(kind).Append('\t').Append(Escape(pair.Key)).Append('\t').Append(Escape(text)).Append('\n');
            }
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                string temp = path + ".tmp";
                File.WriteAllText(temp, sb.ToString(), new UTF8Encoding(false));
                File.Move(temp, path, true);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogWarning("PlayerPrefs: could not write " + path + ": " + e.Message);
            }
        }

        static string Escape(string text)
        {
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0)
            {
                return text;
            }
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 >= text.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char n = text[++i];
                switch (n)
                {
                    case 't': sb.Append('\t'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    default: sb.Append(n); break;
                }
            }
            return sb.ToString();
        }
    }
}
