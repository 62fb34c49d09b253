/*
 * Models owned items and the saveable player record as plain serializable fields. ItemInstance
 * holds only an id, a def key and rolled state, and resolves everything else through the Defs
 * tables on each access, so a def missing from those tables yields nulls. PlayerState keeps flags,
 * counters, ammo and skill ranks as lists searched linearly, and its loadout slots refer to
 * inventory items by uid. AddItem and RemoveItem create, stack and drop inventory entries, and
 * decide when an entry stays listed at zero count.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Talsaro
{
    /// <summary>An owned item. Definition lives in defs; this is just uid+state.</summary>
    [System.Serializable]
    public class ItemInstance
    {
        /// <summary>
        /// Twelve hex characters cut from a new GUID in AddItem; loadout slots and Find match on
        /// this value.
        /// </summary>
        public string uid;
        public string def;
        public int count = 1;            // stack
        public int ammoInMag = -1;       // guns: rounds loaded (-1 = full magazine)
        /// <summary>
        /// Stored as an int and exposed through the Rarity cast; DisplayName and PowerMult compare
        /// and scale on the raw number.
        /// </summary>
        public int rarity;
        public int level = 1;
        public List<AffixRoll> affixes = new List<AffixRoll>();

        public ItemDef Def => Defs.Items.TryGetValue(def, out var d) ? d : null;
        public Rarity Rarity => (Rarity)rarity;
        /// <summary>
        /// Null unless the def exists, names a weapon id, and that id is present in Defs.Weapons;
        /// Melee follows the same chain.
        /// </summary>
        public WeaponDef Weapon => Def != null && !string.IsNullOrEmpty(Def.weapon)
            && Defs.Weapons.TryGetValue(Def.weapon, out var w) ? w : null;
        public MeleeDef Melee => Def != null && !string.IsNullOrEmpty(Def.melee)
            && Defs.Melee.TryGetValue(Def.melee, out var m) ? m : null;

        /// <summary>Sum of a flat affix stat (dmg, hp, power, ...).</summary>
        public float Affix(string stat)
        {
            // Adds every roll whose affix def has the given stat, whatever its kind, so rolls of 3
            // and 4 on the same stat give 7; rolls with unknown ids add nothing.
            float v = 0f;
            foreach (var a in affixes)
                if (Defs.Affixes.TryGetValue(a.id, out var d) && d.stat == stat) v += a.value;
            return v;
        }

        /// <summary>Proc affixes: an effect that fires with a chance on hit/cast/kill.</summary>
        public bool HasProc(string stat, out float value)
        {
            // Unlike Affix this does not sum: the first proc roll with the stat wins and later
            // ones are ignored.
            value = 0f;
            foreach (var a in affixes)
                if (Defs.Affixes.TryGetValue(a.id, out var d) && d.kind == "proc" && d.stat == stat)
                { value = a.value; return true; }
            return false;
        }

        /// <summary>Gear power multiplier from item level.</summary>
        public float PowerMult => (1f + rarity * 0.12f) * (1f + (level - 1) * 0.06f);

        public string DisplayName
        {
            get
            {
                // An item whose def is unknown shows its raw def key instead of a name.
                var d = Def; if (d == null) return def;
                // Only Aria and up gets a suffix, taken from the first affix alone. An unknown
                // affix id leaves the plain name.
                if (affixes.Count == 0 || rarity < (int)Rarity.Aria) return d.name;
                string suffix = Defs.Affixes.TryGetValue(affixes[0].id, out var a) ? a.name : "";
                return string.IsNullOrEmpty(suffix) ? d.name : $"{d.name}, {suffix}";
            }
        }
    }

    [System.Serializable]
    public class QuestProgress
    {
        public string id;
        public int step;
        public int count;
        public bool done;
    }

    /// <summary>
    /// String-to-int pair standing in for a dictionary entry; ammo and counters hold lists of these
    /// and search them by key on each call.
    /// </summary>
    [System.Serializable] public class KV { public string k; public int v; }
    [System.Serializable] public class SkillRank { public string id; public int rank; }

    /// <summary>Complete player state. Serialized with JsonUtility.</summary>
    [System.Serializable]
    public class PlayerState
    {
        /// <summary>
        /// Save stamps this into version, and Migrate raises older loaded saves to it after filling
        /// in fields added since.
        /// </summary>
        public const int CurrentVersion = 3;

        // save meta
        public int version = CurrentVersion;
        public string saveName = "The Reprise";
        public string created, lastSaved;
        public double playSeconds;

        // identity
        public string heroName = "Reprise";
        public int coatColor, maskStyle, glowColor;
        public string archetype = "Gunsong";

        // progression
        public int level = 1, xp, attrPoints, skillPoints;
        public int resolve = 5, cadence = 5, timbre = 5, poise = 5;
        public List<SkillRank> skills = new List<SkillRank>();

        // vitals (restored on load)
        public float vigor = -1f, chorus = 0f;

        // currency & inventory
        public int scrip = 60;
        public List<ItemInstance> inventory = new List<ItemInstance>();

        // loadout (ItemInstance uids)
        public string[] guns = new string[3];   // 0..2, [activeGun] is fired
        public string melee;
        public string mask, coat, gloves, boots;
        public string[] relics = new string[2];
        public List<string> cantripsKnown = new List<string>();
        public string[] cantrips = new string[3];
        public int activeGun;
        public List<KV> ammo = new List<KV>();

        // world state
        public List<QuestProgress> quests = new List<QuestProgress>();
        public string trackedQuest;
        public List<string> flags = new List<string>();
        public List<KV> counters = new List<KV>();
        public List<string> lore = new List<string>();
        public List<string> openedChests = new List<string>();
        /// <summary>
        /// New games start with these two regions; Migrate adds the same two to saves older than
        /// version 2.
        /// </summary>
        public List<string> unlockedRegions = new List<string> { "vigil", "shallows" };

        // world state
        public string region = "vigil";
        public float px, py, pz, pyaw;
        public bool hasPosition;
        public int deepestFloor, dungeonTier;
        public int kills, deaths, vesperTrust;

        // ------------------------------------------------------------------

        public bool Flag(string f) => flags.Contains(f);
        /// <summary>
        /// Keeps flags free of duplicates; clearing a flag that is absent changes nothing.
        /// </summary>
        public void SetFlag(string f, bool on = true) { if (on) { if (!flags.Contains(f)) flags.Add(f); } else flags.Remove(f); }
        public int Counter(string k) => counters.FirstOrDefault(c => c.k == k)?.v ?? 0;
        /// <summary>
        /// A missing key is created with d as its value, so AddCounter("x", -2) on a new key leaves
        /// -2.
        /// </summary>
        public void AddCounter(string k, int d) { var c = counters.FirstOrDefault(x => x.k == k); if (c == null) counters.Add(new KV { k = k, v = d }); else c.v += d; }
        public int Ammo(string type) => ammo.FirstOrDefault(a => a.k == type)?.v ?? 0;
        public void SetAmmo(string type, int v)
        {
            // Clamps to 0..AmmoCap before storing, so SetAmmo("shells", 50) stores 36 and a
            // negative value stores 0.
            var a = ammo.FirstOrDefault(x => x.k == type); int cap = AmmoCap(type);
            v = Mathf.Clamp(v, 0, cap);
            if (a == null) ammo.Add(new KV { k = type, v = v }); else a.v = v;
        }
        /// <summary>
        /// Shells cap at 36, chords at 240, and any other type string at 120.
        /// </summary>
        public static int AmmoCap(string type) => type == "shells" ? 36 : type == "chords" ? 240 : 120;
        public int SkillRankOf(string id) => skills.FirstOrDefault(s => s.id == id)?.rank ?? 0;

        // ---------------- inventory ----------------

        public ItemInstance Find(string uid) => string.IsNullOrEmpty(uid) ? null : inventory.FirstOrDefault(i => i.uid == uid);
        /// <summary>
        /// Sums counts across every instance of the def, including separate affixed copies.
        /// </summary>
        public int CountOf(string defId) => inventory.Where(i => i.def == defId).Sum(i => i.count);
        public QuestProgress Quest(string id) => quests.FirstOrDefault(q => q.id == id);

        public bool IsEquipped(string uid)
            => guns.Contains(uid) || melee == uid || mask == uid || coat == uid || gloves == uid
            || boots == uid || relics.Contains(uid);

        /// <summary>
        /// Returns the instance now holding the items: an existing stack when merging, a new entry
        /// otherwise, or null with a warning when defId is not in Defs.Items.
        /// </summary>
        public ItemInstance AddItem(string defId, int count = 1, int rarity = 0, int level = 1,
                                    List<AffixRoll> affixes = null)
        {
            if (!Defs.Items.TryGetValue(defId, out var def)) { Debug.LogWarning($"Unknown item {defId}"); return null; }
            ItemInstance inst;
            // Only plain items stack: a def with stack above 1 merges into the first instance of
            // that def, while any incoming affix list forces a separate instance.
            if (def.stack > 1 && (affixes == null || affixes.Count == 0))
            {
                var ex = inventory.FirstOrDefault(i => i.def == defId);
                // The merged count is capped at def.stack, so adding 5 to a stack of 18 with a cap
                // of 20 leaves 20.
                if (ex != null) { ex.count = Mathf.Min(ex.count + count, def.stack); return ex; }
            }
            inst = new ItemInstance { uid = System.Guid.NewGuid().ToString("N").Substring(0, 12), def = defId, count = count, rarity = rarity, level = level };
            if (affixes != null) inst.affixes = affixes;
            inventory.Add(inst);
            return inst;
        }

        /// <summary>
        /// All or nothing: if fewer than count are held nothing changes and false is returned;
        /// otherwise stacks are drained in inventory order.
        /// </summary>
        public bool RemoveItem(string defId, int count)
        {
            if (CountOf(defId) < count) return false;
            foreach (var inst in inventory.Where(x => x.def == defId).ToList())
            {
                int take = Mathf.Min(count, inst.count);
                inst.count -= take;
                count -= take;
                // An emptied instance that a loadout slot still references stays in the list at
                // count 0, so lookups through Find still resolve it.
                if (inst.count <= 0 && !IsEquipped(inst.uid)) inventory.Remove(inst);
                if (count <= 0) break;
            }
            return true;
        }

        // ---------------- XP ----------------

        public static int XpForLevel(int lvl) => Mathf.RoundToInt(80f * Mathf.Pow(lvl, 1.55f));
    }
}
