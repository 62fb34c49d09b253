/*
 * Checks content loading, a new game started from the menu, settings persistence and the save
 * system against the live game the "game" collection shares. Each test starts from the main menu
 * or Play.NewGame, changes some state, then saves, loads or reloads and compares what comes back.
 * Saves go to slots 1 and 2. The slot 2 save is deleted to test the empty-slot message, and slot 1
 * is overwritten with broken JSON to test the backup.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Talsaro.Tests
{
    /// <summary>The content loads, and settings and saves round-trip.</summary>
    [Collection("game")]
    public class DataTests
    {
        [Fact]
        public void BootLoadsTheContentWithoutErrors()
        {
            // At least one log line must begin with "[Defs]", and no logged error may mention it.
            Assert.Contains(GameFixture.Log, l => l.StartsWith("[Defs]"));
            Assert.NotEmpty(Defs.Weapons);
            Assert.NotEmpty(Defs.Enemies);
            Assert.NotEmpty(Defs.Items);
            Assert.NotEmpty(Defs.Quests);
            Assert.NotEmpty(Defs.Dialogue);
            Assert.DoesNotContain(GameFixture.Errors, e => e.Contains("[Defs]"));
        }

        [Fact]
        public void ANewGameFromTheMenuWakesInTheGraveArmed()
        {
            Game.I.ShowMainMenu();
            Play.Frames(2);
            Play.Press("New Song");
            Play.Press("Slot 2");
            Play.Press("Wake");
            // Waits, within the limit of 600, for a hero in the "shallows" region, then one more
            // second before any position is read.
            Play.Until(() => Game.Player != null && Game.Region == "shallows", 600);
            Play.Seconds(1f);
            var s = Game.State;
            var grave = Game.CurrentRegion.SpawnPoint("grave", out _);
            // The hero must stand within 2 m of the region's "grave" spawn point.
            Assert.True(Vector3.Distance(grave, Game.Player.transform.position) < 2f);
            Assert.Equal("vesper", Game.Player.Combat.ActiveGun?.def);
            Assert.Equal("psalter_blade", s.Find(s.melee)?.def);
            Assert.Equal("starlance", s.cantrips[0]);
            // The starting loadout: vesper as the active gun, psalter_blade as melee, starlance in
            // the first cantrip slot, and a main_act1 quest entry in the state.
            Assert.NotNull(s.Quest("main_act1"));
        }

        [Fact]
        public void SettingsChangedAndDoneAreBackAtTheNextStart()
        {
            Game.I.ShowMainMenu();
            Play.Frames(2);
            Play.Press("Settings");
            var fov = Play.Find("Slider_Field of view").GetComponentInChildren<Slider>();
            fov.value = 91f;
            Play.Press("Done");
            // Overwriting the value in memory means the 91 that Load must bring back can only come
            // from what Done stored.
            GameSettings.Current.fov = 70f;
            GameSettings.Load();
            Assert.Equal(91f, GameSettings.Current.fov);
        }

        [Fact]
        public void ASaveWithItsFourthGunSlotActiveLoadsArmed()
        {
            Play.NewGame(1, "Saver");
            var s = Game.State;
            // Array.Resize adds a fourth, default-valued gun slot, and activeGun points at it
            // before the save.
            System.Array.Resize(ref s.guns, 4);
            s.activeGun = 3;
            Assert.True(Game.I.SaveGame(false));
            Game.I.LoadGame(1);
            Play.Seconds(1.5f);
            // After the load, the active slot must fall back to 0 with the vesper in hand, so a
            // save whose active slot holds nothing still starts armed.
            Assert.Equal(0, Game.State.activeGun);
            Assert.Equal("vesper", Game.Player.Combat.ActiveGun?.def);
        }

        [Fact]
        public void QuickSaveAndLoadRestoreTheHeroAndContinueTakesTheLatestSlot()
        {
            Play.NewGame(1, "Saver");
            var p = Game.Player;
            // Scrip 123 and the current position are what the quick save must capture; setting
            // scrip to 5 afterwards would show if stale state remained after the load.
            Game.State.scrip = 123;
            var saved = p.transform.position;
            InputMap.TestPress(Act.QuickSave);
            Play.Frames(2);
            Game.State.scrip = 5;
            InputMap.TestPress(Act.QuickLoad);
            Play.Seconds(1.5f);
            Assert.Equal(123, Game.State.scrip);
            Assert.Equal("Saver", Game.State.heroName);
            Assert.Equal("shallows", Game.Region);
            // The hero must come back within 0.5 m of where it stood when saving.
            Assert.True(Vector3.Distance(saved, Game.Player.transform.position) < 0.5f);

            Game.I.ShowMainMenu();
            Play.Frames(2);
            // Continue must pick slot 1, the slot just written, and load the same hero.
            Play.Press("Continue");
            Play.Seconds(1.5f);
            Assert.Equal(1, Game.Slot);
            Assert.Equal("Saver", Game.State.heroName);
        }

        [Fact]
        public void AnEmptySlotSaysSo()
        {
            Play.NewGame(2);
            // Deleting slot 2's save makes the quick load that follows read an empty slot.
            SaveSystem.Delete(2);
            var toasts = new List<string>();
            // Every toast raised during the load is collected; the exact text "No save in that
            // slot." must be among them.
            System.Action<string> seen = toasts.Add;
            Events.Toast += seen;
            InputMap.TestPress(Act.QuickLoad);
            Play.Frames(2);
            Events.Toast -= seen;
            Assert.Contains("No save in that slot.", toasts);
        }

        [Fact]
        public void ACorruptSaveLoadsFromItsBackup()
        {
            Play.NewGame(1, "Backed");
            Game.State.scrip = 77;
            Assert.True(Game.I.SaveGame(false));
            Game.State.scrip = 88;
            // Two saves hold scrip 77 and then 88; breaking slot1.json afterwards makes the load
            // fall back to a copy, which must hold the hero name and 77, the first save's value
            // rather than the last.
            Assert.True(Game.I.SaveGame(false));
            File.WriteAllText(Path.Combine(SaveSystem.Dir, "slot1.json"), "{corrupt");
            Game.I.LoadGame(1);
            Play.Seconds(1.5f);
            Assert.Equal("Backed", Game.State.heroName);
            Assert.Equal(77, Game.State.scrip);
        }
    }
}
