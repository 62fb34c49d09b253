/*
 * Runs branching NPC conversations from dialogue definitions: Start picks an entry node, Show runs
 * that node's action, filters its choices by condition and hands them to the UI, and the UI
 * callback runs the picked choice's action and moves to the next node. Check reads a small
 * condition language against the game state, and Exec runs semicolon-separated action scripts.
 * Def, speaker name and Speaker are static and shared by the whole conversation. Any action that
 * calls End clears Active, and Show and the choice callback test Active after each action so that
 * nothing more runs once the conversation has closed.
 */
using System.Linq;

namespace Talsaro
{
    public static class Dialogue
    {
        public static bool Active { get; private set; }
        public static Npc Speaker { get; private set; }
        private static DialogueDef def;
        private static string speakerName;

        /// <summary>
        /// An unknown id only shows a toast and leaves Active and Speaker as they were. Otherwise
        /// the first "start" node whose condition passes is used, falling back to the first node in
        /// the list.
        /// </summary>
        public static void Start(string id, string name, Npc npc)
        {
            if (!Defs.Dialogue.TryGetValue(id, out def)) { Events.RaiseToast(name + " has nothing to say."); return; }
            speakerName = name; Speaker = npc; Active = true;
            Show(def.nodes.FirstOrDefault(n => n.id == "start" && Check(n.cond)) ?? def.nodes[0]);
        }

        private static void Show(DialogueNode node)
        {
            // A null node ends the conversation. This happens when the callback finds no node with
            // the requested id.
            if (node == null) { End(); return; }
            if (!string.IsNullOrEmpty(node.act)) Exec(node.act);
            // The node's action may have ended the dialogue or opened another screen (shop,
            // crafting, codex), so the node must not be drawn.
            if (!Active) return;

            var choices = (node.choices ?? new DialogueChoice[0]).Where(c => Check(c.cond)).ToList();
            // With no passing choices, one choice is made up. A node with next "n2" shows
            // "[Continue]" and goes to n2; with no next it shows "[Leave]", and the callback then
            // ends the conversation.
            if (choices.Count == 0) choices.Add(new DialogueChoice { text = string.IsNullOrEmpty(node.next) ? "[Leave]" : "[Continue]", next = node.next ?? "end" });

            UIRoot.I.ShowDialogue(string.IsNullOrEmpty(node.speaker) ? speakerName : node.speaker, Format(node.text),
                choices.Select(c => c.text).ToList(), i =>
                {
                    var c = choices[i];
                    if (!string.IsNullOrEmpty(c.act)) Exec(c.act);
                    if (!Active) return;
                    if (string.IsNullOrEmpty(c.next) || c.next == "end") End();
                    else Show(def.nodes.FirstOrDefault(n => n.id == c.next && Check(n.cond)) ?? def.nodes.FirstOrDefault(n => n.id == c.next));
                });
        }

        /// <summary>
        /// Puts the hero name in place of {name}, using "Reprise" when there is no state or no
        /// name.
        /// </summary>
        private static string Format(string t) => (t ?? "").Replace("{name}", Game.State?.heroName ?? "Reprise");

        public static void End() { Active = false; Speaker = null; UIRoot.I.HideDialogue(); }

        /// <summary>
        /// Terms are joined by '&amp;' and all must hold; a leading '!' negates one term. A term
        /// with no known prefix is read as a flag name. An empty condition passes. Example:
        /// "flag:met &amp; !item:key" passes only if the flag is set and the key count is below 1.
        /// </summary>
        public static bool Check(string cond)
        {
            if (string.IsNullOrEmpty(cond)) return true;
            var s = Game.State;
            foreach (var raw in cond.Split('&'))
            {
                string c = raw.Trim(); bool neg = c.StartsWith("!"); if (neg) c = c.Substring(1);
                bool ok;
                if (c.StartsWith("flag:")) ok = s.Flag(c.Substring(5));
                else if (c.StartsWith("questdone:")) ok = s.Quest(c.Substring(10))?.done == true;
                else if (c.StartsWith("hasquest:")) ok = s.Quest(c.Substring(9)) != null;
                else if (c.StartsWith("quest:")) { var (id, op, n) = Split(c.Substring(6)); var q = s.Quest(id); ok = Compare(q == null ? -1 : (q.done ? 999 : q.step), op, n); }
                else if (c.StartsWith("item:")) { var (id, op, n) = Split(c.Substring(5)); ok = Compare(s.CountOf(id), op, n); }
                else if (Split(c).Item1.TrimEnd() == "scrip") { var (_, op, n) = Split(c); ok = Compare(s.scrip, op, n); }
                else if (Split(c).Item1.TrimEnd() == "level") { var (_, op, n) = Split(c); ok = Compare(s.level, op, n); }
                else if (Split(c).Item1.TrimEnd() == "trust") { var (_, op, n) = Split(c); ok = Compare(s.vesperTrust, op, n); }
                else if (c.StartsWith("knows:")) ok = s.cantripsKnown.Contains(c.Substring(6));
                else ok = s.Flag(c);
                // The term fails when it is false and not negated, or true and negated.
                if (ok == neg) return false;
            }
            return true;
        }

