// Stand-in for UnityEngine.Resources (Unity engine asset loading): finds assets by path in the Resources folders the
// host registers. A ScriptableObject type reads `<path>.json`; other assets come from loaders other parts of the
// stand-in register, or from assets the host registers in code; anything else is missing and returns null.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly object s_Lock = new object();
        static readonly List<string> s_Roots = new List<string>();
        static readonly List<Func<string, Type, Object>> s_Loaders = new List<Func<string, Type, Object>>();
        static readonly Dictionary<string, Object> s_Registered = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<(string, Type), Object> s_Loaded = new Dictionary<(string, Type), Object>();
        static readonly Dictionary<(string, Type), Object> s_Builtin = new Dictionary<(string, Type), Object>();

        static Resources()
        {
            // A fresh world loads its assets again; the roots, loaders and registered assets are the host's and stay.
            EngineLoop.Reset += ClearLoaded;
        }

        public static T Load<T>(string path) where T : Object
        {
            return Load(path, typeof(T)) as T;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            return GetBuiltinResource(typeof(T), path) as T;
        }

        // ---- for the host and the rest of the stand-in ----

        // Adds a Resources folder (a directory whose contents are addressed by path without extension).
        internal static void AddRoot(string dir)
        {
            if (string.IsNullOrEmpty(dir))
            {
                return;
            }
            string full = Path.GetFullPath(dir);
            lock (s_Lock)
            {
                if (!s_Roots.Contains(full))
                {
                    s_Roots.Add(full);
                }
            }
        }

        internal static IReadOnlyList<string> Roots
        {
            get
            {
                lock (s_Lock)
                {
                    return s_Roots.ToArray();
                }
            }
        }

        // Adds a loader for asset files: given a file's full path and the type asked for, it returns the asset or null.
        internal static void AddLoader(Func<string, Type, Object> loader)
        {
            if (loader == null)
            {
                return;
            }
            lock (s_Lock)
            {
                s_Loaders.Add(loader);
            }
        }

        // Makes an asset built in code answer Load at `path` (for every type it is an instance of); null removes it.
        internal static void Register(string path, Object asset)
        {
            lock (s_Lock)
            {
                string key = Normalize(path);
                if ((object)asset == null)
                {
                    s_Registered.Remove(key);
                }
                else
                {
                    s_Registered[key] = asset;
                }
            }
        }

        // Forgets the assets loaded so far, so the next Load reads them again.
        internal static void ClearLoaded()
        {
            lock (s_Lock)
            {
                s_Loaded.Clear();
                s_Builtin.Clear();
            }
        }

        internal static Object Load(string path, Type type)
        {
            if (path == null || type == null)
            {
                return null;
            }
            string key = Normalize(path);
            lock (s_Lock)
            {
                if (s_Registered.TryGetValue(key, out Object registered) && registered != null && type.IsInstanceOfType(registered))
                {
                    return registered;
                }
                if (s_Loaded.TryGetValue((key, type), out Object cached) && cached != null)
                {
                    return cached;
                }
            }
            Object asset = LoadFromFiles(key, type);
            if ((object)asset != null)
            {
                lock (s_Lock)
                {
                    s_Loaded[(key, type)] = asset;
                }
            }
            return asset;
        }

        static Object LoadFromFiles(string key, Type type)
        {
            Func<string, Type, Object>[] loaders;
            string[] roots;
            lock (s_Lock)
            {
                loaders = s_Loaders.ToArray();
                roots = s_Roots.ToArray();
            }
            string name = Path.GetFileName(key);
            string sub = Path.GetDirectoryName(key) ?? "";
            foreach (string root in roots)
            {
                foreach (string file in Candidates(root, sub, name))
                {
                    if (typeof(ScriptableObject).IsAssignableFrom(type)
                        && string.Equals(Path.GetExtension(file), ".json", StringComparison.OrdinalIgnoreCase))
                    {
                        Object asset = LoadScriptableObject(file, type, name);
                        if ((object)asset != null)
                        {
                            return asset;
                        }
                        continue;
                    }
                    foreach (Func<string, Type, Object> loader in loaders)
                    {
                        Object asset = loader(file, type);
                        if ((object)asset != null && type.IsInstanceOfType(asset))
                        {
                            if (string.IsNullOrEmpty(asset.name))
                            {
                                asset.name = name;
                            }
                            return asset;
                        }
                    }
                }
            }
            return null;
        }

        // Files in root/sub whose name without extension is `name`: exact case first, then any case.
        static IEnumerable<string> Candidates(string root, string sub, string name)
        {
            string dir = FindDirectory(root, sub);
            if (dir == null)
            {
                yield break;
            }
            var exact = new List<string>();
            var loose = new List<string>();
            foreach (string file in Directory.EnumerateFiles(dir))
            {
                if (file.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string stem = Path.GetFileNameWithoutExtension(file);
                if (stem == name)
                {
                    exact.Add(file);
                }
                else if (string.Equals(stem, name, StringComparison.OrdinalIgnoreCase))
                {
                    loose.Add(file);
                }
            }
            exact.Sort(StringComparer.Ordinal);
            loose.Sort(StringComparer.Ordinal);
            foreach (string file in exact)
            {
                yield return file;
            }
            foreach (string file in loose)
            {
                yield return file;
            }
        }

        static string FindDirectory(string root, string sub)
        {
            string dir = root;
            if (!Directory.Exists(dir))
            {
                return null;
            }
            if (sub.Length == 0)
            {
                return dir;
            }
            foreach (string part in sub.Split('/'))
            {
                string next = Path.Combine(dir, part);
                if (!Directory.Exists(next))
                {
                    next = null;
                    foreach (string d in Directory.EnumerateDirectories(dir))
                    {
                        if (string.Equals(Path.GetFileName(d), part, StringComparison.OrdinalIgnoreCase))
                        {
                            next = d;
                            break;
                        }
                    }
                    if (next == null)
                    {
                        return null;
                    }
                }
                dir = next;
            }
            return dir;
        }

        static Object LoadScriptableObject(string file, Type type, string name)
        {
            if (type.IsAbstract)
            {
                return null;
            }
            try
            {
                return ScriptableObject.CreateFromJson(type, File.ReadAllText(file), name);
            }
            catch (Exception e) when (e is ArgumentException || e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogWarning("Resources: could not read " + file + " as " + type.Name + ": " + e.Message);
                return null;
            }
        }

        static Object GetBuiltinResource(Type type, string path)
        {
            if (path == null || type.IsAbstract)
            {
                return null;
            }
            lock (s_Lock)
            {
                if (s_Builtin.TryGetValue((path, type), out Object cached) && cached != null)
                {
                    return cached;
                }
            }
            // A built-in asset is a fresh object of the type asked for, named by its path (e.g. the Font "LegacyRuntime.ttf").
            Object asset = null;
            try
            {
                if (type.GetConstructor(new[] { typeof(string) }) != null)
                {
                    asset = (Object)Activator.CreateInstance(type, path);
                }
                else
                {
                    asset = (Object)Activator.CreateInstance(type, true);
                }
            }
            catch (MissingMethodException)
            {
                return null;
            }
            asset.name = path;
            lock (s_Lock)
            {
                s_Builtin[(path, type)] = asset;
            }
            return asset;
        }

        static string Normalize(string path)
        {
            return path.Replace('\\', '/').Trim('/');
        }
    }
}
