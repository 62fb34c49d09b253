/*
 * Tracks quest progress in the save state. Init wires game events into two paths. Progress counts
 * event-driven steps whose type and target match the current step, while RecheckAll polls
 * state-based steps (flag, collect, counter, level). Advance moves a quest to its next step and
 * resets its count; past the last step, Complete grants rewards, retargets tracking, sets a
 * quest_done flag and runs onComplete. TrackedText turns the tracked quest's current step into HUD
 * text.
 */
using System.Linq;
using UnityEngine;

namespace Talsaro
{
    public static class Quests
    {
        /// <summary>
        /// The handlers are anonymous lambdas that cannot be unsubscribed here. This flag stops a
        /// second Init from adding duplicates that would count every event twice.
        /// </summary>
        static bool inited;

        public static void Init()
        {
            if (inited) return;
            inited = true;
            Events.EnemyKilledId += id => Progress("kill", id, 1);
            Events.LocationReached += loc => Progress("reach", loc, 1);
            Events.Talked += npc => Progress("talk", npc, 1);
            // A flag both counts toward "flag" steps and can satisfy polled steps, so both paths
            // run.
            Events.FlagSet += f => { Progress("flag", f, 1); RecheckAll(); };
            Events.ItemGained += (id, c) => RecheckAll();
            Events.InventoryChanged += RecheckAll;
        }

        public static void Start(string id)
        {
            var s = Game.State;
            if (s == null || !Defs.Quests.TryGetValue(id, out var q)) return;
            if (s.Quest(id) != null) return; // already known
            s.quests.Add(new QuestProgress { id = id });
            // A main quest always takes tracking; a side quest only does when nothing is tracked.
            if (q.main || string.IsNullOrEmpty(s.trackedQuest)) s.trackedQuest = id;
            Events.RaiseToast((q.main ? "Main quest: " : "New quest: ") + q.name);
            AudioManager.Play2D("quest", 0.6f);
            RecheckAll(); // maybe already satisfied (e.g. step flag set earlier)
            Events.RaiseQuests();
        }

        public static QuestStep CurrentStep(QuestProgress p)
        {
            // Returns null for missing or finished progress, an unknown quest, a quest without
            // steps, or a step index past the end.
            if (p == null || p.done || !Defs.Quests.TryGetValue(p.id, out var q) || q.steps == null || p.step >= q.steps.Length) return null;
            return q.steps[p.step];
        }

        static void Progress(string type, string target, int amount)
        {
            var s = Game.State;
            if (s == null) return;
            // Iterates a copy so quests added while advancing do not break the enumeration.
            foreach (var p in s.quests.ToArray())
            {
                var st = CurrentStep(p);
                if (st == null || st.type != type || st.target != target) continue;
                // For example, a kill step with count 3 advances on the third matching kill, and
                // Advance resets count to 0.
                p.count += amount;
                if (p.count >= st.count) Advance(p);
                else Events.RaiseQuests();
            }
        }

        // re-check step conditions that may now already be true
        public static void RecheckAll()
        {
            var s = Game.State;
            if (s == null) return;
            bool moved = true;
            int safety = 0;
            // Repeats while anything advanced, since one step's completion can expose a next step
            // that is already met. At most 20 passes run.
            while (moved && safety++ < 20)
            {
                moved = false;
                foreach (var p in s.quests.ToArray())
                {
                    var st = CurrentStep(p);
                    if (st == null) continue;
                    bool ok;
                    switch (st.type)
                    {
                        case "flag": ok = s.Flag(st.target); break;
                        case "collect": ok = s.CountOf(st.target) >= st.count; break;
                        case "counter": ok = s.Counter(st.target) >= st.count; break;
                        // Level steps use count as the required level and ignore target.
                        case "level": ok = s.level >= st.count; break;
                        // Kill, reach and talk steps never pass here; only Progress advances them.
                        default: ok = false; break;
                    }
                    if (ok)
                    {
                        Advance(p);
                        moved = true;
                    }
                }
            }
        }

        static void Advance(QuestProgress p)
        {
            // Callers reach Advance only after CurrentStep found this definition, so the indexer
            // lookup has an entry.
            var q = Defs.Quests[p.id];
            p.step++;
            p.count = 0;
            if (p.step >= q.steps.Length)
            {
                Complete(p, q);
                return;
            }
            Events.RaiseToast("◆ " + q.steps[p.step].text);
            AudioManager.Play2D("toast", 0.5f);
            Events.RaiseQuests();
        }

        static void Complete(QuestProgress p, QuestDef q)
        {
            var s = Game.State;
            p.done = true;
            // XP and scrip appear in the toast only when positive.
            Events.RaiseToast("Quest complete: " + q.name + (q.xp > 0 ? $"  (+{q.xp} XP)" : "") + (q.scrip > 0 ? $"  (+{q.scrip} scrip)" : ""));
            AudioManager.Play2D("levelup", 0.6f);
            s.scrip += q.scrip;
            if (q.rewards != null)
                foreach (var r in q.rewards)
                {
                    if (!Defs.Items.TryGetValue(r, out var def)) continue;
                    // Items that do not stack (stack ≤ 1) are rolled as a fresh instance at the
                    // definition's rarity and the player's level. Stackable rewards add one unit.
                    // Unknown reward ids are skipped.
                    s.Give(def.stack <= 1 ? Loot.MakeInstance(r, def.RarityEnum, s.level) : s.AddItemPreview(r, 1));
                }
            if (q.xp > 0) PlayerStats.GainXp(q.xp);
            // advance tracked main quest if this was it
            if (s.trackedQuest == q.id)
                s.trackedQuest = s.quests.FirstOrDefault(x => !x.done && Defs.Quests.TryGetValue(x.id, out var qd) && qd.main)?.id
                               ?? s.quests.FirstOrDefault(x => !x.done)?.id;
            // The flag is set before onComplete runs and before the flag event is raised.
            s.SetFlag("quest_done:" + q.id, true);
            if (!string.IsNullOrEmpty(q.onComplete)) Dialogue.Exec(q.onComplete);
            Events.RaiseFlag("quest_done:" + q.id);
            Events.RaiseQuests();
        }

        // Live status of the tracked quest for the HUD: text + optional world marker.
        public static string TrackedText(out Vector3? marker)
        {
            marker = null;
            var s = Game.State;
            if (s == null) return "";
            // The tracked id may match no quest; CurrentStep then returns null and the HUD text is
            // empty.
            var p = s.Quest(s.trackedQuest);
            var st = CurrentStep(p);
            if (st == null) return "";
            if (!string.IsNullOrEmpty(st.marker) && Game.CurrentRegion != null)
            {
                // A marker reads "name@region" and is used only when that region is current and
                // the region defines the named marker.
                var parts = st.marker.Split('@');
                if (parts.Length == 2 && parts[1] == Game.Region && Game.CurrentRegion.Markers.TryGetValue(parts[0], out var m))
                    marker = m;
            }
            var q = Defs.Quests[p.id];
            // Appends a "(have/need)" suffix only for kill, collect or counter steps needing more
            // than one. Kills show the step's own count, while collect and counter read live
            // state, so an item lost afterwards lowers the shown number.
            string counter = st.count > 1 && (st.type == "kill" || st.type == "collect" || st.type == "counter")
                ? $" ({(st.type == "kill" ? p.count : st.type == "collect" ? s.CountOf(st.target) : s.Counter(st.target))}/{st.count})"
                : "";
            return "<b>" + q.name + "</b>\n" + st.text + counter;
        }
    }
}