        /// <summary>
        /// Two-character operators are tried before '&gt;' and '&lt;', so "level&gt;=3" isn't split
        /// at '&gt;'. A right side that doesn't parse gives 0. With no operator, the result means
        /// "at least 1", so "item:key" tests count &gt;= 1.
        /// </summary>
        private static (string, string, int) Split(string expr)
        {
            foreach (string op in new[] { ">=", "<=", "==", ">", "<" })
            {
                int i = expr.IndexOf(op);
                if (i >= 0) return (expr.Substring(0, i), op, int.TryParse(expr.Substring(i + op.Length), out int n) ? n : 0);
            }
            return (expr, ">=", 1);
        }

        private static bool Compare(int a, string op, int b) => op switch { ">=" => a >= b, "<=" => a <= b, "==" => a == b, ">" => a > b, "<" => a < b, _ => false };

        /// <summary>
        /// Unknown verbs are skipped. int.Parse throws on a non-numeric amount for scrip, xp, trust
        /// and ammo. Quest listeners are told after every non-empty script.
        /// </summary>
        public static void Exec(string acts)
        {
            if (string.IsNullOrEmpty(acts)) return;
            var s = Game.State;
            foreach (var raw in acts.Split(';'))
            {
                string a = raw.Trim(); if (a.Length == 0) continue;
                var p = a.Split(':');
                switch (p[0])
                {
                    case "flag": s.SetFlag(p[1], true); Events.RaiseFlag(p[1]); break;
                    case "unflag": s.SetFlag(p[1], false); break;
                    case "quest": if (p.Length > 2 && p[1] == "start") Quests.Start(p[2]); break;
                    case "give":
                    {
                        int n = p.Length > 2 && int.TryParse(p[2], out int x) ? x : 1;
                        if (Defs.Items.TryGetValue(p[1], out var item))
                        {
                            // A stackable item is added with the requested count. A non-stackable
                            // one becomes a single instance rolled at the player's level, whatever
                            // the count.
                            var gave = item.stack > 1 ? s.AddItemPreview(p[1], n) : Loot.MakeInstance(p[1], item.RarityEnum, s.level);
                            s.Give(gave);
                            Events.RaiseToast("Received: " + item.name + (n > 1 ? " ×" + n : ""));
                        }
                        break;
                    }
                    case "take": s.RemoveItem(p[1], p.Length > 2 && int.TryParse(p[2], out int count) ? count : 1); Events.RaiseInventory(); break;
                    case "scrip": s.scrip += int.Parse(p[1]); break;
                    case "xp": PlayerStats.GainXp(int.Parse(p[1])); break;
                    case "trust": s.vesperTrust += int.Parse(p[1]); break;
                    case "learn":
                        if (!s.cantripsKnown.Contains(p[1]))
                        {
                            s.cantripsKnown.Add(p[1]);
                            // The cantrip fills the first empty slot among the first three, if
                            // there is one; otherwise it is only known.
                            for (int i = 0; i < 3; i++) if (string.IsNullOrEmpty(s.cantrips[i])) { s.cantrips[i] = p[1]; break; }
                            Events.RaiseToast("Cantrip learned: " + (Defs.Cantrips.TryGetValue(p[1], out var c) ? c.name : p[1]));
                            AudioManager.Play2D("levelup", 0.7f, 1f);
                        }
                        break;
                    case "heal": Game.Player?.Health.Heal(9999f); break;
                    case "ammo": s.SetAmmo(p[1], s.Ammo(p[1]) + int.Parse(p[2])); Events.RaiseToast("+" + p[2] + " " + PlayerCombat.AmmoName(p[1])); break;
                    // These verbs end the dialogue before opening their screen, so the Active
                    // checks in Show stop any further choices.
                    case "shop": End(); UIRoot.I.OpenShop(p[1]); break;
                    case "craft": End(); UIRoot.I.OpenCrafting(); break;
                    case "skills": End(); UIRoot.I.OpenCodex(2); break;
                    case "respec": Respec(); break;
                    case "end": End(); break;
                    // The rest of the parts are joined back with ':' so the spoken line can itself
                    // hold colons.
                    case "bark": Events.RaiseBark(p[1], string.Join(":", p.Skip(2))); break;
                }
            }
            Events.RaiseQuests();
        }

        public static void Respec()
        {
            var s = Game.State;
            // Each skill refunds rank × cost, with cost 1 for a skill missing from the
            // definitions.
            int refund = s.skills.Sum(k => k.rank * (Defs.Skills.TryGetValue(k.id, out var d) ? d.cost : 1));
            s.skillPoints += refund; s.skills.Clear();
            int spent = (s.resolve - 5) + (s.cadence - 5) + (s.timbre - 5) + (s.poise - 5);
            // Points above the base of 5 are refunded less the archetype's free points. Example:
            // attributes 8,5,6,5 give 4 spent; a non-Bladeward gets 2 back, and a Bladeward 1.
            s.attrPoints += UnityEngine.Mathf.Max(0, spent - ArchetypeBonus(s.archetype));
            s.resolve = s.cadence = s.timbre = s.poise = 5;
            // Stats are rebuilt after the archetype attributes are put back, and health is then
            // synced to the new maximum and armor.
            NewGameSetup.ApplyArchetypeAttributes(s);
            PlayerStats.Invalidate();
            if (Game.Player) { Game.Player.Health.maxHealth = PlayerStats.Get("maxVigor"); Game.Player.Health.armor = PlayerStats.Get("armor"); }
            Events.RaiseToast("Your song is unwritten. Points returned.");
        }

        private static int ArchetypeBonus(string a) => a == "Bladeward" ? 3 : 2;
    }
}
