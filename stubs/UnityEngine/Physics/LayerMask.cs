// Stand-in for Unity's LayerMask: layer names read from ProjectSettings/TagManager.asset beside the program.
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's LayerMask, this struct holds no mask value, so there is no value property and
    /// no int conversion; only the static name lookups exist.
    /// </summary>
    public struct LayerMask
    {
        static string[] names;

        static string[] Names => names ??= Load();

        static string[] Load()
        {
            var result = new string[32];
            result[0] = "Default"; result[1] = "TransparentFX"; result[2] = "Ignore Raycast"; result[4] = "Water"; result[5] = "UI";
            var path = Path.Combine(AppContext.BaseDirectory, "ProjectSettings", "TagManager.asset");
            if (!File.Exists(path)) return result;
            bool inLayers = false; int index = 0;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.TrimEnd();
                if (!inLayers) { inLayers = line.Trim() == "layers:"; continue; }
                var item = line.TrimStart();
                if (!item.StartsWith("-")) break;
                if (index < 32)
                {
                    var n = item.Substring(1).Trim();
                    if (n.Length > 1 && (n[0] == '"' || n[0] == '\'') && n[n.Length - 1] == n[0]) n = n.Substring(1, n.Length - 2);
                    result[index] = n.Length > 0 ? n : null;
                }
                index++;
            }
            return result;
        }

        /// <summary>The layer index of a name, or -1 when no layer has it.</summary>
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            var n = Names;
            for (int i = 0; i < n.Length; i++) if (n[i] == layerName) return i;
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            if (layerNames == null) return 0;
            foreach (var name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
