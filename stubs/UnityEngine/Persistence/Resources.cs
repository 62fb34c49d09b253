// Stand-in for Unity's Resources: text files from Resources/ beside the build output and Unity's built-in font; all other art is missing.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>
        /// "Data/x" finds Resources/Data/x.* (first by name if several). Only text assets exist here:
        /// any other asset type, or a missing file, gives null.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            if (!typeof(T).IsAssignableFrom(typeof(TextAsset)) || string.IsNullOrEmpty(path)) return null;
            string rel = path.Trim('/');
            string dir = Path.Combine(Root, Path.GetDirectoryName(rel) ?? "");
            string name = Path.GetFileName(rel);
            if (!Directory.Exists(dir)) return null;
            string file = Directory.GetFiles(dir)
                .Where(f => Path.GetFileNameWithoutExtension(f) == name && !f.EndsWith(".meta", StringComparison.Ordinal))
                .OrderBy(f => f, StringComparer.Ordinal)
                .FirstOrDefault();
            return file == null ? null : (T)(Object)Read(file);
        }

        /// <summary>
        /// Every file in Resources/path and its subfolders, ordered by relative path (ordinal), or an
        /// empty array for any asset type other than text.
        /// </summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string dir = Path.Combine(Root, (path ?? "").Trim('/'));
            if (!typeof(T).IsAssignableFrom(typeof(TextAsset)) || !Directory.Exists(dir)) return new T[0];
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .Where(f => !f.EndsWith(".meta", StringComparison.Ordinal))
                .Select(f => Path.GetRelativePath(dir, f).Replace('\\', '/'))
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => (T)(Object)Read(Path.Combine(dir, f)))
                .ToArray();
        }

        static Font builtinFont;

        /// <summary>Unity's built-in legacy font, one for the run, whose name is the path; any other name or type gives null.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object =>
            typeof(T) == typeof(Font) && path == "LegacyRuntime.ttf" ? (T)(Object)(builtinFont ??= new Font { name = path }) : null;

        static TextAsset Read(string file) => new TextAsset(Path.GetFileNameWithoutExtension(file), File.ReadAllText(file));
    }
}
