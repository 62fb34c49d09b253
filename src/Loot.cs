/*
 * Produces enemy drops and builds and describes item instances. Drop looks up the enemy's loot
 * table and spawns level-scaled scrip, chance-based vigor and ammo orbs, weighted table rolls, and
 * sometimes a piece of equipment. RollEquipment picks an equipment def, RollRarity chooses a
 * rarity from weights that shift upward with level and boost, and MakeInstance rolls affixes for
 * that rarity. Describe builds tooltip text and Value its scrip price. PlayerStateExt.Give puts an
 * instance into the player's state, auto-equips empty slots, refreshes stats and raises events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Talsaro
{
    public static class Loot
    {
        /// <summary>
        /// The indexes line up with the Rarity values cast in RollRarity; the base weights sum to
        /// 100.
        /// </summary>
        static readonly float[] RarityWeights = { 60f, 26f, 10f, 3.2f, 0.8f };

        public static void Drop(EnemyDef def, int level, Vector3 pos)
        {
            // A null lootTable falls back to "common". If no table is found, table is null: gold
            // uses 4 and the method returns before any table rolls.
            Defs.Loot.TryGetValue(def.lootTable ?? "common", out var table);
            // Gold scales by 25% per level and then by a random 0.7..1.3: a table gold of 10 at
            // level 4 gives 20, then 14..26.
            int gold = Mathf.RoundToInt((table?.gold ?? 4f) * (1f + level * 0.25f) * UnityEngine.Random.Range(0.7f, 1.3f));
            if (gold > 0) LootPickup.SpawnScrip(pos, gold);
            // Bosses always drop a vigor orb worth 60; other enemies have a 35% chance of one
            // worth 12.
            if (UnityEngine.Random.value < 0.35f || def.boss) LootPickup.SpawnOrb(pos, "vigor", def.boss ? 60 : 12);
            // A 45% chance of an ammo orb, split 60/40 between notes and shells; the amount is 0
            // because Collect grants a fixed amount per ammo type.
            if (UnityEngine.Random.value < 0.45f) LootPickup.SpawnOrb(pos, UnityEngine.Random.value < 0.6f ? "notes" : "shells", 0);
            if (table == null) return;
            for (int i = 0; i < table.rolls; i++)
            {
                // An empty table ends all rolls at once, because Weighted needs at least one
                // entry.
                if (table.entries == null || table.entries.Length == 0) break;
                var e = Weighted(table.entries);
                // An entry whose item is "none" makes a roll produce nothing. Random.Range with
                // ints excludes its upper bound, so max + 1 makes max inclusive. AddItemPreview
                // returns null for unknown ids, and SpawnItem ignores null.
                if (e != null && e.item != "none")
                    LootPickup.SpawnItem(pos, Game.State.AddItemPreview(e.item, UnityEngine.Random.Range(e.min, e.max + 1)));
            }
            // Boss equipment rolls with boost 2.
            if (UnityEngine.Random.value < table.equipChance)
                LootPickup.SpawnItem(pos, RollEquipment(level, def.boss ? 2 : 0));
        }

        static LootEntry Weighted(LootEntry[] entries)
        {
            float total = entries.Sum(e => e.weight);
            float f = UnityEngine.Random.value * total;
            // Walks the entries, subtracting each weight: with weights 3 and 1 and f = 3.5, the
            // first leaves 0.5 and the second goes below zero, so it is chosen. The last entry
            // covers float rounding.
            foreach (var e in entries) { f -= e.weight; if (f <= 0) return e; }
            return entries[^1];
        }

        public static Rarity RollRarity(int level, int boost)
        {
            // shift rolls upward for higher-level / boosted drops
            float total = 0;
            var weights = new float[RarityWeights.Length];
            // Tier i is multiplied by 1 + (level*0.04 + boost*0.6)*i; tier 0 stays fixed. At level
            // 10 with no boost, tier 1 becomes 26*1.4 = 36.4 and tier 4 becomes 0.8*2.6 = 2.08.
            for (int i = 0; i < weights.Length; i++) { weights[i] = RarityWeights[i] * (i > 0 ? 1f + (level * 0.04f + boost * 0.6f) * i : 1f); total += weights[i]; }
            float f = UnityEngine.Random.value * total;
            // With boost 2 or more, results 0 and 1 move up two tiers, so boss drops start at
            // index 2.
            for (int i = 0; i < weights.Length; i++) { f -= weights[i]; if (f <= 0) return (Rarity)Mathf.Clamp(i + (boost >= 2 && i < 2 ? 2 : 0), 0, 4); }
            return Rarity.Murmur;
        }

        public static ItemInstance RollEquipment(int level, int boost)
        {
            // pick a random equipment def
            var pool = Defs.Items.Values.Where(i =>
            {
                var s = i.SlotEnum;
                // Only the listed equipment slots qualify, and defs whose rarity is "Requiem" are
                // left out.
                return s is Slot.Gun or Slot.Melee or Slot.Mask or Slot.Coat or Slot.Gloves or Slot.Boots or Slot.Relic
                    && i.rarity != "Requiem";
            }).ToList();
            // SpawnItem ignores the null returned for an empty pool.
            if (pool.Count == 0) return null;
            var d = pool[UnityEngine.Random.Range(0, pool.Count)];
            var rarity = RollRarity(level, boost);
            return MakeInstance(d.id, rarity, level);
        }

        public static ItemInstance MakeInstance(string defId, Rarity rarity, int level)
        {
            // The uid is the first 12 hex digits of a new GUID, and the level is at least 1.
            var inst = new ItemInstance { uid = Guid.NewGuid().ToString("N")[..12], def = defId, rarity = (int)rarity, level = Mathf.Max(1, level) };
            int affixCount = rarity switch { Rarity.Refrain => 1, Rarity.Aria => 2, Rarity.Anthem => 3, Rarity.Canticle => 4, _ => 0 };
            var def = Defs.Items[defId];
            // Affixes must list this slot's name and allow this rarity.
            var pool = Defs.Affixes.Values.Where(a => a.slots.Contains(def.SlotEnum.ToString()) && a.minRarity <= (int)rarity).ToList();
            bool guaranteeProc = rarity >= Rarity.Anthem;
            for (int i = 0; i < affixCount && pool.Count > 0; i++)
            {
                AffixDef a;
                if (guaranteeProc) { a = pool.FirstOrDefault(x => x.kind == "proc") ?? pool[UnityEngine.Random.Range(0, pool.Count)]; }
                else a = pool[UnityEngine.Random.Range(0, pool.Count)];
                // upper tiers: the first affix is a random proc when one is available
                if (guaranteeProc) { var procs = pool.Where(x => x.kind == "proc").ToList(); if (procs.Count > 0) a = procs[UnityEngine.Random.Range(0, procs.Count)]; guaranteeProc = false; }
                // Removing the chosen affix stops it from rolling twice on one item; if the pool
                // runs out, the item gets fewer affixes than affixCount.
                pool.Remove(a);
                float v = Mathf.Lerp(a.min, a.max, UnityEngine.Random.value);
                // Stat affixes gain 3% per item level: a roll of 0.15 at level 20 becomes 0.24,
                // then it is rounded to two decimals.
                v *= a.kind == "stat" ? (1f + level * 0.03f) : 1f;
                inst.affixes.Add(new AffixRoll { id = a.id, value = Mathf.Round(v * 100) / 100f });
            }
            return inst;
        }

        public static string Describe(ItemInstance it)
        {
            var def = it.Def;
            // With no def, the raw def id is the whole description.
            if (def == null) return it.def;
            var sb = new StringBuilder();
            var wpn = it.Weapon;
            var mel = it.Melee;
            if (wpn != null)
            {
                sb.AppendLine($"{wpn.family.ToUpper()} · {wpn.key} key");
                // Damage includes the item's PowerMult, and multi-pellet weapons show the pellet
                // count.
                sb.AppendLine($"Damage {wpn.damage * it.PowerMult:0}{(wpn.pellets > 1 ? " ×" + wpn.pellets : "")}   Rate {wpn.fireRate:0.#}/s   Magazine {PlayerCombat.MagSize(wpn, it)}");
                sb.AppendLine($"Reload {wpn.reloadTime:0.0}s   Range {wpn.range:0}m   Ammo: {PlayerCombat.AmmoName(wpn.ammo)}");
            }
            else if (mel != null)
            {
                sb.AppendLine($"MELEE · {mel.key} key\nDamage {mel.damage * it.PowerMult:0}   Combo {mel.comboHits}   Reach {mel.range:0.0}m");
            }
            else if (def.armor > 0)
            {
                sb.AppendLine($"Armor {def.armor * it.PowerMult:0}" + (def.vigor > 0 ? $"   +{def.vigor:0} Vigor" : "") + (def.chorus > 0 ? $"   +{def.chorus:0} Chorus" : ""));
            }
            foreach (var r in it.affixes)
            {
                if (Defs.Affixes.TryGetValue(r.id, out var a))
                    sb.AppendLine("◆ " + string.Format(a.text, a.kind == "stat" && a.max <= 1 ? (r.value * 100).ToString("0") : r.value.ToString("0.##")));
            }
            if (!string.IsNullOrEmpty(def.desc)) sb.AppendLine("\n" + def.desc);
            if (wpn != null && !string.IsNullOrEmpty(wpn.lore)) sb.AppendLine("\n<i>" + wpn.lore + "</i>");
            if (mel != null && !string.IsNullOrEmpty(mel.lore)) sb.AppendLine("\n<i>" + mel.lore + "</i>");
            sb.Append($"\nItem level {it.level} · Worth {Value(it)} scrip");
            return sb.ToString();
        }

        /// <summary>
        /// def value (1 without a def) × PowerMult × (1 + 0.8 per rarity step), rounded, then
        /// multiplied by the stack count (at least 1): value 10, PowerMult 1, rarity 2 gives 26.
        /// </summary>
        public static int Value(ItemInstance it) => Mathf.RoundToInt((it.Def?.value ?? 1) * it.PowerMult * (1f + it.rarity * 0.8f)) * Mathf.Max(1, it.count);
    }

    public static class PlayerStateExt
    {
        /// <summary>
        /// Creates an instance without adding it to the state; it returns null for ids missing from
        /// Defs.Items.
        /// </summary>
        public static ItemInstance AddItemPreview(this PlayerState s, string defId, int count)
        {
            if (!Defs.Items.ContainsKey(defId)) return null;
            return new ItemInstance { uid = Guid.NewGuid().ToString("N")[..12], def = defId, count = count };
        }

        public static void Give(this PlayerState s, ItemInstance inst)
        {
            if (inst == null) return;
            var def = inst.Def;
            // stackables merge into existing stacks
            if (def != null && def.stack > 1 && inst.affixes.Count == 0) s.AddItem(inst.def, inst.count, 0, 1, null);
            else s.inventory.Add(inst);
            // auto-equip if slot empty
            if (def != null)
                switch (def.SlotEnum)
                {
                    // Fills the first of three gun slots that is empty or points at an item no
                    // longer found. The inner break leaves only the for loop, and the view is
                    // refreshed for the new gun.
                    case Slot.Gun: for (int i = 0; i < 3; i++) if (string.IsNullOrEmpty(s.guns[i]) || s.Find(s.guns[i]) == null) { s.guns[i] = inst.uid; Game.Player?.Combat.EquipVisual(); break; } break;
                    case Slot.Melee: if (s.Find(s.melee) == null) s.melee = inst.uid; break;
                    case Slot.Mask: if (s.Find(s.mask) == null) s.mask = inst.uid; break;
                    case Slot.Coat: if (s.Find(s.coat) == null) s.coat = inst.uid; break;
                    case Slot.Gloves: if (s.Find(s.gloves) == null) s.gloves = inst.uid; break;
                    case Slot.Boots: if (s.Find(s.boots) == null) s.boots = inst.uid; break;
                    // Relics fill the first of two slots that holds no findable item.
                    case Slot.Relic: for (int i = 0; i < 2; i++) if (s.Find(s.relics[i]) == null) { s.relics[i] = inst.uid; break; } break;
                }
            // Clears the stat cache first so the health values pushed next reflect the new gear.
            PlayerStats.Invalidate();
            if (Game.Player) { Game.Player.Health.maxHealth = PlayerStats.Get("maxVigor"); Game.Player.Health.armor = PlayerStats.Get("armor"); }
            Events.RaiseItem(inst.def, inst.count);
            Events.RaiseInventory();
        }
    }
}
