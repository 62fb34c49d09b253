// Stand-in for Unity's Application.persistentDataPath, laid out as Unity does on Linux.
using System;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Application
    {
        static string companyName, productName;

        /// <summary>
        /// $XDG_CONFIG_HOME/unity3d/companyName/productName (~/.config when the variable is unset or
        /// empty), created if missing. Read afresh each time, so a test can point XDG_CONFIG_HOME
        /// elsewhere before the game boots.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                ReadProjectSettings();
                string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (string.IsNullOrEmpty(config))
                    config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                string path = Path.Combine(config, "unity3d", companyName, productName);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        // ProjectSettings/ProjectSettings.asset in the output folder: the "  companyName: X" and
        // "  productName: Y" lines of its PlayerSettings block.
        static void ReadProjectSettings()
        {
            if (productName != null) return;
            string company = null, product = null;
            string file = Path.Combine(AppContext.BaseDirectory, "ProjectSettings", "ProjectSettings.asset");
            if (File.Exists(file))
            {
                foreach (var raw in File.ReadLines(file))
                {
                    string line = raw.Trim();
                    if (company == null && line.StartsWith("companyName:", StringComparison.Ordinal)) company = YamlScalar(line.Substring(12));
                    else if (product == null && line.StartsWith("productName:", StringComparison.Ordinal)) product = YamlScalar(line.Substring(12));
                }
            }
            companyName = string.IsNullOrEmpty(company) ? "DefaultCompany" : company;
            productName = string.IsNullOrEmpty(product) ? Assembly.GetEntryAssembly()?.GetName().Name ?? "DefaultProduct" : product;
        }

        static string YamlScalar(string s)
        {
            s = s.Trim();
            if (s.Length >= 2 && (s[0] == '"' || s[0] == '\'') && s[s.Length - 1] == s[0]) s = s.Substring(1, s.Length - 2);
            return s;
        }
    }
}
