/*
 * Runs a scripted playthrough of the game and writes a markdown pass/fail report with screenshots.
 * Start reads the output folder, hooks game events and error logs, and launches the Run coroutine.
 * Run steps through menu, movement, combat, loot, progression, quests, saves, regions, dungeon,
 * boss, death and graphics presets, recording each check through Check. The steps are chained, and
 * each relies on the player, enemies and save slot the earlier steps left behind. Update acts as a
 * watchdog that ends the run after 90 seconds without a new result. Finish runs only once, whether
 * Run or the watchdog calls it, and writes report.md.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Talsaro
{
    /// <summary>
    /// Optional argument: -autotestOut DIR
    /// Drives the whole game through a deterministic playthrough, asserting on every system as it goes,
    /// and writes a markdown report + screenshots. Exits when done. A watchdog keeps it from hanging.
    /// </summary>
    public class AutoTester : MonoBehaviour
    {
        /// <summary>
        /// Each entry is (check name, passed, note); Finish counts Item2 for the pass tally and
        /// prints all three fields per line.
        /// </summary>
        readonly List<(string, bool, string)> results = new List<(string, bool, string)>();
        /// <summary>
        /// Message plus stack trace of every Error or Exception log seen after Start, from any
        /// source; runtime.no_exceptions passes only if this stays empty.
        /// </summary>
        readonly List<string> errors = new List<string>();
        string outDir;
        /// <summary>
        /// Counters bumped by the event handlers attached in Start; checks snapshot them before an
        /// action and compare afterwards.
        /// </summary>
        int harmonics, kills;
        float startTime;
        /// <summary>
        /// Set by the first Finish call; it stops the watchdog and turns any later Finish call into
        /// a no-op.
        /// </summary>
        bool finished;
        /// <summary>
        /// Real time at which the result count last changed; it stays zero until the first Check
        /// lands, so the watchdog cannot fire before then.
        /// </summary>
        float lastProgressTime;
        int lastCount;

        void Start()
        {
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "-autotestOut");
            // Uses the argument that follows -autotestOut; if the flag is absent or is the last
            // argument, it falls back to an autotest folder under persistentDataPath.
            outDir = i >= 0 && i + 1 < args.Length ? args[i + 1] : Path.Combine(Application.persistentDataPath, "autotest");
            Directory.CreateDirectory(outDir);
            Events.HarmonicTriggered += (r, _) => harmonics++;
            // Only deaths on Team.Enemy count, so the player's own death later does not move the
            // kill counter.
            Events.Killed += (d, _) => { if (d.team == Team.Enemy) kills++; };
            Application.logMessageReceived += (msg, st, type) =>
            {
                // Warnings and plain logs are ignored; only errors and exceptions feed the report.
                if (type == LogType.Exception || type == LogType.Error) errors.Add(msg + "\n" + st);
            };
            startTime = Time.realtimeSinceStartup;
            StartCoroutine(Run());
        }

        /// <summary>
        /// Adding a result also makes Update reset its stall timer, so every check counts as
        /// progress for the watchdog.
        /// </summary>
        void Check(string name, bool ok, string note = "")
        {
            results.Add((name, ok, note));
            Debug.Log($"[AUTOTEST] {(ok ? "PASS" : "FAIL")} {name} {note}");
        }

        /// <summary>
        /// Waiting for end of frame makes the capture include the fully rendered frame, UI
        /// included.
        /// </summary>
        IEnumerator Shot(string name)
        {
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(outDir, name + ".png"));
            yield return null; // give the PNG encoder a tick before anything else moves on
        }
        /// <summary>
        /// Uses unscaled time, so waits still finish while timeScale is zero. Any positive duration
        /// yields at least one frame.
        /// </summary>
        IEnumerator Wait(float s) { float t = 0; while (t < s) { t += Time.unscaledDeltaTime; yield return null; } }

        /// <summary>
        /// The order of sections matters, because later checks use the target enemy, save slot and
        /// region set up by earlier ones.
        /// </summary>
        IEnumerator Run()
        {
            // ---------- Main menu & audio ----------
            float t0 = Time.realtimeSinceStartup;
            while (!AudioManager.Ready && Time.realtimeSinceStartup - t0 < 40) yield return null;
            // The wait for audio is capped at 40 s of real time; the note records how long it
            // actually took.
            Check("startup.audio_synth", AudioManager.Ready, $"{Time.realtimeSinceStartup - t0:0.0}s");
            Check("startup.defs", Defs.Weapons.Count > 0 && Defs.Enemies.Count > 0 && Defs.Quests.Count > 0,
                $"{Defs.Weapons.Count} weapons, {Defs.Enemies.Count} enemies, {Defs.Quests.Count} quests");

            Game.I.ShowMainMenu();
            yield return Wait(3);
            yield return Shot("01_main_menu");
            Check("menu.shown", Game.InMenu);

            // ---------- New game ----------
            int slot = 2;
            // Slot 2 is deleted here and again at the end, so the run starts with no save and
            // leaves none behind.
            SaveSystem.Delete(slot);
            var hero = new PlayerState { heroName = "Tester", archetype = "Gunsong", created = "autotest" };
            Game.I.NewGame(hero, slot);
            yield return Wait(3);
            var p = Game.Player;
            Check("newgame.player_spawned", p != null && Game.Region == "shallows");
            Check("newgame.main_quest", Game.State.Quest("main_act1") != null);
            Check("newgame.starting_gear", p.Combat.ActiveGun?.def == "vesper" && Game.State.Find(Game.State.melee) != null);
            yield return Wait(4);
            // Passes only if the coach hint mentions "move"; the note strips the <b> tags so the
            // report reads cleanly.
            Check("ux.first_hint", Coach.I != null && Coach.I.CurrentHint.Contains("move"), Coach.I != null ? Coach.I.CurrentHint.Replace("<b>", "").Replace("</b>", "") : "no coach");
            yield return Shot("02_grave_awakening");

            // ---------- Movement ----------
            var before = p.transform.position;
            // Yaw 0 with input (0,1) walks straight along camera forward; the player must cover
            // more than 4 m in 1.2 s.
            CameraRig.I.yaw = 0;
            InputMap.TestMove = new Vector2(0, 1);
            yield return Wait(1.2f);
            InputMap.TestMove = null;
            float walked = Vector3.Distance(before, p.transform.position);
            Check("move.walk", walked > 4f, $"moved {walked:0.0} m");

            float y0 = p.transform.position.y;
            InputMap.TestPress(Act.Jump);
            yield return Wait(0.25f);
            // The player must rise more than 0.5 m within 0.25 s; the following 1 s wait lets them
            // land before the dash.
            Check("move.jump", p.transform.position.y > y0 + 0.5f, $"rose {p.transform.position.y - y0:0.00} m");
            yield return Wait(1.0f);

            before = p.transform.position;
            // Sideways input plus Dash must move the player more than 3 m within 0.3 s.
            InputMap.TestMove = new Vector2(1, 0);
            InputMap.TestPress(Act.Dash);
            yield return Wait(0.3f);
            InputMap.TestMove = null;
            Check("move.dash", Vector3.Distance(before, p.transform.position) > 3f,
                $"{Vector3.Distance(before, p.transform.position):0.0} m");
            yield return Wait(0.5f);

            float yaw0 = CameraRig.I.yaw;
            CameraRig.I.yaw += 90;
            // One frame lets the rig apply the new yaw. DeltaAngle absorbs wraparound: for yaw0 =
            // 280 the camera reports 10, and DeltaAngle(10, 370) is 0.
            yield return null;
            Check("camera.orbit", Mathf.Abs(Mathf.DeltaAngle(CameraRig.I.Cam.transform.eulerAngles.y, yaw0 + 90)) < 10);

            // ---------- Combat & enemies ----------
            // clear the area so the next checks are against enemies THIS code spawned, not the campaign's
            foreach (var e in EnemyBase.All.ToArray()) if (e) UnityEngine.Object.Destroy(e.gameObject);
            // Destroy only takes effect at the end of the frame, so the static list is cleared
            // explicitly before spawning the test target.
            EnemyBase.All.Clear();
            EnemyBase target = SpawnInFront("hushling", 9);
            yield return Wait(0.3f);
            // Health raised to 2000 so the target survives the gun, spell and melee checks until
            // it is deliberately killed.
            target.Health.maxHealth = target.Health.health = 2000;
            AimAt(target);
            // One frame for the aim to settle before Fire is pressed.
            yield return null;
            float hp0 = target.Health.health;
            InputMap.TestPress(Act.Fire);
            yield return Wait(0.3f);
            Check("combat.gun_damage", target.Health.health < hp0, $"{hp0 - target.Health.health:0} dmg");

            yield return Shot("03_gunfire");

            var gun = p.Combat.ActiveGun;
            // Drains the magazine to 1 so a reload has something to refill; after 2 s it must
            // match MagSize for this weapon and gun instance.
            gun.ammoInMag = 1;
            InputMap.TestPress(Act.Reload);
            yield return Wait(2.0f);
            Check("combat.reload", gun.ammoInMag == PlayerCombat.MagSize(gun.Weapon, gun), $"mag {gun.ammoInMag}");

            // Chorus 100 pays for the cantrip; Cantrip1 must leave the Marked status on the
            // target.
            p.Combat.AddChorus(100);
            AimAt(target);
            yield return null;
            InputMap.TestPress(Act.Cantrip1);
            yield return Wait(0.6f);
            Check("magic.starlance_marks", target.Health.Has("Marked"), "Marked status");

            // Snapshot of the harmonic counter; firing on the Marked target must raise at least
            // one HarmonicTriggered event.
            int h0 = harmonics;
            AimAt(target);
            yield return null;
            InputMap.TestPress(Act.Fire);
            yield return Wait(0.4f);
            Check("hybrid.harmonic_detonation", harmonics > h0, "Marked + gunshot → starburst");
            yield return Shot("04_harmonic");

            // Stillwater: field + double-damage + release
            Game.State.cantripsKnown.Add("stillwater");
            // Cantrip slot index 2 is the one Act.Cantrip3 fires, so stillwater is both learned
            // and slotted there.
            Game.State.cantrips[2] = "stillwater";
            p.Combat.AddChorus(100);
            AimAt(target);
            yield return null;
            InputMap.TestPress(Act.Cantrip3);
            yield return Wait(0.3f);
            // The field is sampled 0.3 s after the cast, before the three shots and the release
            // wait.
            bool fieldUp = StillwaterField.Active.Count > 0;
            for (int i = 0; i < 3; i++)
            {
                AimAt(target);
                yield return null;
                InputMap.TestPress(Act.Fire);
                yield return Wait(0.45f);
            }
            yield return Shot("05_stillwater");
            float hpBeforeRelease = target.Health.health;
            yield return Wait(4f);
            // Needs both the field seen earlier and extra damage during the 4 s after the shots.
            Check("hybrid.stillwater_release", fieldUp && target.Health.health < hpBeforeRelease,
                $"field={fieldUp}, release dmg {hpBeforeRelease - target.Health.health:0}");

            // Melee: keep closing until a swing connects (AI may jostle us mid-check)
            hp0 = target.Health.health;
            float meleeDist = -1;
            // At most two tries; the loop stops as soon as the target's health drops below hp0.
            for (int attempt = 0; attempt < 2 && target.Health.health >= hp0; attempt++)
            {
                var dir = (p.transform.position - target.transform.position); dir.y = 0;
                if (dir.sqrMagnitude < 0.01f) dir = Vector3.back;
                var spot = target.transform.position + dir.normalized * 1.5f + Vector3.up * 0.3f;
                // Puts the player 1.5 m from the target, 0.3 m up, on the side they already stood,
                // facing it; when the two overlap it uses Vector3.back as that side.
                p.Teleport(spot, Quaternion.LookRotation(-dir).eulerAngles.y);
                AimAt(target);
                yield return Wait(0.2f);
                meleeDist = Vector3.Distance(p.transform.position, target.transform.position);
                InputMap.TestPress(Act.Melee);
                yield return Wait(0.7f);
            }
            Check("combat.melee", target.Health.health < hp0, $"{hp0 - target.Health.health:0} dmg at {meleeDist:0.0} m");

            // Kill, loot, pickup
            int scrip0 = Game.State.scrip;
            int k0 = kills;
            // 99,999 damage far exceeds the boosted 2000 health, so the target dies and the kill
            // counter must rise.
            target.Health.Apply(DamageInfo.Make(99_999, Key.Lumen, "revolver", p.gameObject, Team.Player, target.Health.AimPoint, Vector3.forward));
            yield return Wait(0.5f);
            Check("enemy.defeat", kills > k0);
            // Counts every LootPickup in the scene, not only those from this kill.
            var loot = UnityEngine.Object.FindObjectsByType<LootPickup>();
            Check("loot.dropped", loot.Length > 0, $"{loot.Length} pickups");
            yield return Wait(2.5f);
            // After 2.5 s the scrip balance must be higher than before the kill.
            Check("loot.pickup", Game.State.scrip > scrip0, $"scrip {scrip0}→{Game.State.scrip}");

            // Enemy AI: hushlings should close and bite
            var hunter = SpawnInFront("hushling", 12);
            // Alerted from 12 m away; it must close by more than 3 m in 3.5 s. If it is gone by
            // then, d1 is 0 and chase passes.
            hunter.Alert();
            float hpP = p.Health.health;
            float d0 = Vector3.Distance(hunter.transform.position, p.transform.position);
            yield return Wait(3.5f);
            float d1 = hunter ? Vector3.Distance(hunter.transform.position, p.transform.position) : 0;
            Check("ai.chase", d1 < d0 - 3, $"{d0:0.0}→{d1:0.0} m");
            // Passes if the player lost any health or died.
            Check("ai.attack", p.Health.health < hpP || p.Health.IsDead, $"player hp {hpP:0}→{p.Health.health:0}");
            if (hunter) hunter.Health.Kill(DamageInfo.Make(9999, Key.Physical, "test", null, Team.Player, Vector3.zero, Vector3.up));
            // Full heal so the next group fights a healthy player.
            p.Health.Heal(9999);

            var wraith = SpawnInFront("bellwraith", 14);
            var templar = SpawnInFront("templar", 10);
            yield return Wait(0.5f);
            wraith.Alert(); templar.Alert();
            yield return Wait(2.5f);
            yield return Shot("06_enemy_roster");
            // frontal shield check
            AimAt(templar);
            yield return null;
            float tp0 = templar.Health.health;
            InputMap.TestPress(Act.Fire);
            yield return Wait(0.2f);
            // A frontal shot on the alerted templar must deal under 15 damage.
            Check("ai.templar_guard", tp0 - templar.Health.health < 15, $"frontal dmg {tp0 - templar.Health.health:0}");
            // Iterates a copy of All, so the loop is unaffected if deaths change the list.
            foreach (var e in EnemyBase.All.ToArray()) if (e) e.Health.Kill(DamageInfo.Make(9999, Key.Physical, "test", null, Team.Player, Vector3.zero, Vector3.up));
            p.Health.Heal(9999);
            yield return Wait(1);

            // ---------- Loot & inventory ----------
            var state = Game.State;
            var legend = Loot.MakeInstance("tidebreaker", Rarity.Anthem, 3);
            // An Anthem-rarity tidebreaker goes into the inventory; the check looks it up by uid.
            state.Give(legend);
            Check("inventory.add", state.Find(legend.uid) != null, $"{legend.DisplayName}, {legend.affixes.Count} affixes");
            // equip it into slot 3
            int s = Array.IndexOf(state.guns, legend.uid);
            // If Give left it out of every gun slot, it is forced into slot index 2.
            if (s < 0) { state.guns[2] = legend.uid; s = 2; }
            // Gun slot actions follow Weapon1 in the enum, so slot index 2 maps to Weapon1 +
            // 2.
            InputMap.TestPress((Act)((int)Act.Weapon1 + s));
            yield return Wait(0.4f);
            Check("equipment.switch", p.Combat.ActiveGun == legend, $"active {p.Combat.ActiveGun?.def}");

            // ---------- Progression ----------
            int lvl = state.level;
            // Grants the current level's XpForLevel plus 5; the check needs a higher level and at
            // least 3 attribute points.
            PlayerStats.GainXp(PlayerState.XpForLevel(state.level) + 5);
            Check("progression.levelup", state.level > lvl && state.attrPoints >= 3, "");

            // ---------- Quests ----------
            state.SetFlag("gate_cleared", true);
            // Setting the flag alone is not enough here; the raised event is what main_act1 must
            // react to by reaching step 1.
            Events.RaiseFlag("gate_cleared");
            var q = state.Quest("main_act1");
            Check("quest.progress", q != null && q.step >= 1, $"step {q?.step}");

            // ---------- Save / load ----------
            state.scrip = 4321;
            var savePos = p.transform.position;
            Check("save.write", Game.I.SaveGame(false), SaveSystem.LastError ?? "");
            // Scrip is changed after saving, so only a real load brings back 4321.
            state.scrip = 1;
            Game.I.LoadGame(slot);
            yield return Wait(3);
            Check("save.load_state", Game.State.scrip == 4321 && Game.State.heroName == "Tester", $"scrip {Game.State.scrip}");
            // After reload the player must stand within 2.5 m of the saved position.
            Check("save.load_position", Game.Player && Vector3.Distance(Game.Player.transform.position, savePos) < 2.5f,
                $"{(Game.Player ? Vector3.Distance(Game.Player.transform.position, savePos) : -1):0.0} m");

            // backup recovery
            Game.I.SaveGame(false); // two versions now exist, so corrupting the main still leaves a valid .bak
            // Overwrites the main slot file with invalid JSON; Load must still return a state
            // whose hero is Tester.
            File.WriteAllText(Path.Combine(SaveSystem.Dir, $"slot{slot}.json"), "{ corrupted");
            var recovered = SaveSystem.Load(slot);
            Check("save.backup_recovery", recovered != null && recovered.heroName == "Tester");
            // Saves again so the main slot file is valid for the rest of the run.
            Game.I.SaveGame(false);

            // ---------- Regions & NPCs & dialogue ----------
            Game.I.Travel("vigil", "ferry");
            yield return Wait(3.5f);
            // Arriving in vigil must bring more than 5 interactables into Interactable.All.
            Check("region.vigil", Game.Region == "vigil" && Interactable.All.Count > 5, $"{Interactable.All.Count} interactables");
            CameraRig.I.yaw = 0; CameraRig.I.pitch = 6;
            yield return Wait(1.5f);
            yield return Shot("07_vigil");

            // The dialogue stays open only long enough for the check and screenshot.
            Dialogue.Start("amon", "Brother Amon Thrice", null);
            yield return Wait(0.6f);
            Check("dialogue.open", Dialogue.Active);
            yield return Shot("08_dialogue");
            Dialogue.End();

            var npcs = UnityEngine.Object.FindObjectsByType<Npc>();
            var empty = new List<string>();
            foreach (var n in npcs)
            {
                var sr = n.GetComponentInChildren<SkinnedMeshRenderer>();
                // An NPC without a SkinnedMeshRenderer counts as missing a model; the others get
                // their bounds logged for inspection.
                if (sr == null) empty.Add(n.id);
                else
                {
                    var b = sr.bounds;
                    Debug.Log($"[AutoTest] npc {n.id}: root {n.transform.position}, bounds center {b.center} size {b.size}, enabled {sr.enabled}, active {sr.gameObject.activeInHierarchy}, mats {sr.sharedMaterials.Length}");
                }
            }
            // Needs at least 5 NPCs, every one with a skinned mesh.
            Check("npc.models", npcs.Length >= 5 && empty.Count == 0, $"{npcs.Length} NPCs, stand-ins: {(empty.Count == 0 ? "none" : string.Join(",", empty))}");

            int shotIdx = 0;
            // Each listed NPC found is framed 3.4 m in front of it, camera 22° off its facing; ids
            // not found are skipped without failing.
            foreach (var id in new[] { "ilse", "pell", "odile", "wick" })
            {
                Npc npc = null;
                foreach (var n in npcs) if (n.id == id) npc = n;
                if (npc == null) continue;
                var front = npc.transform.forward; front.y = 0;
                // Flattens the NPC's forward vector; if it is nearly vertical or zero,
                // Vector3.forward is used.
                front = front.sqrMagnitude < 0.01f ? Vector3.forward : front.normalized;
                var at = npc.transform.position + front * 3.4f;
                float fyaw = Quaternion.LookRotation(npc.transform.position - at).eulerAngles.y;
                Game.Player.Teleport(at, fyaw);
                CameraRig.I.yaw = fyaw - 22f; CameraRig.I.pitch = 2f;
                yield return Wait(1.4f);
                if (id == "ilse") Check("ux.nameplates", Coach.I != null && Coach.I.VisiblePlates >= 1, $"{(Coach.I ? Coach.I.VisiblePlates : 0)} plates visible near Ilse");
                // shotIdx only advances for NPCs found, so screenshot numbers stay consecutive.
                yield return Shot($"08_npc_{++shotIdx}_{id}");
            }

            Game.State.SetFlag("met_amon", true);
            // ---------- Ossuary spans all three floors ----------
            for (int i = 1; i <= 3; i++)
            {
                Game.I.Travel("ossuary", $"floor{i}");
                yield return Wait(4);
                var r = Game.CurrentRegion as OssuaryRegion;
                // With no OssuaryRegion, miss is 99 and valid is false, so the floor fails.
                bool valid = r != null && r.Layout.Validate();
                int miss = r != null ? r.VerifyNavigation() : 99;
                Check($"dungeon.floor{i}_layout", valid && miss == 0, $"{r?.Layout.Rooms.Count} rooms, {miss} unreachable");
                CameraRig.I.pitch = 12;
                yield return Wait(1.0f);
                yield return Shot($"09_ossuary_floor{i}");
            }

            // ---------- Boss ----------
            Check("boss.spawned", Game.ActiveBoss != null);
            if (Game.ActiveBoss != null)
            {
                var boss = Game.ActiveBoss;
                // Places the player 12 m along the boss's forward axis, 1 m up, and makes them
                // invulnerable for the boss checks.
                Game.Player.Teleport(boss.transform.position - boss.transform.forward * -12 + Vector3.up, 180);
                boss.Alert();
                Game.Player.Health.invulnerable = true;
                yield return Wait(4.0f);
                CameraRig.I.yaw = Quaternion.LookRotation(boss.transform.position - Game.Player.transform.position).eulerAngles.y;
                CameraRig.I.pitch = 5;
                yield return Wait(1);
                yield return Shot("10_boss");

                // ring bells to break vulnerability
                foreach (var b in HymnBell.All.Where(x => x.group == "boss").ToArray()) b.Ring();
                yield return Wait(0.5f);
                Check("boss.hymnbell_break", boss.Vulnerable, "ringing all bells exposes the Cantor");
                // 20% of max health; after 3.5 s the boss must report Phase 2 or more.
                boss.Health.Apply(DamageInfo.Make(boss.Health.maxHealth * 0.2f, Key.Lumen, "revolver", Game.Player.gameObject, Team.Player, boss.Health.AimPoint, Vector3.forward));
                yield return Wait(3.5f);
                Check("boss.phase_change", boss && boss.Phase >= 2, boss ? $"phase {boss.Phase}, hp {boss.Health.Frac:P0}" : "boss gone");

                // defeat
                if (boss && !boss.Health.IsDead)
                    boss.Health.Kill(DamageInfo.Make(1_000_000, Key.Lumen, "revolver", Game.Player.gameObject, Team.Player, boss.Health.AimPoint, Vector3.forward));
                yield return Wait(2);
                Check("boss.defeat_flag", Game.State.Flag("boss_ossuary_cantor"));
                // Invulnerability is only ever set inside this block, so it is cleared here before
                // the death test.
                Game.Player.Health.invulnerable = false;
            }

            // ---------- Death & respawn ----------
            Game.Player.Health.Apply(DamageInfo.Make(1_000_000, Key.Hush, "enemy", null, Team.Enemy, Game.Player.transform.position, Vector3.up));
            yield return Wait(2.5f);
            // Requires both a dead player and an open modal.
            Check("death.screen", Game.Player.Health.IsDead && UIRoot.ModalOpen);
            yield return Shot("11_death");
            Game.I.Respawn();
            yield return Wait(3.5f);
            Check("death.respawn", Game.Player && !Game.Player.Health.IsDead, $"region {Game.Region}");

            // ---------- Graphics presets ----------
            Game.I.Travel("shallows", "ossuary_gate");
            yield return Wait(4);
            var perf = new List<string>();
            for (int i = 0; i < 4; i++)
            {
                GameSettings.Current.preset = i;
                // Render scale -1, vsync off and fps cap -1 for each preset before measuring.
                GameSettings.Current.renderScale = -1;
                GameSettings.Current.vsync = false; GameSettings.Current.fpsCap = -1;
                GameSettings.Apply();
                yield return Wait(1.5f);
                int frames = 0; float tt = 0; float worst = 0;
                // Samples 4 s while the camera turns 20°/s; for example, 240 frames over 4.0 s
                // average 60 fps.
                while (tt < 4)
                {
                    tt += Time.unscaledDeltaTime; worst = Mathf.Max(worst, Time.unscaledDeltaTime); frames++;
                    CameraRig.I.yaw += 20 * Time.unscaledDeltaTime;
                    yield return null;
                }
                float fps = frames / tt;
                perf.Add($"{(GfxPreset)i}: {fps:0.0} fps avg, worst frame {worst * 1000:0} ms @ {Screen.width}x{Screen.height}");
                // Fails only below 5 fps average; the note carries the full timing line.
                Check($"graphics.preset_{(GfxPreset)i}", fps > 5, perf.Last());
                yield return Shot($"12_preset_{(GfxPreset)i}");
            }
            // Restores the Medium preset with vsync on after the loop.
            GameSettings.Current.preset = (int)GfxPreset.Medium; GameSettings.Current.vsync = true;
            GameSettings.Apply();
            // Finish reads lastPerf, so it must be assigned before the call.
            lastPerf = perf;
            Finish();
            // One second for the report write and log to flush before the save slot is removed and
            // the game quits.
            yield return Wait(1);
            SaveSystem.Delete(slot);
            Application.Quit();
        }

        // ---------- Watchdog & report ----------

        void Update()
        {
            if (finished) return;
            // the stall budget only starts counting from the first recorded result
            if (results.Count != lastCount) { lastCount = results.Count; lastProgressTime = Time.realtimeSinceStartup; }
            if (lastProgressTime > 0 && Time.realtimeSinceStartup - lastProgressTime > 90)
            {
                // Recorded before Finish so the failure appears in the report and counts.
                Check("runtime.watchdog", false, "test sequence stalled or threw; see Errors");
                Finish();
                Application.Quit();
            }
        }

        /// <summary>
        /// Filled only when Run reaches the end; if the watchdog ends the run first, the
        /// Performance section is empty.
        /// </summary>
        List<string> lastPerf = new();

        void Finish()
        {
            if (finished) return;
            finished = true;
            var perf = lastPerf;
            // Added before the report is built, so it is part of the pass count.
            Check("runtime.no_exceptions", errors.Count == 0, $"{errors.Count} errors");
            var sb = new StringBuilder();
            sb.AppendLine($"# TALSARO autotest — {DateTime.Now:yyyy-MM-dd HH:mm}");
            // Summary line, e.g. "48/50 passed", then run time, GPU and CPU names.
            sb.AppendLine($"{results.Count(r => r.Item2)}/{results.Count} passed · {Time.realtimeSinceStartup - startTime:0}s · {SystemInfo.graphicsDeviceName} · {SystemInfo.processorType}\n");
            foreach (var r in results) sb.AppendLine($"- {(r.Item2 ? "PASS" : "**FAIL**")} `{r.Item1}` {r.Item3}");
            sb.AppendLine("\n## Performance\n" + string.Join("\n", perf.Select(x => "- " + x)));
            if (errors.Count > 0)
            {
                sb.AppendLine("\n## Errors");
                // Duplicate errors are merged and at most 30 are printed.
                foreach (var e in errors.Distinct().Take(30)) sb.AppendLine("```\n" + e + "\n```");
            }
            File.WriteAllText(Path.Combine(outDir, "report.md"), sb.ToString());
            Debug.Log($"[AUTOTEST] DONE {outDir}");
        }

        // ---------- Helpers ----------

        EnemyBase SpawnInFront(string id, float dist)
        {
            var p = Game.Player;
            // Uses the camera's yaw rather than the player's facing, so enemies appear where the
            // camera looks.
            var fwd = Quaternion.Euler(0, CameraRig.I.yaw, 0) * Vector3.forward;
            var pos = p.transform.position + fwd * dist;
            // Casts 80 m down from 30 m above the point to land on world geometry; on a miss it
            // keeps the player-height point.
            if (Physics.Raycast(pos + Vector3.up * 30, Vector3.down, out var hit, 80, CameraRig.WorldMask)) pos = hit.point;
            float hover = Defs.Enemies[id].hover;
            // Lifted 0.2 m plus the enemy def's hover height.
            return EnemyFactory.Spawn(id, pos + Vector3.up * (0.2f + hover), 1, Game.CurrentRegion.Root);
        }

        void AimAt(EnemyBase e)
        {
            var rig = CameraRig.I;
            var p = Game.Player;
            // Offset measured from eye height, 1.62 m above the player's position.
            var toT = (e.Health.AimPoint - (p.transform.position + Vector3.up * 1.62f));
            rig.yaw = Mathf.Atan2(toT.x, toT.z) * Mathf.Rad2Deg;
            // Pitch is negated, so a target above eye level gives negative pitch.
            rig.pitch = -Mathf.Atan2(toT.y, new Vector2(toT.x, toT.z).magnitude) * Mathf.Rad2Deg;
            for (int i = 0; i < 4; i++) // converge: recompute from the camera ray, then snap the ray right onto it
            {
                // Forces the rig's LateUpdate now so AimRay reflects the latest yaw and pitch;
                // each pass rotates the camera by the gap between the ray and the target
                // direction.
                rig.SendMessage("LateUpdate", SendMessageOptions.DontRequireReceiver);
                var ray = rig.AimRay;
                var want = (e.Health.AimPoint - ray.origin).normalized;
                var fix = (Quaternion.FromToRotation(ray.direction, want) * rig.Cam.transform.rotation).eulerAngles;
                rig.yaw = fix.y;
                // Euler x comes back in 0..360; values past 180 map to negative pitch, e.g. 350
                // becomes -10.
                rig.pitch = fix.x > 180 ? fix.x - 360 : fix.x;
            }
        }
    }
}
