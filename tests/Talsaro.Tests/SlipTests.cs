/*
 * Plays short scripted sessions through the Game, Play and Dialogue helpers and then checks game
 * state: loading or rising from the death screen, respec refunds, gear and forge changes reaching
 * the hero's Health, one secret per cracked wall, shrine placement and damage reduction. Each test
 * starts its own session with Play.NewGame or PhysicsTests.Fresh. The shared "game" collection
 * keeps these tests from running side by side on the single Game instance.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Talsaro.Tests
{
    /// <summary>The load, death and respec paths, each of which once gave a wrong result when played.</summary>
    [Collection("game")]
    public class SlipTests
    {
        /// <summary>
        /// Kills the hero with 99,999 physical enemy damage through the normal Apply path. It then
        /// steps the game until the "Rise again" button exists, so callers can press death-screen
        /// buttons straight away.
        /// </summary>
        static void Die()
        {
            var p = Game.Player;
            p.Health.Apply(DamageInfo.Make(99_999, Key.Physical, "test", null, Team.Enemy, p.transform.position, Vector3.forward));
            Play.Until(() => Play.FindButton("Rise again") != null, 600);
        }

        [Fact]
        public void LoadLastSaveOnTheDeathScreenBringsBackTheSavedHero()
        {
            Play.NewGame(1);
            var p = Game.Player;
            p.Health.health = 61f;
            p.Combat.Chorus = 37f;
            // Health, Chorus and position are set before saving so each can be checked after the
            // load. SaveGame must report success for the later checks to mean anything.
            Assert.True(Game.I.SaveGame(false));
            var saved = p.transform.position;
            Die();
            Play.Press("Load last save");
            // Waits for a living hero, then one more second, so the checked values are the ones
            // that remain once the load has settled.
            Play.Until(() => Game.Player != null && !Game.Player.Health.IsDead, 300);
            Play.Seconds(1f);
            Assert.Equal(61f, Game.Player.Health.health);
            Assert.Equal(37f, Game.Player.Combat.Chorus);
            Assert.True(Vector3.Distance(saved, Game.Player.transform.position) < 0.5f);
            Assert.False(UIRoot.ModalOpen);
        }

        [Fact]
        public void EscOnTheDeathScreenLeavesItUpAndRiseAgainThenWorks()
        {
            Play.NewGame(1);
            Die();
            // Pause is sent while the death screen is up. The asserts below require that it
            // neither pauses the game nor closes the screen.
            InputMap.TestPress(Act.Pause);
            Play.Frames(3);
            Assert.True(UIRoot.ModalOpen && !Game.Paused);
            Assert.Contains(Object.FindObjectsByType<Text>(), t => t.text == "HUSHED");
            Assert.All(new[] { "Rise again", "Load last save", "Quit to title" }, b => Assert.NotNull(Play.FindButton(b)));
            Play.Press("Rise again");
            Play.Seconds(1f);
            Assert.False(Game.Player.Health.IsDead);
            Assert.False(UIRoot.ModalOpen);
        }

        [Fact]
        public void RespecLeavesTheArchetypeBonusOnceAndRefundsTheRest()
        {
            // Gunsong starts with cadence 7, while the other attributes start at 5, so its
            // archetype bonus is 2.
            Play.NewGame(1, "T", "Gunsong");
            var s = Game.State;
            Assert.Equal(7, s.cadence);
            // Spending two points takes cadence to 9. Respec must bring it back to 7, not 5, and
            // return exactly those two points. The second call checks that a repeat respec neither
            // strips the bonus nor refunds again.
            s.cadence += 2; s.attrPoints -= 2;
            int points = s.attrPoints;
            Dialogue.Respec();
            Dialogue.Respec();
            Assert.Equal(new[] { 5, 7, 5, 5 }, new[] { s.resolve, s.cadence, s.timbre, s.poise });
            Assert.Equal(points + 2, s.attrPoints);
        }

        [Fact]
        public void GearThatEquipsItselfAndRespecHandTheNewMaxVigorAndArmorToTheHero()
        {
            Play.NewGame(1, "T", "Gunsong");
            var s = Game.State;
            var hp = Game.Player.Health;
            // Resolve is raised and a coat is given that equips itself, so maxHealth and armor
            // must match PlayerStats before any respec.
            s.resolve += 2; s.attrPoints -= 2;
            s.Give(Loot.MakeInstance("warded_coat", Rarity.Murmur, s.level));
            Assert.NotNull(s.Find(s.coat));
            Assert.Equal((PlayerStats.Get("maxVigor"), PlayerStats.Get("armor")), (hp.maxHealth, hp.armor));
            float max = hp.maxHealth;
            Dialogue.Respec();
            // Respec refunds the resolve, so maxHealth must drop and still equal the recomputed
            // stat.
            Assert.True(hp.maxHealth < max);
            Assert.Equal((PlayerStats.Get("maxVigor"), PlayerStats.Get("armor")), (hp.maxHealth, hp.armor));
        }

        [Fact]
        public void RetuningTheWornCoatAtTheForgeHandsTheNewArmorToTheHero()
        {
            Play.NewGame(1, "T", "Gunsong");
            var s = Game.State;
            var hp = Game.Player.Health;
            s.Give(Loot.MakeInstance("warded_coat", Rarity.Murmur, 3));
            s.scrip = 10_000; s.AddItem("resonant_shard", 5);
            float armor = hp.armor;
            UIRoot.I.OpenCrafting();
            Play.Frames(2);
            // Picks the forge button for the level-3 coat by its name. Clicking it must raise the
            // worn coat to level 4.
            UnityEngine.Object.FindObjectsByType<Button>().First(b => b.gameObject.activeInHierarchy && b.name.Contains("Warded Coat") && b.name.Contains("Lv 3")).onClick.Invoke();
            Play.Frames(2);
            Assert.Equal(4, s.Find(s.coat).level);
            Assert.True(hp.armor > armor);
            Assert.Equal((PlayerStats.Get("maxVigor"), PlayerStats.Get("armor")), (hp.maxHealth, hp.armor));
            UIRoot.I.CloseModal();
        }

        [Fact]
        public void PelletsLandingInOneFrameBreakACrackedWallOnce()
        {
            Play.NewGame(1);
            int secrets = Game.State.Counter("secrets");
            var wall = new GameObject("Cracked").AddComponent<BreakableWall>();
            // Four pellets land before any frame passes. The secrets counter must rise by one, not
            // four.
            for (int i = 0; i < 4; i++)
                wall.OnShot(DamageInfo.Make(10, Key.Physical, "shotgun", null, Team.Player, wall.transform.position, Vector3.forward));
            Play.Frames(1);
            Assert.Equal(secrets + 1, Game.State.Counter("secrets"));
        }

        [Fact]
        public void EveryOssuaryFloorKeepsItsShrine()
        {
            for (int floor = 0; floor < 4; floor++)
                for (int seed = 0; seed < 10; seed++)
                {
                    var gen = new DungeonGenerator();
                    // Only layouts for which Generate returns true are checked. Floor 3 passes
                    // true as the third argument.
                    if (gen.Generate(seed, floor, floor == 3)) Assert.Contains(gen.Rooms.Values, r => r.type == RoomType.Shrine);
                }
        }

        [Fact]
        public void ABellwraithsVolleysHitAHeroStandingOnTheGround()
        {
            PhysicsTests.Fresh();
            var hero = Game.Player;
            var wraith = PhysicsTests.SpawnInFront("bellwraith", 8);
            Play.Seconds(0.5f);
            wraith.Alert();
            float vigor = hero.Health.health;
            Play.Until(() => hero.Health.health < vigor, 60 * 8);
            // The hit must land while the hero is still on the ground.
            Assert.True(hero.Grounded);
        }

        [Fact]
        public void TheHerosCoatAndPoiseLowerTheDamageTaken()
        {
            Play.NewGame(1, "T", "Bladeward");
            var hp = Game.Player.Health;
            Assert.True(PlayerStats.Get("armor") > 0);
            float before = hp.health;
            hp.Apply(DamageInfo.Make(30, Key.Physical, "test", null, Team.Enemy, hp.transform.position, Vector3.forward));
            // Damage taken must fall below the raw 30 scaled by the difficulty multiplier. The
            // 0.01 margin keeps a result equal to that amount from passing.
            Assert.True(before - hp.health < 30f * GameSettings.DifficultyDamageTaken - 0.01f, $"took {before - hp.health}");
        }
    }
}
