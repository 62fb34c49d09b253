/*
 * Declares the plain serializable records that Unity's JsonUtility fills from text, and Defs, a
 * static catalog that turns them into lookups. Load reads every TextAsset under a Resources folder
 * named Data, parses each into one DefFile, and copies each non-null array into its dictionary
 * keyed by id. A repeated id is replaced by whichever file the loop reaches later. Harmonic rules
 * are appended to a list instead of keyed. After the merge, any weapon or melee without an item
 * entry gets a generated ItemDef, and only then is Loaded set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Talsaro
{
    // JSON-backed content. Unity's JsonUtility can't read a root array and
    // dictionaries don't serialize, hence one wrapper with arrays, merged once
    // at boot. All string enums are resolved with the helpers below so the
    // checked-in data stays human-editable.

    [Serializable] public class WeaponDef
    {
        public string id, name, key = "Physical", family, sound = "revolver", tracer = "#7fe6ff", desc, lore;
        public float damage = 20, fireRate = 3, reloadTime = 1.4f, spread = .5f, range = 120, recoil = 2,
            falloffStart = 30, critMult = 2f, knockback = 2, stagger = 10, adsZoom = 1.3f,
            projectileSpeed = 0;
        public int magazine = 6, pellets = 1;
        public bool auto;
        public string ammo = "notes", model;
        /// <summary>
        /// Parsed again on every read. Matching ignores case, so "tide" gives Key.Tide, while an
        /// empty or unknown string gives Key.Physical.
        /// </summary>
        public Key KeyEnum => Defs.ParseKey(key);
        /// <summary>
        /// An unparsable tracer string yields white rather than throwing, through Defs.Hex.
        /// </summary>
        public Color TracerColor => Defs.Hex(tracer);
    }

    [Serializable] public class MeleeDef
    {
        public string id, name, key = "Physical", desc, lore, model;
        public float damage = 30, range = 2.6f, arc = 110, comboWindow = .6f, swingTime = .32f,
            stagger = 25, parryWindow = .18f, lunge = 2.2f;
        public int comboHits = 3;
        public Key KeyEnum => Defs.ParseKey(key);
    }

    [Serializable] public class CantripDef
    {
        public string id, name, key = "Lumen", kind, desc, lore;
        public float cost = 25, cooldown = 3, damage = 30, radius = 4, duration = 3, speed = 40, force = 10;
        public Key KeyEnum => Defs.ParseKey(key);
    }

    [Serializable] public class EnemyDef
    {
        public string id, name, role, brain, lootTable = "common", model, desc;
        public string weakness = "", resist = "", color = "#b28cff";
        public float health = 60, speed = 4, damage = 10, attackRange = 2, attackCooldown = 1.5f,
            scale = 1, height = 1.8f, radius = .4f, stagger = 30, armor = 0, aggroRange = 22,
            projectileSpeed = 14, hover = 0;
        public int xp = 10;
        public bool boss;
    }

    [Serializable] public class ItemDef
    {
        /// <summary>
        /// weapon, melee and cantrip hold ids into the matching Defs dictionaries; Load fills
        /// weapon or melee on the items it generates.
        /// </summary>
        public string id, name, slot = "Material", rarity = "Murmur", weapon, melee, cantrip, use, desc, icon = "", color = "#cccccc";
        public int value = 5, stack = 99, armor = 0;
        public float vigor = 0, chorus = 0;
        /// <summary>
        /// Unknown or blank slot text falls back to Slot.Material, and rarity below falls back to
        /// Rarity.Murmur, matching the string defaults.
        /// </summary>
        public Slot SlotEnum => Defs.ParseEnum(slot, Slot.Material);
        public Rarity RarityEnum => Defs.ParseEnum(rarity, Rarity.Murmur);
    }

    [Serializable] public class AffixDef
    {
        // slots limits where it can roll: comma list of Gun/Melee/Cantrip/Armor/Any.
        public string id, name, kind = "stat", text, stat, slots = "Gun";
        public float min, max, chance;
        public int minRarity;
    }

    [Serializable] public class HarmonicRule
    {
        public string id, status, trigger, effect, text;
        public float radius, amount, mult = 1f;
        public bool consume = true;
    }

    /// <summary>
    /// RecipeDef reuses this type for its inputs. weight and both counts default to 1.
    /// </summary>
    [Serializable] public class LootEntry { public string item; public float weight = 1; public int min = 1, max = 1; }
    [Serializable] public class LootTable
    {
        public string id;
        public LootEntry[] entries;
        // entries = shared drops every kill rolls; gold/equipChance/rolls add a
        // CURRENCY and equipment channel so a boss can just pay more + sometimes drop gear.
        public float gold = 5, equipChance = .2f;
        public int rolls = 1;
    }

    [Serializable] public class QuestStep { public string id, text, type, target, marker; public int count = 1; }
    [Serializable] public class QuestDef
    {
        public string id, name, giver, desc, onComplete;
        public bool main;
        // main = story quest (gold ! on its giver). act is "I".."IV".
        public string act = "I";
        public QuestStep[] steps;
        public int xp, scrip;
        public string[] rewards;          // item ids
    }

    [Serializable] public class DialogueChoice { public string text, next, cond, act; }
    [Serializable] public class DialogueNode
    {
        public string id, speaker, text, act, next, cond;
        public DialogueChoice[] choices;
    }
    [Serializable] public class DialogueDef
    {
        public string id;
        public DialogueNode[] nodes;
    }

    [Serializable] public class LoreDef { public string id, title, text, region; }
    [Serializable] public class SkillDef
    {
        public string id, name, tree, desc;
        public int cost = 1, maxRank = 1;
        public string stat;
        public string requires;      // CHAIN: id of the rank below; blank = no prereq
        public int tier;
        public float value;
    }

    [Serializable] public class RecipeDef
    {
        public string id, result, station = "forge";
        public LootEntry[] inputs;
        public int scrip;
    }

    [Serializable] public class ShopDef { public string id, name; public string[] items; }

    /// <summary>
    /// The one root shape every data file is parsed into. A file may fill any subset of these
    /// arrays, and Load skips any array left null.
    /// </summary>
    [Serializable] class DefFile
    {
        public WeaponDef[] weapons;
        public MeleeDef[] melee;
        public CantripDef[] cantrips;
        public EnemyDef[] enemies;
        public ItemDef[] items;
        public AffixDef[] affixes;
        public HarmonicRule[] harmonics;
        public LootTable[] loot;
        public QuestDef[] quests;
        public DialogueDef[] dialogue;
        public LoreDef[] lore;
        public SkillDef[] skills;
        public RecipeDef[] recipes;
        public ShopDef[] shops;
    }

    /// <summary>Static catalog of everything tunable; balance lives in data/*.json, not code.</summary>
    public static class Defs
    {
        /// <summary>
        /// Each catalog dictionary is keyed by the record's id with the default case-sensitive
        /// comparison, and is filled only by Load.
        /// </summary>
        public static readonly Dictionary<string, WeaponDef> Weapons = new Dictionary<string, WeaponDef>();
        public static readonly Dictionary<string, MeleeDef> Melee = new Dictionary<string, MeleeDef>();
        public static readonly Dictionary<string, CantripDef> Cantrips = new Dictionary<string, CantripDef>();
        public static readonly Dictionary<string, EnemyDef> Enemies = new Dictionary<string, EnemyDef>();
        public static readonly Dictionary<string, ItemDef> Items = new Dictionary<string, ItemDef>();
        public static readonly Dictionary<string, AffixDef> Affixes = new Dictionary<string, AffixDef>();
        /// <summary>
        /// Kept as a list, not keyed: rules from every file are appended in load order, so the same
        /// id in two files yields two entries.
        /// </summary>
        public static readonly List<HarmonicRule> Harmonics = new List<HarmonicRule>();
        public static readonly Dictionary<string, LootTable> Loot = new Dictionary<string, LootTable>();
        public static readonly Dictionary<string, QuestDef> Quests = new Dictionary<string, QuestDef>();
        public static readonly Dictionary<string, DialogueDef> Dialogue = new Dictionary<string, DialogueDef>();
        public static readonly Dictionary<string, LoreDef> Lore = new Dictionary<string, LoreDef>();
        public static readonly Dictionary<string, SkillDef> Skills = new Dictionary<string, SkillDef>();
        public static readonly Dictionary<string, RecipeDef> Recipes = new Dictionary<string, RecipeDef>();
        public static readonly Dictionary<string, ShopDef> Shops = new Dictionary<string, ShopDef>();
        /// <summary>
        /// Becomes true only after every file has merged and the generated items exist; nothing
        /// shown resets it.
        /// </summary>
        public static bool Loaded { get; private set; }

        public static void Load()
        {
            // A second call returns at once, so records are never added twice and the dictionaries
            // are never cleared.
            if (Loaded) return;
            // Each text asset is parsed as its own DefFile, so ids spread over several files
            // merge. Where two files share an id, the asset read later wins.
            foreach (var ta in Resources.LoadAll<TextAsset>("Data"))
            {
                DefFile f;
                // A file that JsonUtility rejects is logged by asset name and skipped. Entries
                // from earlier files stay in place, and later files still load.
                try { f = JsonUtility.FromJson<DefFile>(ta.text); }
                catch (Exception e) { Debug.LogError($"[Defs] {ta.name}: {e.Message}"); continue; }
                Add(f.weapons, Weapons, x => x.id);
                Add(f.melee, Melee, x => x.id);
                Add(f.cantrips, Cantrips, x => x.id);
                Add(f.enemies, Enemies, x => x.id);
                Add(f.items, Items, x => x.id);
                Add(f.affixes, Affixes, x => x.id);
                Add(f.loot, Loot, x => x.id);
                Add(f.quests, Quests, x => x.id);
                Add(f.dialogue, Dialogue, x => x.id);
                Add(f.lore, Lore, x => x.id);
                Add(f.skills, Skills, x => x.id);
                Add(f.recipes, Recipes, x => x.id);
                Add(f.shops, Shops, x => x.id);
                // This null check matches the one in Add; AddRange would throw on a null array.
                if (f.harmonics != null) Harmonics.AddRange(f.harmonics);
            }
            // Weapons/melees double as shop/loot/equipment items even if not
            // listed in items.json. Skipped when the catalog already had one
            // with the same id.
            foreach (var w in Weapons.Values)
                if (!Items.ContainsKey(w.id))
                    Items[w.id] = new ItemDef { id = w.id, name = w.name, slot = "Gun", weapon = w.id,
                        desc = w.desc, value = 120, stack = 1, color = w.tracer };
            // Weapons and melees get the same generation: an id missing from Items gets an ItemDef
            // with value 120 and stack 1. For example, a melee "x" becomes item "x" with slot
            // Melee and melee = "x". Because this runs after every file has merged, an items entry
            // with that id in any file takes precedence.
            foreach (var m in Melee.Values)
                if (!Items.ContainsKey(m.id))
                    Items[m.id] = new ItemDef { id = m.id, name = m.name, slot = "Melee", melee = m.id,
                        desc = m.desc, value = 120, stack = 1, color = "#e8d9b0" };
            Loaded = true;
            // Runs after generation, so the item count includes the items made for weapons and
            // melees.
            Debug.Log($"[Defs] {Weapons.Count} weapons, {Cantrips.Count} cantrips, {Enemies.Count} enemies, {Items.Count} items, {Quests.Count} quests, {Dialogue.Count} dialogues, {Harmonics.Count} harmonics");
        }

        /// <summary>
        /// Assigns through the indexer rather than Add, so a duplicate id replaces the earlier
        /// record instead of throwing. A null array is ignored.
        /// </summary>
        static void Add<T>(T[] arr, Dictionary<string, T> dict, Func<T, string> id)
        { if (arr == null) return; foreach (var x in arr) dict[id(x)] = x; }

        public static Key ParseKey(string s) => ParseEnum(s, Key.Physical);
        /// <summary>
        /// Null or empty text goes straight to the fallback. Otherwise Enum.TryParse ignores case,
        /// so "aria" yields Rarity.Aria and "bogus" yields the fallback.
        /// </summary>
        public static T ParseEnum<T>(string s, T fallback) where T : struct
            => !string.IsNullOrEmpty(s) && Enum.TryParse<T>(s, true, out var v) ? v : fallback;
        /// <summary>
        /// Accepts the HTML colour forms that ColorUtility understands, such as "#b28cff". Anything
        /// it rejects becomes white.
        /// </summary>
        public static Color Hex(string hex) => ColorUtility.TryParseHtmlString(hex, out var c) ? c : Color.white;
        /// <summary>
        /// Key.Physical and any key not listed here fall to the near-white default.
        /// </summary>
        public static Color KeyColor(Key k) => k switch
        {
            Key.Lumen => new Color(1.0f, .85f, .45f),
            Key.Tide => new Color(.3f, .62f, 1f),
            Key.Tense => new Color(.55f, 1f, .9f),
            Key.Verdance => new Color(.55f, 1f, .45f),
            Key.Rift => new Color(.85f, .45f, 1f),
            Key.Hush => new Color(.62f, .6f, .68f),
            _ => new Color(.95f, .95f, .95f)
        };
        /// <summary>
        /// Murmur, the default rarity, shares the light grey default with any unlisted value.
        /// </summary>
        public static Color RarityColor(Rarity r) => r switch
        {
            Rarity.Refrain => new Color(.45f, .9f, .55f),
            Rarity.Aria => new Color(.35f, .7f, 1f),
            Rarity.Anthem => new Color(.75f, .45f, 1f),
            Rarity.Canticle => new Color(1f, .78f, .3f),
            Rarity.Requiem => new Color(1f, .32f, .38f),
            _ => new Color(.86f, .86f, .86f)
        };
    }
}
