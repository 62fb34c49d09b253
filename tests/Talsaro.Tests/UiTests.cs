/*
 * Drives every screen the way a player would, by finding active buttons by name and invoking them,
 * and by changing keyboard state through the Input System. After each step it checks GameSettings,
 * Game.State, Dialogue and UIRoot. The small helpers at the top do all the finding, clicking, key
 * tapping and text searching; Meet moves the hero into talking range of an NPC in the Vigil. Tests
 * that change persistent settings restore them in finally blocks, because those values outlive the
 * session.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using IKey = UnityEngine.InputSystem.Key;

namespace Talsaro.Tests
{
    /// <summary>Every screen, opened and worked through its real buttons and keys.</summary>
    [Collection("game")]
    public class UiTests
    {
        /// <summary>
        /// Returns the first active button whose GameObject name contains the fragment, or null. A
        /// short fragment such as "1." can therefore match any button that contains it.
        /// </summary>
        static Button Btn(string part) => UnityEngine.Object.FindObjectsByType<Button>().FirstOrDefault(b => b.gameObject.activeInHierarchy && b.gameObject.name.Contains(part));
        static void Click(string part)
        {
            // Fails with the fragment in the message rather than with a null reference. The two
            // frames afterwards let the UI rebuild before the next lookup.
            var b = Btn(part);
            Assert.True(b != null, "no button " + part);
            b.onClick.Invoke();
            Play.Frames(2);
        }
        static void Tap(IKey k)
        {
            // Holds the key at 1 for one frame, then releases it at 0 for another, so the game
            // sees both a press and a release.
            var c = Keyboard.current[k];
            InputState.Change(c, 1f); Play.Frames(1);
            InputState.Change(c, 0f); Play.Frames(1);
        }
        /// <summary>
        /// Matches any active Text that contains the string, so rich-text markup counts as part of
        /// the match.
        /// </summary>
        static bool Showing(string s) => UnityEngine.Object.FindObjectsByType<Text>().Any(t => t.gameObject.activeInHierarchy && t.text.Contains(s));
        static Slider SliderOf(string label) => Play.Find("Slider_" + label).GetComponentInChildren<Slider>();

        /// <summary>Travels to the Vigil and stands the hero 3.4 m in front of an NPC, the camera framing them.</summary>
        static Npc Meet(string id)
        {
            Game.I.Travel("vigil", "ferry");
            Play.Until(() => Game.Region == "vigil" && Npc.All.Any(n => n.id == id), 600);
            Play.Seconds(1f);
            var npc = Npc.All.First(n => n.id == id);
            // The facing is flattened before normalizing, so a tilted NPC still leaves the hero at
            // its own height, 2 units out along the horizontal facing.
            var front = npc.transform.forward; front.y = 0;
            var at = npc.transform.position + front.normalized * 2f;
            // The yaw points from the hero's spot back at the NPC, so the hero faces it.
            float yaw = Quaternion.LookRotation(npc.transform.position - at).eulerAngles.y;
            Game.Player.Teleport(at, yaw);
            // Sets the camera 22 degrees off the hero's yaw with a slight pitch, then waits for
            // the view to settle.
            CameraRig.I.yaw = yaw - 22f; CameraRig.I.pitch = 2f;
            Play.Seconds(1.4f);
            return npc;
        }

        /// <summary>
        /// Calls Kill directly instead of applying damage, so the hero dies whatever armor it has.
        /// </summary>
        static void Die() => Game.Player.Health.Kill(DamageInfo.Make(99999, Talsaro.Key.Physical, "test", null, Team.Enemy, Vector3.zero, Vector3.up));

        [Fact]
        public void MainMenuCreatesContinuesLoadsAndQuits()
        {
            // Clicking Difficulty changes the saved settings, so the original value is written
            // back and saved in finally.
            int difficulty = GameSettings.Current.difficulty;
            try
            {
                // Deletes slots 0 to 2, so there is no save to continue from and the Continue
                // button must be absent.
                for (int i = 0; i < 3; i++) SaveSystem.Delete(i);
                Game.I.ShowMainMenu();
                Play.Frames(3);
                Assert.Null(Btn("Continue"));
                // Every Text in the menu must have a font assigned.
                Assert.All(UnityEngine.Object.FindObjectsByType<Text>(), t => Assert.NotNull(t.font));

                Click("New Song");
                Click("Slot 2");
                var field = UnityEngine.Object.FindObjectsByType<InputField>().Single();
                field.text = "Ana";
                // The name is left blank. The assert below expects the hero to be called "Reprise"
                // in that case.
                field.text = "   ";
                Click("Lean");
                Click("Coat dye");
                Click("Resonance glow");
                Click("Difficulty");
                // Difficulty cycles through four values, so 3 wraps to 0.
                Assert.Equal((difficulty + 1) % 4, GameSettings.Current.difficulty);
                Click("Wake");
                Play.Until(() => Game.Player != null && Game.Region == "shallows", 600);
                var s = Game.State;
                // Coat dye and glow each advanced once, to 1. Clicking "Slot 2" gives Game.Slot 1.
                Assert.Equal(("Reprise", "Cantor", 1, 1, 1), (s.heroName, s.archetype, s.coatColor, s.glowColor, Game.Slot));
                Assert.Contains("undertow", s.cantripsKnown);
                Play.Seconds(1f);

                Game.I.QuitToMenu();
                Play.Frames(3);
                Click("Continue");
                Play.Until(() => !Game.InMenu && Game.Player != null && Game.State?.heroName == "Reprise", 600);

                Game.I.QuitToMenu();
                Play.Frames(3);
                Click("Load");
                // Only the second slot holds a save, so the first slot's button is disabled.
                Assert.False(Btn("Slot 1").interactable);
                Click("Slot 2");
                Play.Until(() => !Game.InMenu && Game.Player != null && Game.State?.heroName == "Reprise", 600);

                Game.I.QuitToMenu();
                Play.Frames(3);
                Click("Settings");
                Click("Done");
                Click("Credits");
                Assert.True(Showing("Requiem of the Singing Sky"));
                Click("Back");
                Assert.NotNull(Btn("New Song"));

                Click("Quit");
                // Quit only sets a request. The loop reports that it has quit after one more
                // frame.
                Assert.True(Loop.QuitRequested);
                Play.Frames(1);
                Assert.True(Loop.HasQuit);
            }
            finally { GameSettings.Current.difficulty = difficulty; GameSettings.Save(); }
        }

        [Fact]
        public void PauseKeyOpensThePauseMenuAndEachButtonActs()
        {
            Play.NewGame(1, "Pauser");
            Tap(IKey.Escape);
            // Pausing stops time entirely and Resume returns timeScale to 1.
            Assert.True(Game.Paused);
            Assert.Equal(0f, Time.timeScale);
            Click("Resume");
            Assert.False(Game.Paused);
            Assert.Equal(1f, Time.timeScale);

            Tap(IKey.Escape);
            Game.State.scrip = 777;
            Click("Save");
            // The pause menu's Save writes to the current slot, and Peek reads the 777 back from
            // it.
            Assert.Equal(777, SaveSystem.Peek(1).scrip);
            Click("Settings");
            Click("Done");
            Click("Codex");
            // The Codex replaces the pause menu with a modal that is not paused; Escape closes it.
            Assert.True(UIRoot.ModalOpen && !Game.Paused);
            Assert.NotNull(Btn("Equipment"));
            Tap(IKey.Escape);
            Assert.False(UIRoot.ModalOpen);

            Tap(IKey.Escape);
            Game.State.scrip = 1;
            Click("Load last save");
            Assert.False(Game.Paused);
            // Scrip is set to 1 before loading, so returning to 777 shows that the saved state
            // came back.
            Play.Until(() => Game.State.scrip == 777 && Game.Player != null, 300);

            Tap(IKey.Escape);
            Click("Quit to title");
            Assert.True(Game.InMenu);
            // Quitting to the title clears Game.State completely.
            Assert.Null(Game.State);
            Assert.NotNull(Btn("New Song"));
        }

        [Fact]
        public void SettingsTabsChangeValuesRebindCapturesAKeyAndResetRestores()
        {
            // The whole settings object is kept as JSON. In finally it is written back under the
            // prefs key, then loaded, applied and saved, undoing every change the tabs made.
            var saved = JsonUtility.ToJson(GameSettings.Current);
            try
            {
                Game.I.ShowMainMenu();
                Play.Frames(3);
                var s = GameSettings.Current;
                int preset = s.preset;
                Click("Settings");
                Click("Quality preset");
                // The quality preset cycles through four values, just like difficulty.
                Assert.Equal((preset + 1) % 4, s.preset);
                SliderOf("Field of view").value = 85f;
                Assert.Equal(85f, s.fov);

                Click("Audio");
                SliderOf("Master").value = 0.3f;
                // Moving the Master slider must reach AudioListener.volume as well as the setting.
                Assert.Equal((0.3f, 0.3f), (s.master, AudioListener.volume));

                Click("Controls");
                // Clicking a binding waits for the next key. Tapping K must make "Key:K" Jump's
                // primary binding, shown in gold rich text.
                Click("Jump:");
                Tap(IKey.K);
                Assert.Equal("Key:K", InputMap.Primary[Act.Jump]);
                Assert.True(Showing("Jump:  <color=#F2C66B>K</color>"));
                Click("Reset bindings");
                Assert.Equal("Key:Space", InputMap.Primary[Act.Jump]);

                Click("Accessibility");
                bool numbers = s.damageNumbers;
                Click("Damage numbers");
                Assert.Equal(!numbers, s.damageNumbers);
                Click("Done");
                Assert.NotNull(Btn("New Song"));
            }
            finally
            {
                InputMap.ResetDefaults();
                PlayerPrefs.SetString("talsaro.settings", saved);
                GameSettings.Load();
                GameSettings.Apply();
                GameSettings.Save();
            }
        }

        [Fact]
        public void CodexTabsEquipUseDiscardCycleSpendLearnTrackAndMap()
        {
            Play.NewGame(1, "Scribe", "Gunsong");
            var s = Game.State;
            var gun = Loot.MakeInstance("tidebreaker", Rarity.Anthem, 1);
            s.Give(gun);
            s.cantripsKnown.Add("undertow");
            Tap(IKey.Tab);
            Assert.True(UIRoot.ModalOpen);

            // equipment
            Click(gun.DisplayName);
            Click("Equip as Hymnal 2");
            // Equipping as Hymnal 2 puts the gun at index 1, exactly once, and makes it the active
            // gun.
            Assert.Equal((gun.uid, 1, 1), (s.guns[1], s.guns.Count(g => g == gun.uid), s.activeGun));
            Game.Player.Health.health = 10;
            Click("Mend Draught");
            Click("Use");
            Assert.True(Game.Player.Health.health > 10);
            // Using a draught heals and leaves two in the stack. Discard then removes the whole
            // stack and pays scrip for it.
            Assert.Equal(2, s.CountOf("mend_draught"));
            int scrip = s.scrip;
            Click("Mend Draught");
            Click("Discard");
            Assert.Equal(0, s.CountOf("mend_draught"));
            Assert.True(s.scrip > scrip);
            // The cantrip slot button is labelled with its key in brackets. Clicking it puts the
            // known "undertow" into slot 0.
            Click("[" + InputMap.Pretty(InputMap.Primary[Act.Cantrip1]) + "]");
            Assert.Equal("undertow", s.cantrips[0]);

            // character
            s.attrPoints = 1;
            int resolve = s.resolve;
            Click("Character");
            // The second click finds no point left, so resolve rises by exactly one.
            Click("Btn_+");
            Click("Btn_+");
            Assert.Equal((resolve + 1, 0), (s.resolve, s.attrPoints));

            // skills: refused without its prerequisite, learned with a point, refused without one
            s.skillPoints = 1; s.level = 3;
            Click("Skills");
            // Deep Chamber is refused and the point stays. The second Steady Hand click is refused
            // because the point has been spent.
            Click("Deep Chamber");
            Assert.Equal((0, 1), (s.SkillRankOf("gun_deep_chamber"), s.skillPoints));
            Click("Steady Hand");
            Click("Steady Hand");
            Assert.Equal((1, 0), (s.SkillRankOf("gun_steady"), s.skillPoints));

            // journal
            Quests.Start("pilgrim_lanterns");
            // Tracking starts on another quest, so clicking the lantern entry must switch the
            // tracked quest.
            s.trackedQuest = "main_act1";
            Click("Journal");
            Click("Lanterns for the Drowned");
            Assert.Equal("pilgrim_lanterns", s.trackedQuest);

            // map
            Click("Map");
            Play.Frames(3);
            // The map must have a rendered texture.
            Assert.Contains(UnityEngine.Object.FindObjectsByType<RawImage>(), r => r.gameObject.name == "Render" && r.texture != null);
            // The cyan "Mark" is the hero's marker on the map.
            var you = UnityEngine.Object.FindObjectsByType<Image>().Single(i => i.gameObject.name == "Mark" && i.color == UIKit.Cyan);
            // Its y must equal the hero's world z times 366 / (190 × 0.74), to one decimal. For
            // example, z = 50 gives about 130.2.
            Assert.Equal(Game.Player.transform.position.z / (190f * 0.74f) * 366f, you.rectTransform.anchoredPosition.y, 1);
            Tap(IKey.Escape);
            Assert.False(UIRoot.ModalOpen);
        }

        [Fact]
        public void ShopBuysSellsAndRefusesAndTheForgeCraftsOnlyWithItsInputs()
        {
            Play.NewGame(1, "Buyer");
            var s = Game.State;
            Meet("ilse");
            // Scrip is set only after Meet, so nothing during travel changes it.
            s.scrip = 1000;
            Tap(IKey.E);
            Assert.True(Dialogue.Active);
            Click("1.  Show me your wares.");
            Assert.True(UIRoot.ModalOpen && !Dialogue.Active);

            Click("Resonant Shard");
            Assert.Equal(1, s.CountOf("resonant_shard"));
            Assert.True(s.scrip < 1000);
            int scrip = s.scrip;
            // The sell control is found as a button whose name contains both "Mend Draught" and
            // "+".
            var sell = UnityEngine.Object.FindObjectsByType<Button>().First(b => b.gameObject.name.Contains("Mend Draught") && b.gameObject.name.Contains("+"));
            sell.onClick.Invoke();
            Play.Frames(2);
            Assert.Equal(0, s.CountOf("mend_draught"));
            Assert.True(s.scrip > scrip);
            // With no scrip, the purchase is refused: the shard count stays at 1 and a message is
            // shown.
            s.scrip = 0;
            Click("Resonant Shard");
            Assert.Equal(1, s.CountOf("resonant_shard"));
            Assert.True(Showing("Not enough scrip."));
            Tap(IKey.Escape);

            // the forge: refused without the inputs, then forged with them
            s.RemoveItem("resonant_shard", 1);
            s.scrip = 100;
            Tap(IKey.E);
            Click("2.  Use the forge.");
            // Without a shard the forge button is disabled, and clicking it changes neither stock
            // nor scrip.
            Assert.False(Btn("Mend Draught").interactable);
            Click("Mend Draught");
            Assert.Equal((0, 100), (s.CountOf("mend_draught"), s.scrip));
            Tap(IKey.Escape);
            s.AddItem("resonant_shard", 1);
            Tap(IKey.E);
            Click("2.  Use the forge.");
            Click("Mend Draught");
            // With one shard, forging consumes it and 20 scrip (100 to 80) and yields one draught.
            Assert.Equal((1, 0, 80), (s.CountOf("mend_draught"), s.CountOf("resonant_shard"), s.scrip));
            Assert.True(Showing("Forged: Mend Draught"));
        }

        [Fact]
        public void DialogueShowsChoicesTakesOneAndAnEchoStoneIsRead()
        {
            Play.NewGame(1, "Listener");
            var s = Game.State;
            var stone = Interactable.All.First(i => i.prompt == "Listen to the Echo Stone");
            // Places the hero 1.5 units behind and 0.5 units above the stone, then gives it ten
            // frames before pressing E.
            var at = stone.transform.position + Vector3.back * 1.5f + Vector3.up * 0.5f;
            Game.Player.Teleport(at, 0);
            Play.Frames(10);
            Tap(IKey.E);
            // Reading the stone adds exactly one lore entry and opens a modal.
            Assert.Single(s.lore);
            Assert.True(UIRoot.ModalOpen);
            Click("Close");
            Assert.False(UIRoot.ModalOpen);

            Meet("pell");
            Tap(IKey.E);
            Assert.True(Dialogue.Active);
            Assert.NotNull(Btn("1.  Let me trade."));
            Assert.NotNull(Btn("3.  Leave."));
            Click("2.  Any work?");
            Assert.NotNull(s.Quest("pell_wreck"));
            Assert.True(Dialogue.Active);
            // Taking the job starts the quest, keeps the dialogue open and removes that choice.
            Assert.Null(Btn("2.  Any work?"));
            // Clicks the first button whose name contains "1.", which must end the dialogue.
            Click("1.");
            Assert.False(Dialogue.Active);
        }

        [Fact]
        public void DeathScreenRisesLoadsAndQuitsToTitle()
        {
            Play.NewGame(1, "Mortal");
            Game.State.scrip = 100;
            Die();
            Play.Until(() => Btn("Rise again") != null, 300);
            Assert.True(UIRoot.ModalOpen);
            Click("Rise again");
            Play.Seconds(1f);
            Assert.False(Game.Player.Health.IsDead);
            // Rising again restores full health and costs scrip.
            Assert.Equal(Game.Player.Health.maxHealth, Game.Player.Health.health);
            Assert.True(Game.State.scrip < 100);
            Assert.False(UIRoot.ModalOpen);

            Die();
            Play.Until(() => Btn("Load last save") != null, 300);
            var before = Game.State;
            Click("Load last save");
            Assert.Null(Btn("Rise again"));
            // Loading replaces Game.State with a new object instead of patching the old one.
            Assert.NotSame(before, Game.State);

            Play.NewGame(1, "Mortal");
            Die();
            Play.Until(() => Btn("Quit to title") != null, 300);
            Click("Quit to title");
            Assert.True(Game.InMenu);
            Assert.Null(Game.State);
            Assert.False(UIRoot.ModalOpen);
            Assert.NotNull(Btn("New Song"));
        }

        [Fact]
        public void HudFollowsVigorAmmoObjectiveToastsHintsAndNamePlates()
        {
            Play.NewGame(1, "Watcher", "Gunsong");
            // Waits for the movement hint so the HUD has finished setting up before values are
            // read.
            Play.Until(() => Coach.I.CurrentHint.Contains("move"), 60 * 30);
            var p = Game.Player;
            p.Health.Apply(DamageInfo.Make(15, Talsaro.Key.Physical, "test", null, Team.Enemy, p.transform.position, Vector3.up));
            Play.Frames(2);
            // Vigor is shown as rounded-up current over rounded-up maximum.
            Assert.True(Showing($"{Mathf.CeilToInt(p.Health.health)} / {Mathf.CeilToInt(p.Health.maxHealth)}"));
            Assert.True(p.Health.health < p.Health.maxHealth);

            var gun = p.Combat.ActiveGun;
            InputMap.TestPress(Act.Fire);
            Play.Frames(10);
            Assert.True(gun.ammoInMag >= 0 && gun.ammoInMag < PlayerCombat.MagSize(gun.Weapon, gun));
            // One shot lowers the magazine, and the count appears before the sized rich-text
            // suffix.
            Assert.True(Showing($"{gun.ammoInMag}<size=26>"));

            Quests.Start("pilgrim_lanterns");
            Game.State.trackedQuest = "pilgrim_lanterns";
            Play.Frames(2);
            var objective = Quests.TrackedText(out _);
            // The tracked objective must be a non-empty text that is visible on screen.
            Assert.NotEqual("", objective);
            Assert.True(Showing(objective));

            Tap(IKey.F5);
            // F5 saves and shows a toast.
            Assert.True(Showing("Your song is remembered."));

            Meet("ilse");
            // Standing near Ilse must show at least one name plate.
            Assert.True(Coach.I.VisiblePlates >= 1);
        }
    }
}
