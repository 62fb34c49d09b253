/*
 * Writes and reads PlayerState as indented JSON under the persistent data folder, one base name
 * per slot with .json, .bak and .tmp variants. Save writes to .tmp, reparses it, then swaps it
 * into .json while the previous .json becomes .bak; any exception is caught, logged and kept in
 * LastError. Load tries .json and then .bak, returning the first that parses after passing it
 * through Migrate, or null if neither works.
 */
using System.IO;
using UnityEngine;

namespace Talsaro
{
    /// <summary>
    /// Atomic, versioned JSON saves: write .tmp,
    /// verify by reload, rotate to .bak; 3 slots; corrupt json falls back to bak.
    /// </summary>
    public static class SaveSystem
    {
        public const int Slots = 3;

        public static string Dir => Path.Combine(Application.persistentDataPath, "saves");
        /// <summary>
        /// Slot 1 maps to saves/slot1.json, saves/slot1.bak or saves/slot1.tmp.
        /// </summary>
        static string PathOf(int slot, string ext = "json") => Path.Combine(Dir, $"slot{slot}.{ext}");
        public static string LastError { get; private set; }

        public static bool Save(PlayerState s, int slot)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // Stamped before serializing, so every written file carries CurrentVersion.
                s.version = PlayerState.CurrentVersion;
                s.lastSaved = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                // created is filled once, from the first Save's timestamp.
                if (string.IsNullOrEmpty(s.created)) s.created = s.lastSaved;
                var json = JsonUtility.ToJson(s, true);

                var tmp = PathOf(slot, "tmp");
                File.WriteAllText(tmp, json);
                // Verification only checks that the file parses and keeps its version, not that
                // other fields match.
                var check = JsonUtility.FromJson<PlayerState>(File.ReadAllText(tmp));
                if (check == null || check.version != s.version)
                    throw new IOException("verification failed");

                var cur = PathOf(slot);
                // File.Replace moves the old slot file to .bak and puts the temp file in its
                // place; a first save just renames.
                if (File.Exists(cur)) File.Replace(tmp, cur, PathOf(slot, "bak"));
                else File.Move(tmp, cur);
                LastError = null;
                return true;
            }
            catch (System.Exception e)
            {
                LastError = e.Message;
                Debug.LogError($"[Save] slot {slot}: {e}");
                return false;
            }
        }

        public static PlayerState Load(int slot)
        {
            // A main file that is missing, empty or unparseable falls through to the backup; both
            // failing returns null.
            foreach (var ext in new[] { "json", "bak" })
            {
                var p = PathOf(slot, ext);
                if (!File.Exists(p)) continue;
                try
                {
                    var s = JsonUtility.FromJson<PlayerState>(File.ReadAllText(p));
                    if (s == null) throw new System.Exception("empty");
                    Migrate(s);
                    if (ext == "bak") Debug.LogWarning($"[Save] slot {slot}: main file unreadable, recovered from backup");
                    return s;
                }
                catch (System.Exception e)
                {
                    LastError = e.Message;
                    Debug.LogWarning($"[Save] slot {slot} {ext}: {e.Message}");
                }
            }
            return null;
        }

        public static bool Exists(int slot) => File.Exists(PathOf(slot)) || File.Exists(PathOf(slot, "bak"));

        /// <summary>
        /// Performs a full Load, including migration and any backup recovery logging.
        /// </summary>
        public static PlayerState Peek(int slot) => Exists(slot) ? Load(slot) : null;

        public static void Delete(int slot)
        {
            // Removes all three variants, so no backup remains to recover from.
            foreach (var ext in new[] { "json", "bak", "tmp" })
                if (File.Exists(PathOf(slot, ext))) File.Delete(PathOf(slot, ext));
        }

        /// <summary>Schema migration. Old saves are defaults-merged.</summary>
        static void Migrate(PlayerState s)
        {
            // Steps run in order, each only for saves older than its version, so a version 1 save
            // gets both.
            if (s.version < 2)
            {
                s.unlockedRegions ??= new System.Collections.Generic.List<string>();
                if (!s.unlockedRegions.Contains("vigil")) s.unlockedRegions.Add("vigil");
                if (!s.unlockedRegions.Contains("shallows")) s.unlockedRegions.Add("shallows");
            }
            if (s.version < 3)
            {
                if (s.cantrips == null || s.cantrips.Length != 3) s.cantrips = new string[3];
                if (s.relics == null || s.relics.Length != 2) s.relics = new string[2];
                s.cantripsKnown ??= new System.Collections.Generic.List<string>();
            }
            s.version = PlayerState.CurrentVersion;
        }
    }
}
