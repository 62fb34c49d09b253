/*
 * Keeps a lazily rebuilt table of derived player stats. Invalidate marks it dirty and the next Get
 * rebuilds it from attributes, level, skills and equipped items. Unknown stat names read as 0.
 * GainXp also handles level-ups, changing points and syncing health.
 */
using System.Collections.Generic;

namespace Talsaro
{
    public static class PlayerStats
    {
        private static readonly Dictionary<string, float> cache = new Dictionary<string, float>();
        private static bool dirty = true;

        public static void Invalidate() => dirty = true;

        public static float Get(string stat)
        {
            if (dirty) Rebuild();
            // When there is no game state, the rebuild leaves the table empty, so every stat reads
            // 0 until the next Invalidate.
            return cache.TryGetValue(stat, out float v) ? v : 0f;
        }

        /// <summary>
        /// Sums into any existing entry, so the same stat from attributes, skills and gear adds up.
        /// </summary>
        static void Add(string stat, float v) { cache.TryGetValue(stat, out var cur); cache[stat] = cur + v; }

        static void Rebuild()
        {
            // Dirty is cleared first, so the Get calls during GainXp don't rebuild again until the
            // next Invalidate.
            cache.Clear(); dirty = false;
            var s = Game.State; if (s == null) return;

            // Attributes count from a base of 5, which adds nothing. Example: resolve 8 at level 3
            // gives 100 + 36 + 12 = 148.
            Add("maxVigor", 100 + (s.resolve - 5) * 12 + (s.level - 1) * 6);
            Add("meleeDmg", (s.resolve - 5) * 0.05f);
            Add("gunDmg", (s.cadence - 5) * 0.04f);
            Add("reload", (s.cadence - 5) * 0.03f);
            Add("critChance", 0.05f + (s.cadence - 5) * 0.006f);
            Add("spellDmg", (s.timbre - 5) * 0.05f);
            Add("chorusGain", (s.timbre - 5) * 0.04f);
            Add("cooldown", (s.timbre - 5) * 0.02f);
            Add("armor", (s.poise - 5) * 3);
            Add("stagger", (s.poise - 5) * 0.05f);
            Add("dashCharges", 3);
            Add("moveSpeed", 0);

            foreach (var sk in s.skills)
            {
                if (!Defs.Skills.TryGetValue(sk.id, out var def)) continue;
                if (string.IsNullOrEmpty(def.stat)) continue;
                Add(def.stat, def.value * sk.rank);
            }

            foreach (var uid in Equipped(s))
            {
                var inst = s.Find(uid); if (inst == null) continue;
                var item = inst.Def;
                // Armor scales with the instance's power, while vigor and chorus are added flat.
                if (item?.armor > 0) Add("armor", item.armor * inst.PowerMult);
                if (item != null) { Add("maxVigor", item.vigor); Add("maxChorus", item.chorus); }
                // Stat affixes only count on non-weapon items, or when the item has no definition.
                if (item == null || (item.SlotEnum != Slot.Gun && item.SlotEnum != Slot.Melee))
                    foreach (var af in inst.affixes)
                        if (Defs.Affixes.TryGetValue(af.id, out var a) && a.kind == "stat")
                            Add(a.stat, af.value);
            }

            // Chorus is built as a bonus and the base 100 is added last.
            cache["maxChorus"] = 100f + Get0("maxChorus");
        }

        private static float Get0(string k) => cache.TryGetValue(k, out var v) ? v : 0f;

        private static IEnumerable<string> Equipped(PlayerState s)
        {
            foreach (var u in s.guns) if (!string.IsNullOrEmpty(u)) yield return u;
            if (!string.IsNullOrEmpty(s.melee)) yield return s.melee;
            foreach (var u in new[] { s.mask, s.coat, s.gloves, s.boots }) if (!string.IsNullOrEmpty(u)) yield return u;
            foreach (var u in s.relics) if (!string.IsNullOrEmpty(u)) yield return u;
        }

        public static void GainXp(int amount)
        {
            var s = Game.State;
            s.xp += amount;
            // Loops so a large gain can cross several levels. Each level subtracts its own cost,
            // adds 3 attribute and 1 skill point, then syncs and fully heals the player.
            while (s.xp >= PlayerState.XpForLevel(s.level))
            {
                s.xp -= PlayerState.XpForLevel(s.level);
                s.level++;
                s.attrPoints += 3;
                s.skillPoints += 1;
                Invalidate();
                if (Game.Player) { Game.Player.Health.maxHealth = Get("maxVigor"); Game.Player.Health.armor = Get("armor"); }
                Game.Player?.Health.Heal(9999);
                Events.RaiseLevelUp(s.level);
            }
        }
    }
}
