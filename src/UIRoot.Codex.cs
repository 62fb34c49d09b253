/*
 * Builds one tabbed modal over the player's saved state: gear and satchel, attributes, skill
 * trees, quest journal with lore, and a top-down map of the current region. OpenModal makes the
 * framed panel, and OpenCodex adds five tab buttons and a content area. RefreshCodex then clears
 * that area and rebuilds whichever tab codexTab picks. Every action here (equip, use, discard,
 * spend a point, track a quest, cycle a cantrip) changes Game.State and then calls RefreshCodex,
 * so views are always rebuilt from scratch and never patched. The Map tab starts a coroutine that
 * renders the region through one lazily created orthographic camera into a RenderTexture that is
 * reused by later map views.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace Talsaro
{
    /// <summary>
    /// The Codex: character, inventory & equipment, skills, journal and map, all
    /// in one tabbed modal.
    /// </summary>
    public partial class UIRoot
    {
        /// <summary>
        /// Container every tab draws into; RefreshCodex does nothing while it is null, i.e. before
        /// OpenCodex has run.
        /// </summary>
        RectTransform codexContent;
        /// <summary>
        /// Tab index 0–4 in the switch order of RefreshCodex; any other value leaves the content
        /// area empty.
        /// </summary>
        int codexTab;
        /// <summary>
        /// Uid of the item shown in the Equipment detail pane. It survives refreshes and tab
        /// switches and is cleared only by Discard.
        /// </summary>
        string selectedUid;
        /// <summary>
        /// Camera and texture are made once by RenderMap and then reused by every later map view.
        /// </summary>
        Camera mapCam;
        RenderTexture mapRT;
        /// <summary>
        /// mapRenders counts captures still waiting on their frames; mapFog keeps the fog setting
        /// from before the first of them.
        /// </summary>
        int mapRenders; bool mapFog;

        /// <summary>
        /// Menus are hidden and the cursor freed before the screen is built, so the modal can be
        /// clicked at once. The screen object goes into modal, and the inner panel is returned for
        /// callers to lay out in.
        /// </summary>
        RectTransform OpenModal(string title, Vector2 size)
        {
            HideMenus();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            var scr = MakeScreen("Modal");
            modal = scr.gameObject;
            var panel = UIKit.Box(scr, "Panel", new Vector2(.5f, .5f), Vector2.zero, size);
            UIKit.Panel(panel);
            UIKit.LabelAt(panel, title, 34, UIKit.Gold, new Vector2(.5f, 1), new Vector2(0, -36),
                new Vector2(size.x - 100, 50), TextAnchor.MiddleCenter, UIKit.Heading);
            // Pivot (1,1) at anchor (1,1) puts the button 16 px in from the panel's top-right
            // corner.
            var close = UIKit.Box(panel, "Close", new Vector2(1, 1), new Vector2(-16, -16), new Vector2(150, 44), new Vector2(1, 1));
            UIKit.VList(close, 8, 0, TextAnchor.UpperCenter);
            UIKit.Button(close, "Close [Esc]", CloseModal, 18, 44);
            return panel;
        }

        /// <summary>
        /// Tab buttons are built only here, so their highlight and point marks keep the state from
        /// opening while RefreshCodex switches tabs beneath them.
        /// </summary>
        public void OpenCodex(int tab)
        {
            codexTab = tab;
            var panel = OpenModal("Codex", new Vector2(1640, 920));
            var tabs = UIKit.Box(panel, "Tabs", new Vector2(.5f, 1), new Vector2(0, -84), new Vector2(1200, 48), new Vector2(.5f, 1));
            UIKit.HList(tabs, 8).childForceExpandWidth = true;
            string[] names = { "Equipment", "Character", "Skills", "Journal", "Map" };
            Button first = null;
            for (int i = 0; i < names.Length; i++)
            {
                // The for variable is shared by all iterations, so each button's lambda needs its
                // own copy; without it every tab would set codexTab to 5.
                int idx = i;
                var s = Game.State;
                // && binds tighter than ||, so the mark shows on Character when attribute points
                // are unspent and on Skills when skill points are unspent.
                string dot = i == 1 && s.attrPoints > 0 || (i == 2 && s.skillPoints > 0) ? " ◆" : "";
                var b = UIKit.Button(tabs, names[i] + dot, () => { codexTab = idx; RefreshCodex(); }, 20, 46, primary: i == tab);
                if (i == tab) first = b;
            }
            codexContent = UIKit.Box(panel, "Content", new Vector2(.5f, 0), new Vector2(0, 30), new Vector2(1580, 760), new Vector2(.5f, 0));
            RefreshCodex();
            // Focuses the tab that was asked for; if tab is outside 0–4, first stays null.
            Select(first);
        }

        void RefreshCodex()
        {
            if (codexContent == null) return;
            // Old widgets are removed first, so each tab method can build on an empty container.
            UIKit.Clear(codexContent);
            switch (codexTab)
            {
                case 0: Equipment(); break;
                case 1: Character(); break;
                case 2: Skills(); break;
                case 3: Journal(); break;
                case 4: Map(); break;
            }
        }

        // ------------------------------------------------------------ equipment

        void Equipment()
        {
            var s = Game.State;
            // LEFT: equipped. MIDDLE: inventory. RIGHT: detail.
            var left = UIKit.Box(codexContent, "Slots", new Vector2(0, 1), Vector2.zero, new Vector2(520, 760), new Vector2(0, 1));
            UIKit.Panel(left, UIKit.InkSoft, false);
            UIKit.Scroll(left, out var lc);
            UIKit.VList(lc, 6, 10, TextAnchor.UpperCenter);
            UIKit.Row(lc, "EQUIPPED", 18, UIKit.Gold, 28, UIKit.Heading);
            // Slots hold uids; Find resolves each one to an item, and a null result shows an empty
            // row.
            for (int i = 0; i < 3; i++) SlotRow(lc, $"Hymnal {i + 1}", s.Find(s.guns[i]));
            SlotRow(lc, "Blade", s.Find(s.melee));
            SlotRow(lc, "Mask", s.Find(s.mask));
            SlotRow(lc, "Coat", s.Find(s.coat));
            SlotRow(lc, "Gloves", s.Find(s.gloves));
            SlotRow(lc, "Boots", s.Find(s.boots));
            for (int i = 0; i < 2; i++) SlotRow(lc, $"Relic {i + 1}", s.Find(s.relics[i]));
            UIKit.Row(lc, "CANTRIPS", 18, UIKit.Gold, 28, UIKit.Heading);
            for (int i = 0; i < 3; i++)
            {
                int slot = i;
                // Game.Player may be absent, which leaves c null and shows the slot as empty.
                var c = Game.Player?.Combat.CantripIn(i);
                // The key label relies on the three cantrip actions being consecutive Act values
                // after Cantrip1.
                var b = UIKit.Button(lc, $"[{InputMap.Pretty(InputMap.Primary[Act.Cantrip1 + i])}]  " +
                    (c != null ? $"<color={UIKit.Hex(Defs.KeyColor(c.KeyEnum))}>{c.name}</color>  <color=#9aa0b8>{c.cost:0} Chorus</color>" : "<color=#666>— empty —</color>"),
                    () => CycleCantrip(slot), 18, 40);
                b.GetComponentInChildren<Text>().alignment = TextAnchor.MiddleLeft;
            }
            // Known keys with no definition in Defs.Cantrips are listed by their raw key.
            UIKit.Row(lc, "<color=#9aa0b8>Known: " + string.Join(", ", s.cantripsKnown.Select(k => Defs.Cantrips.TryGetValue(k, out var c) ? c.name : k)) + ". Click a slot to cycle.</color>",
                15, UIKit.Muted, 44);

            var mid = UIKit.Box(codexContent, "Inventory", new Vector2(0, 1), new Vector2(540, 0), new Vector2(560, 760), new Vector2(0, 1));
            UIKit.Panel(mid, UIKit.InkSoft, false);
            UIKit.Scroll(mid, out var mc);
            UIKit.VList(mc, 4, 10, TextAnchor.UpperCenter);
            UIKit.Row(mc, $"SATCHEL  <color=#9aa0b8>({s.inventory.Count} items · {s.scrip} scrip · Notes {s.Ammo("notes")} · Shells {s.Ammo("shells")} · Chords {s.Ammo("chords")})</color>",
                17, UIKit.Gold, 30, UIKit.Heading);
            // Items are grouped by slot type, then sorted highest rarity first; an item without a
            // definition sorts as Slot.None and is skipped just below.
            foreach (var it in s.inventory.OrderBy(x => x.Def?.SlotEnum ?? Slot.None).ThenByDescending(x => x.rarity))
            {
                var item = it; var def = it.Def; if (def == null) continue;
                string eq = s.IsEquipped(it.uid) ? " <color=#7fe6ff>[E]</color>" : "";
                UIKit.Button(mc, $"<color={UIKit.Hex(Defs.RarityColor(it.Rarity))}>{it.DisplayName}</color>{(it.count > 1 ? " ×" + it.count : "")}{eq}   <color=#9aa0b8>{def.SlotEnum}</color>",
                    () => { selectedUid = item.uid; RefreshCodex(); }, 17, 36)
                    .GetComponentInChildren<Text>().alignment = TextAnchor.MiddleLeft;
            }

            var right = UIKit.Box(codexContent, "Detail", new Vector2(0, 1), new Vector2(1120, 0), new Vector2(460, 760), new Vector2(0, 1));
            UIKit.Panel(right, UIKit.InkSoft, false);
            // If the selected item was used up or removed, Find yields null and the pane falls
            // back to the prompt.
            var sel = s.Find(selectedUid);
            if (sel == null)
            {
                UIKit.Label(right, "\n  Select an item.", 18, UIKit.Muted, TextAnchor.UpperLeft);
                return;
            }
            UIKit.LabelAt(right, $"<color={UIKit.Hex(Defs.RarityColor(sel.Rarity))}>{sel.DisplayName}</color>\n<size=16><color=#9aa0b8>{sel.Rarity} {sel.Def.SlotEnum}</color></size>",
                26, UIKit.Bone, new Vector2(.5f, 1), new Vector2(0, -16), new Vector2(420, 80), TextAnchor.UpperLeft, UIKit.Heading).rectTransform.pivot = new Vector2(.5f, 1);
            UIKit.LabelAt(right, Loot.Describe(sel), 17, UIKit.Bone, new Vector2(.5f, 1), new Vector2(0, -100), new Vector2(420, 460), TextAnchor.UpperLeft).rectTransform.pivot = new Vector2(.5f, 1);

            var act = UIKit.Box(right, "Actions", new Vector2(.5f, 0), new Vector2(0, 16), new Vector2(420, 170), new Vector2(.5f, 0));
            UIKit.VList(act, 6, 0, TextAnchor.UpperCenter);
            var slotType = sel.Def.SlotEnum;
            // Hymnals and relics get one button per slot; single-slot gear gets one Equip button,
            // and consumables get Use.
            if (slotType == Slot.Gun)
            {
                for (int i = 0; i < 3; i++) { int gi = i; UIKit.Button(act, $"Equip as Hymnal {i + 1}", () => Equip(sel, Slot.Gun, gi), 18, 38); }
            }
            else if (slotType == Slot.Melee || slotType == Slot.Mask || slotType == Slot.Coat || slotType == Slot.Gloves || slotType == Slot.Boots)
            {
                // The "Equipped" label is still clickable; clicking it just assigns the same uid
                // again.
                UIKit.Button(act, s.IsEquipped(sel.uid) ? "Equipped" : "Equip", () => Equip(sel, slotType, 0), 18, 40);
            }
            else if (slotType == Slot.Relic)
            {
                for (int i = 0; i < 2; i++) { int ri = i; UIKit.Button(act, $"Equip in Relic slot {i + 1}", () => Equip(sel, Slot.Relic, ri), 18, 38); }
            }
            else if (slotType == Slot.Consumable)
            {
                UIKit.Button(act, "Use", () => UseItem(sel), 18, 40, primary: true);
            }
            // Discard is hidden for equipped items and for the "vesper" item. Salvage is
            // Loot.Value / 6 with a floor of 1, so a value of 60 gives 10 and any value under 6
            // gives 1.
            if (!s.IsEquipped(sel.uid) && sel.def != "vesper")
                UIKit.Button(act, $"Discard (salvage {Mathf.Max(1, Loot.Value(sel) / 6)} scrip)", () =>
                {
                    // Removes the whole instance, a stack's full count included, while the salvage
                    // is worked out once from Loot.Value(sel).
                    s.inventory.Remove(sel);
                    s.scrip += Mathf.Max(1, Loot.Value(sel) / 6);
                    selectedUid = null;
                    Events.RaiseInventory();
                    RefreshCodex();
                }, 16, 36);
        }

        /// <summary>
        /// Clicking an empty slot row does nothing; a filled one selects that item for the detail
        /// pane.
        /// </summary>
        void SlotRow(Transform parent, string label, ItemInstance it)
        {
            var b = UIKit.Button(parent, $"<color=#9aa0b8>{label}</color>   " +
                (it != null ? $"<color={UIKit.Hex(Defs.RarityColor(it.Rarity))}>{it.DisplayName}</color>" : "<color=#555>— empty —</color>"),
                () => { if (it != null) { selectedUid = it.uid; RefreshCodex(); } }, 18, 40);
            b.GetComponentInChildren<Text>().alignment = TextAnchor.MiddleLeft;
        }

        /// <summary>
        /// Equipping only rewrites uid references in the state, so an item pushed out of a slot
        /// stays in the inventory.
        /// </summary>
        void Equip(ItemInstance it, Slot slot, int index)
        {
            var s = Game.State;
            switch (slot)
            {
                // A gun's uid is first cleared from every hymnal slot, so one gun never fills two.
                // Equipping a gun from slot 0 into slot 2 leaves slot 0 empty, slot 2 holding it,
                // and activeGun 2.
                case Slot.Gun:
                    // ensure it's not already in another slot
                    for (int i = 0; i < 3; i++) if (s.guns[i] == it.uid) s.guns[i] = null;
                    s.guns[index] = it.uid; s.activeGun = index; break;
                case Slot.Melee: s.melee = it.uid; break;
                case Slot.Mask: s.mask = it.uid; break;
                case Slot.Coat: s.coat = it.uid; break;
                case Slot.Gloves: s.gloves = it.uid; break;
                case Slot.Boots: s.boots = it.uid; break;
                case Slot.Relic:
                    // Relics use the same clear-then-assign step across their two slots.
                    for (int i = 0; i < 2; i++) if (s.relics[i] == it.uid) s.relics[i] = null;
                    s.relics[index] = it.uid; break;
            }
            // Stats are invalidated before they are read back into the live player's max health
            // and armor, so the new gear counts at once.
            PlayerStats.Invalidate();
            if (Game.Player)
            {
                Game.Player.Health.maxHealth = PlayerStats.Get("maxVigor");
                Game.Player.Health.armor = PlayerStats.Get("armor");
                Game.Player.Combat.EquipVisual();
            }
            AudioManager.Play2D("reload", 0.5f, 1.3f);
            Events.RaiseInventory();
            RefreshCodex();
        }

        /// <summary>
        /// Returns before removing anything when there is no player, so nothing is spent without an
        /// effect.
        /// </summary>
        void UseItem(ItemInstance it)
        {
            var def = it.Def;
            if (Game.Player == null) return;
            if (def.vigor > 0) Game.Player.Health.Heal(def.vigor);
            if (def.chorus > 0) Game.Player.Combat.AddChorus(def.chorus);
            // A non-empty use string runs as a dialogue command.
            if (!string.IsNullOrEmpty(def.use)) Dialogue.Exec(def.use);
            // Removes one unit by definition id, which need not come from this exact instance.
            Game.State.RemoveItem(it.def, 1);
            AudioManager.Play2D("pickup", 0.6f, 1.0f);
            Events.RaiseInventory();
            RefreshCodex();
        }

        /// <summary>
        /// Each click moves the slot to the next known cantrip that no slot holds yet, and past the
        /// end it empties the slot.
        /// </summary>
        void CycleCantrip(int slot)
        {
            var s = Game.State;
            var known = s.cantripsKnown;
            if (known.Count == 0) return;
            // IndexOf gives -1 for an empty slot, so the search starts at index 0.
            int cur = known.IndexOf(s.cantrips[slot]);
            // Find the next known cantrip that isn't already slotted elsewhere.
            for (int step = 1; step <= known.Count + 1; step++)
            {
                int next = cur + step;
                string cand = next >= known.Count ? null : known[next];
                // Contains also checks the slot being cycled, but the candidate is never its
                // current value because next is always greater than cur.
                if (cand == null || !s.cantrips.Contains(cand))
                {
                    s.cantrips[slot] = cand;
                    break;
                }
            }
            RefreshCodex();
        }

        // ------------------------------------------------------------ character

        void Character()
        {
            var s = Game.State;
            var left = UIKit.Box(codexContent, "Attrs", new Vector2(0, 1), Vector2.zero, new Vector2(760, 760), new Vector2(0, 1));
            UIKit.Panel(left, UIKit.InkSoft, false);
            UIKit.VList(left, 8, 20, TextAnchor.UpperCenter);
            UIKit.Row(left, $"{s.heroName}, the Reprise", 32, UIKit.Bone, 46, UIKit.Heading);
            // Shows the xp total against XpForLevel for the current level.
            UIKit.Row(left, $"Level {s.level} · {s.xp}/{PlayerState.XpForLevel(s.level)} XP · Lean: {s.archetype}", 19, UIKit.Muted, 30);
            UIKit.Row(left, $"<color=#7fe6ff>{s.attrPoints} attribute point(s) to spend</color>", 20, UIKit.Cyan, 34);
            // Each row gets a getter and an incrementer for one attribute field of the state.
            AttrRow(left, "Resolve", "Vigor and blade damage", () => s.resolve, () => s.resolve++);
            AttrRow(left, "Cadence", "Hymnal damage, reload speed, critical chance", () => s.cadence, () => s.cadence++);
            AttrRow(left, "Timbre", "Cantrip power, Chorus gain, cooldowns", () => s.timbre, () => s.timbre++);
            AttrRow(left, "Poise", "Armor and stagger power", () => s.poise, () => s.poise++);

            var right = UIKit.Box(codexContent, "Stats", new Vector2(0, 1), new Vector2(780, 0), new Vector2(800, 760), new Vector2(0, 1));
            UIKit.Panel(right, UIKit.InkSoft, false);
            UIKit.VList(right, 4, 20, TextAnchor.UpperCenter);
            UIKit.Row(right, "Resonance profile", 24, UIKit.Gold, 36, UIKit.Heading);
            void Stat(string n, string v) => UIKit.Row(right, $"<color=#9aa0b8>{n}</color>   {v}", 19, UIKit.Bone, 30);
            Stat("Max Vigor", PlayerStats.Get("maxVigor").ToString("0"));
            Stat("Max Chorus", PlayerStats.Get("maxChorus").ToString("0"));
            Stat("Armor", PlayerStats.Get("armor").ToString("0"));
            Stat("Hymnal damage", $"+{PlayerStats.Get("gunDmg") * 100:0}%");
            Stat("Blade damage", $"+{PlayerStats.Get("meleeDmg") * 100:0}%");
            Stat("Cantrip power", $"+{PlayerStats.Get("spellDmg") * 100:0}%");
            Stat("Critical chance", $"{PlayerStats.Get("critChance") * 100:0.0}%");
            Stat("Reload speed", $"+{PlayerStats.Get("reload") * 100:0}%");
            Stat("Chorus gain", $"+{PlayerStats.Get("chorusGain") * 100:0}%");
            Stat("Glide-dash charges", PlayerStats.Get("dashCharges").ToString("0"));
            UIKit.Row(right, "", 10, UIKit.Muted, 16);
            Stat("Enemies silenced", s.kills.ToString());
            Stat("Times Hushed", s.deaths.ToString());
            Stat("Deepest Choir floor", s.deepestFloor.ToString());
            Stat("Secrets found", s.Counter("secrets").ToString());
            // Hours are formatted on their own because the mm\:ss pattern only covers time within
            // one hour: 3725 seconds show as 01:02:05.
            Stat("Time sung", $"{(int)(s.playSeconds / 3600):00}:" + System.TimeSpan.FromSeconds(s.playSeconds).ToString(@"mm\:ss"));
        }

        /// <summary>
        /// The + button checks attrPoints again when clicked and greys out when none are left. A
        /// spent point refreshes max health and armor on the live player.
        /// </summary>
        void AttrRow(Transform parent, string name, string desc, System.Func<int> get, System.Action inc)
        {
            var s = Game.State;
            var r = UIKit.Rect(parent, name, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            r.gameObject.AddComponent<LayoutElement>().preferredHeight = 70;
            UIKit.HList(r, 10);
            UIKit.Row(r, $"<b>{name}</b>  {get()}\n<size=15><color=#9aa0b8>{desc}</color></size>", 22, UIKit.Bone, 70)
                .GetComponent<LayoutElement>().preferredWidth = 560;
            var b = UIKit.Button(r, "+", () => { if (s.attrPoints > 0) { s.attrPoints--; inc(); PlayerStats.Invalidate(); if (Game.Player) { Game.Player.Health.maxHealth = PlayerStats.Get("maxVigor"); Game.Player.Health.armor = PlayerStats.Get("armor"); } RefreshCodex(); } }, 28, 60, s.attrPoints > 0);
            b.GetComponent<LayoutElement>().preferredWidth = 80;
            b.interactable = s.attrPoints > 0;
        }

        // ------------------------------------------------------------ skills

        void Skills()
        {
            var s = Game.State;
            UIKit.LabelAt(codexContent, $"<color=#7fe6ff>{s.skillPoints} skill point(s)</color>   <color=#9aa0b8>Earn one per level. Brother Amon can unwrite your choices.</color>",
                19, UIKit.Bone, new Vector2(.5f, 1), new Vector2(0, -6), new Vector2(1500, 30), TextAnchor.MiddleCenter).rectTransform.pivot = new Vector2(.5f, 1);
            string[] trees = { "Gunsong", "Cantor", "Bladeward", "Reverie" };
            string[] flavor = { "the Hymnal sings", "the held chord", "steel that answers", "between the notes" };
            for (int ti = 0; ti < trees.Length; ti++)
            {
                // Four fixed columns 395 px apart; each lists its tree's skills ordered by tier.
                var col = UIKit.Box(codexContent, trees[ti], new Vector2(0, 1), new Vector2(ti * 395, -44), new Vector2(385, 716), new Vector2(0, 1));
                UIKit.Panel(col, UIKit.InkSoft, false);
                UIKit.VList(col, 6, 12, TextAnchor.UpperCenter);
                UIKit.Row(col, $"{trees[ti]}\n<size=15><color=#9aa0b8>{flavor[ti]}</color></size>", 26, UIKit.Gold, 60, UIKit.Heading, TextAnchor.MiddleCenter);
                foreach (var skill in Defs.Skills.Values.Where(k => k.tree == trees[ti]).OrderBy(k => k.tier))
                {
                    int rank = s.SkillRankOf(skill.id);
                    // A prerequisite counts as met once at least one rank of it is owned.
                    bool prereqOk = string.IsNullOrEmpty(skill.requires) || s.SkillRankOf(skill.requires) > 0;
                    // Tier gates need level tier*2-1: tier 1 is open at level 1, tier 2 at level
                    // 3, tier 3 at level 5. can is fixed when the button is built, which matches
                    // state because every purchase rebuilds the view.
                    bool can = rank < skill.maxRank && prereqOk && s.skillPoints >= skill.cost && s.level >= skill.tier * 2 - 1;
                    var b = UIKit.Button(col,
                        $"<b>{skill.name}</b>  <color=#9aa0b8>{rank}/{skill.maxRank}</color>\n<size=14>{skill.desc}</size>" +
                        (s.level < skill.tier * 2 - 1 ? $"\n<size=13><color=#c96>Requires level {skill.tier * 2 - 1}</color></size>" :
                         !prereqOk ? $"\n<size=13><color=#c96>Requires the skill above</color></size>" : ""),
                        () =>
                        {
                            if (!can) return;
                            s.skillPoints -= skill.cost;
                            var r = s.skills.FirstOrDefault(x => x.id == skill.id);
                            // The first purchase adds a rank record at 1; later purchases raise
                            // the existing record.
                            if (r == null) s.skills.Add(new SkillRank { id = skill.id, rank = 1 }); else r.rank++;
                            PlayerStats.Invalidate();
                            if (Game.Player) Game.Player.Health.maxHealth = PlayerStats.Get("maxVigor");
                            AudioManager.Play2D("levelup", 0.4f, 1.4f);
                            RefreshCodex();
                        }, 17, 96, primary: rank > 0);
                    b.GetComponentInChildren<Text>().alignment = TextAnchor.MiddleLeft;
                    // Owned skills stay clickable even when maxed, but the click returns at once
                    // because can is false.
                    b.interactable = can || rank > 0;
                }
            }
        }

        // ------------------------------------------------------------ journal

        void Journal()
        {
            var s = Game.State;
            var left = UIKit.Box(codexContent, "Quests", new Vector2(0, 1), Vector2.zero, new Vector2(780, 760), new Vector2(0, 1));
            UIKit.Panel(left, UIKit.InkSoft, false);
            UIKit.Scroll(left, out var lc);
            UIKit.VList(lc, 6, 14, TextAnchor.UpperCenter);
            UIKit.Row(lc, "Songs in progress", 24, UIKit.Gold, 36, UIKit.Heading);
            // Unfinished quests come first (false sorts before true), and main quests lead within
            // each group.
            foreach (var prog in s.quests.OrderBy(q => q.done).ThenByDescending(q => Defs.Quests.TryGetValue(q.id, out var d) && d.main))
            {
                if (!Defs.Quests.TryGetValue(prog.id, out var def)) continue;
                var sb = new StringBuilder();
                for (int i = 0; i < def.steps.Length; i++)
                {
                    // In-progress quests show finished steps and the current one only. At step 1
                    // of 4 this lists step 0 as done and step 1 as current, then stops.
                    if (i > prog.step && !prog.done) break;
                    sb.Append((i < prog.step || prog.done ? "<color=#6c7088>✓ " : "<color=#f0e6d2>◆ ") + def.steps[i].text + "</color>\n");
                }
                // Clicking a finished quest does nothing; clicking an unfinished one makes it the
                // tracked quest.
                var b = UIKit.Button(lc,
                    $"<b>{(def.main ? "<color=#F2C66B>" : "")}{def.name}{(def.main ? "</color>" : "")}</b>{(prog.done ? "  <color=#6c7088>(complete)</color>" : (s.trackedQuest == def.id ? "  <color=#7fe6ff>(tracked)</color>" : ""))}\n" +
                    $"<size=15><color=#9aa0b8>{def.desc}</color></size>\n<size=15>{sb}</size>",
                    () => { if (!prog.done) { s.trackedQuest = prog.id; RefreshCodex(); } }, 18,
                    60 + 22 * Mathf.Min(def.steps.Length, prog.done ? def.steps.Length : prog.step + 1) + (def.desc?.Length ?? 0) / 4);
                b.GetComponentInChildren<Text>().alignment = TextAnchor.UpperLeft;
            }

            var right = UIKit.Box(codexContent, "Lore", new Vector2(0, 1), new Vector2(800, 0), new Vector2(780, 760), new Vector2(0, 1));
            UIKit.Panel(right, UIKit.InkSoft, false);
            UIKit.Scroll(right, out var rc);
            UIKit.VList(rc, 6, 14, TextAnchor.UpperCenter);
            // The count covers every saved lore id, including ones with no definition, which are
            // left out of the list below.
            UIKit.Row(rc, $"Echoes ({s.lore.Count}/{Defs.Lore.Count})", 24, UIKit.Gold, 36, UIKit.Heading);
            foreach (var id in s.lore)
                if (Defs.Lore.TryGetValue(id, out var lo))
                    UIKit.Button(rc, lo.title, () => ShowLore(lo), 18, 42).GetComponentInChildren<Text>().alignment = TextAnchor.MiddleLeft;
            if (s.lore.Count == 0) UIKit.Row(rc, "<i>Echo Stones keep the voices of the world before the Hush. Listen for them.</i>", 17, UIKit.Muted, 60);
        }

        // ------------------------------------------------------------ map

        void Map()
        {
            var reg = Game.CurrentRegion;
            var panel = UIKit.Box(codexContent, "Map", new Vector2(.5f, .5f), Vector2.zero, new Vector2(1000, 740));
            UIKit.Panel(panel, new Color(.02f, .02f, .04f, 1));
            // render the region miniature into a texture for this panel
            var img = UIKit.Fill(panel, "Render");
            var raw = img.gameObject.AddComponent<RawImage>();
            raw.rectTransform.offsetMin = new Vector2(4, 4);
            raw.rectTransform.offsetMax = new Vector2(-4, -4);
            // Half-width of the shown area in world units, picked by region type.
            float half = reg is ShallowsRegion ? 190 : reg is VigilRegion ? 80 : 90;
            Vector3 center = Vector3.zero;
            // Ossuary maps are centred on their layout grid; a 5×4 layout gives a centre of (52,
            // 0, 39).
            if (reg is OssuaryRegion oss) center = new Vector3((oss.Layout.W - 1) * 13, 0, (oss.Layout.H - 1) * 13);
            // The capture runs in a coroutine because it has to wait for frames to render.
            StartCoroutine(RenderMap(raw, center, half));

            var legend = UIKit.Box(codexContent, "Legend", new Vector2(1, 1), Vector2.zero, new Vector2(270, 740), new Vector2(1, 1));
            UIKit.VList(legend, 6, 8, TextAnchor.UpperCenter);
            UIKit.Row(legend, reg?.DisplayName ?? "", 22, UIKit.Gold, 60, UIKit.Heading);
            UIKit.Row(legend, "<color=#7fe6ff>◆</color> You\n<color=#F2C66B>★</color> Objective\n<color=#c8a8ff>●</color> Points of interest", 17, UIKit.Bone, 90);
            UIKit.Row(legend, "Regions:\n" + string.Join("\n", Game.State.unlockedRegions.Select(x => "· " + RegionName(x))), 16, UIKit.Muted, 120);

            // A point 45 units east of centre with half 90 lands 248 px right of the image middle.
            void Mark(Vector3 world, Color c, float size, Sprite sp)
            {
                // 496 and 366 are half the 1000×740 panel minus the 4 px inset. A point half world
                // units from center along x, or half * 0.74 along z, lands on the edge of the image.
                var m = UIKit.Box(raw.rectTransform, "Mark", new Vector2(.5f, .5f),
                    new Vector2((world.x - center.x) / half * 496f, (world.z - center.z) / (half * 0.74f) * 366f), new Vector2(size, size));
                var icon = m.gameObject.AddComponent<Image>(); icon.sprite = sp; icon.color = c;
            }
            // Only the tracked objective's world position is used; the returned text is ignored.
            Quests.TrackedText(out var trackMarker);
            if (reg != null)
                foreach (var mk in reg.Markers)
                    Mark(mk.Value, new Color(.78f, .66f, 1, .8f), 18, UIKit.Soft);
            // Markers are added in drawing order, so the objective sits over points of interest
            // and the player over both.
            if (trackMarker.HasValue) Mark(trackMarker.Value, UIKit.Gold, 40, UIKit.Star);
            if (Game.Player) Mark(Game.Player.transform.position, UIKit.Cyan, 34, UIKit.Star);
        }

        /// <summary>
        /// The vertical size half*0.74 with a 1000/740 aspect gives a horizontal half-width of
        /// exactly half, the same scale Map's markers use. With half 90 the view spans 180 × 133.2
        /// world units.
        /// </summary>
        System.Collections.IEnumerator RenderMap(RawImage target, Vector3 center, float half)
        {
            if (mapCam == null)
            {
                mapCam = new GameObject("MapCam").AddComponent<Camera>();
                // Kept across scene loads together with mapRT, so later map views reuse both.
                DontDestroyOnLoad(mapCam.gameObject);
                mapCam.orthographic = true;
                mapCam.clearFlags = CameraClearFlags.SolidColor;
                mapCam.backgroundColor = new Color(.02f, .02f, .05f);
                mapRT = new RenderTexture(1000, 740, 24);
            }
            mapCam.targetTexture = mapRT;
            mapCam.orthographicSize = half * 0.74f;
            mapCam.aspect = 1000f / 740f;
            // Placed 300 units above the centre looking straight down; a far clip of 600 reaches
            // 300 units below the centre's height.
            mapCam.transform.SetPositionAndRotation(center + Vector3.up * 300, Quaternion.Euler(90, 0, 0));
            mapCam.farClipPlane = 600;
            // Fog is a global render setting, so it is turned off only for this capture and
            // restored afterwards. Overlapping captures keep the fog from before the first.
            if (mapRenders++ == 0) mapFog = RenderSettings.fog;
            RenderSettings.fog = false;
            mapCam.enabled = true;
            // The camera stays enabled through the end of this frame and the next, so it renders
            // into mapRT before it is switched off again.
            yield return new WaitForEndOfFrame();
            yield return null;
            mapCam.enabled = false;
            if (--mapRenders == 0) RenderSettings.fog = mapFog;
            // The panel may have been cleared during the wait, so a destroyed target is skipped.
            if (target) target.texture = mapRT;
        }
    }
}
