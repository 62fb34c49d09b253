/*
 * Builds a starting character. Apply resets the four attributes, adds the archetype bonus, and
 * fills inventory, weapon, coat, skill and cantrip slots, ammo and a consumable according to the
 * archetype string. EnsureValid repairs slot arrays and guarantees at least one usable gun.
 * Archetypes and ArchetypeText are parallel arrays, index for index.
 */
using UnityEngine;

namespace Talsaro
{
    /// <summary>Player archetype setup — theme-faithful starting loadouts and attribute spends.</summary>
    public static class NewGameSetup
    {
        public static readonly string[] Archetypes = { "Gunsong", "Cantor", "Bladeward", "Reverie" };
        public static readonly string[] ArchetypeText = {
            "GUNSONG — the Hymnal is your instrument. +2 Cadence. Begins with the Orison rifle.",
            "CANTOR — you hold the chord longer than anyone. +2 Timbre. Begins knowing Undertow.",
            "BLADEWARD — steel sings when it parries. +2 Resolve, +1 Poise. Begins with a finer Psalter Blade and a warded coat.",
            "REVERIE — a dreamer between notes. +1 Cadence, +1 Timbre. Begins with an extra Glide-dash charge." };

        public static void Apply(PlayerState s)
        {
            // Resetting to 5 first keeps repeated calls from stacking bonuses. A Bladeward ends
            // with resolve 7, poise 6, cadence 5 and timbre 5.
            s.resolve = s.cadence = s.timbre = s.poise = 5;
            ApplyArchetypeAttributes(s);
            // Every archetype gets this rifle in slot 0 with its affixes cleared.
            var vesper = Loot.MakeInstance("vesper", Rarity.Aria, 1); vesper.affixes.Clear();
            s.inventory.Add(vesper); s.guns[0] = vesper.uid;
            // Bladeward begins with a finer blade.
            var blade = Loot.MakeInstance("psalter_blade", s.archetype == "Bladeward" ? Rarity.Aria : Rarity.Refrain, 1);
            s.inventory.Add(blade); s.melee = blade.uid;
            // Archetype checks compare exact strings, so an unrecognised name gets none of these
            // extras.
            if (s.archetype == "Gunsong") { var orison = Loot.MakeInstance("orison", Rarity.Refrain, 1); s.inventory.Add(orison); s.guns[1] = orison.uid; }
            if (s.archetype == "Bladeward") { var coat = Loot.MakeInstance("warded_coat", Rarity.Refrain, 1); s.inventory.Add(coat); s.coat = coat.uid; }
            if (s.archetype == "Reverie") s.skills.Add(new SkillRank { id = "rev_glide", rank = 1 });
            s.cantripsKnown.Add("starlance"); s.cantrips[0] = "starlance";
            if (s.archetype == "Cantor") { s.cantripsKnown.Add("undertow"); s.cantrips[1] = "undertow"; }
            s.SetAmmo("notes", 60); s.SetAmmo("shells", 12); s.SetAmmo("chords", 90);
            s.AddItem("mend_draught", 3);
            s.vigor = -1; s.region = "shallows";
        }

        public static void ApplyArchetypeAttributes(PlayerState s)
        {
            switch (s.archetype)
            {
                case "Gunsong": s.cadence += 2; break;
                case "Cantor": s.timbre += 2; break;
                case "Bladeward": s.resolve += 2; s.poise += 1; break;
                // Any unmatched archetype, including null or a misspelled name, receives the
                // Reverie bonus here.
                default: s.cadence += 1; s.timbre += 1; break; // Reverie
            }
        }

        /// <summary>Repair slot/loadout state so no normal flow can ever strand the player unarmed.</summary>
        public static void EnsureValid(PlayerState s)
        {
            if (s.guns == null) s.guns = new string[3];
            // Array.Resize keeps existing entries up to the new length, so a longer array loses
            // slots beyond the third and a shorter one gains empty ones.
            if (s.guns.Length != 3) System.Array.Resize(ref s.guns, 3);
            if (s.relics == null) s.relics = new string[2];
            // Relics and cantrips are only replaced when null, and their lengths are not checked.
            if (s.cantrips == null) s.cantrips = new string[3];
            // No gun in any slot: front the default hymnal so gunfire remains possible.
            bool anyGun = s.Find(s.guns[0]) != null || s.Find(s.guns[1]) != null || s.Find(s.guns[2]) != null;
            if (!anyGun)
            {
                // The replacement rifle is made at the player's current level rather than level 1.
                var v = Loot.MakeInstance("vesper", Rarity.Aria, s.level); v.affixes.Clear();
                s.inventory.Add(v); s.guns[0] = v.uid;
            }
            // Falls back to the lowest filled slot, also for an index outside the three slots. After
            // the repair above, at least one filled slot exists.
            if (s.activeGun < 0 || s.activeGun > 2 || s.Find(s.guns[s.activeGun]) == null)
                for (int i = 0; i < 3; i++) if (s.Find(s.guns[i]) != null) { s.activeGun = i; break; }
            // Runs last, after the slot repair, and drops null entries and items whose Def is
            // null.
            s.inventory.RemoveAll(i => i == null || i.Def == null);
        }
    }
}
