/*
 * Checks movement, camera, combat, enemy behaviour, loot and dungeon floors against the live game,
 * driving it through test input hooks as a player would. Fresh starts each test with a new game in
 * slot 1, can walk the hero off the start, clears all enemies and fixes the camera. SpawnInFront
 * places an enemy ahead, AimAt turns the rig until its ray passes through a point, Fire aims and
 * presses an action, and Kill removes an enemy with overwhelming damage. Results are read from
 * health, positions, velocities and events. Global changes such as an added device or an event
 * handler are undone in finally blocks.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace Talsaro.Tests
{
    /// <summary>The jobs that rest on physics and movement, driven as the game's own playthrough drives them.</summary>
    [Collection("game")]
    public class PhysicsTests
    {
        static PlayerController Hero => Game.Player;

        /// <summary>A fresh game, the hero walked off the grave as the playthrough does, the campaign's enemies cleared
        /// and the camera looking along +X.</summary>
        internal static void Fresh(bool walk = true)
        {
            Play.NewGame(1, "T", "Gunsong");
            // With yaw 0 the hero walks 1.2 s forward and 1.2 s sideways, then 0.5 s with no input
            // (TestMove null) so it comes to rest.
            CameraRig.I.yaw = 0;
            if (walk)
            {
                InputMap.TestMove = new Vector2(0, 1);
                Play.Seconds(1.2f);
                InputMap.TestMove = new Vector2(1, 0);
                Play.Seconds(1.2f);
                InputMap.TestMove = null;
                Play.Seconds(0.5f);
            }
            // Enemies are cleared through a copy and the list is then emptied, because Unity
            // destroys objects only at the end of the frame.
            foreach (var e in EnemyBase.All.ToArray()) if (e) Object.Destroy(e.gameObject);
            EnemyBase.All.Clear();
            // Pitch 8 tilts the view slightly down; SpawnInFront uses this yaw, so enemies appear
            // along +X.
            CameraRig.I.yaw = 90; CameraRig.I.pitch = 8;
            Play.Frames(2);
        }

        internal static EnemyBase SpawnInFront(string id, float dist)
        {
            // Example: with yaw 90 and dist 9, the point is 9 m along +X from the hero, then
            // snapped to the ground by the ray cast 30 m down over 80 m and raised 0.2 m plus the
            // def's hover height.
            var pos = Hero.transform.position + Quaternion.Euler(0, CameraRig.I.yaw, 0) * Vector3.forward * dist;
            if (Physics.Raycast(pos + Vector3.up * 30, Vector3.down, out var hit, 80, CameraRig.WorldMask)) pos = hit.point;
            return EnemyFactory.Spawn(id, pos + Vector3.up * (0.2f + Defs.Enemies[id].hover), 1, Game.CurrentRegion.Root);
        }

        /// <summary>Turns the camera rig until its aim ray runs through the point, starting from the eye, as the playthrough's AimAt does.</summary>
        static void AimAt(Vector3 point)
        {
            var rig = CameraRig.I;
            // First guess from geometry, with the eye 1.62 m above the feet. A point 10 m along +X
            // at eye level gives to = (10,0,0): yaw atan2(10,0) = 90 and pitch 0. A point 1 m
            // lower gives pitch -atan2(-1,10), about 5.7, and a positive pitch looks down.
            var to = point - (Hero.transform.position + Vector3.up * 1.62f);
            rig.yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            rig.pitch = -Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg;
            // The four correcting rounds refine the guess, because the aim ray's origin is not the
            // eye point the guess was made from.
            for (int i = 0; i < 4; i++)
            {
                rig.SendMessage("LateUpdate", SendMessageOptions.DontRequireReceiver);
                var ray = rig.AimRay;
                var fix = (Quaternion.FromToRotation(ray.direction, (point - ray.origin).normalized) * rig.Cam.transform.rotation).eulerAngles;
                rig.yaw = fix.y;
                rig.pitch = fix.x > 180 ? fix.x - 360 : fix.x;
            }
        }

        /// <summary>
        /// The frame before the press lets the new yaw and pitch take effect; wait is in seconds
        /// and covers the action's result.
        /// </summary>
        static void Fire(Act act, Vector3 at, float wait)
        {
            AimAt(at);
            Play.Frames(1);
            InputMap.TestPress(act);
            Play.Seconds(wait);
        }

        /// <summary>
        /// 99_999 damage of Key.Physical from the player team kills any enemy in these tests at
        /// once.
        /// </summary>
        static void Kill(EnemyBase e) => e.Health.Kill(DamageInfo.Make(99_999, Key.Physical, "test", null, Team.Player, Vector3.zero, Vector3.up));

        [Fact]
        public void HeroWalksJumpsAndDashesAndTheCameraKeepsOffWalls()
        {
            Fresh(false);
            var start = Hero.transform.position;
            InputMap.TestMove = new Vector2(0, 1);
            Play.Seconds(1.2f);
            InputMap.TestMove = null;
            // 1.2 s of forward input must carry the hero more than 4 m.
            Assert.True(Vector3.Distance(start, Hero.transform.position) > 4f, "walk");

            float y0 = Hero.transform.position.y;
            InputMap.TestPress(Act.Jump);
            Play.Seconds(0.25f);
            // 0.25 s after the jump the hero must be more than 0.5 m up, and a second later
            // grounded again within 0.3 m of the starting height.
            Assert.True(Hero.transform.position.y > y0 + 0.5f, "jump");
            Play.Seconds(1f);
            Assert.True(Hero.Grounded && Mathf.Abs(Hero.transform.position.y - y0) < 0.3f, "lands again");

            start = Hero.transform.position;
            InputMap.TestMove = new Vector2(1, 0);
            InputMap.TestPress(Act.Dash);
            Play.Seconds(0.3f);
            InputMap.TestMove = null;
            // A dash with sideways input must cover more than 3 m in 0.3 s.
            Assert.True(Vector3.Distance(start, Hero.transform.position) > 3f, "dash");

            // A wall 2.5 m behind the hero: the camera, 4.3 m back in the open, stays in front of it.
            Play.Seconds(0.5f);
            CameraRig.I.yaw = 0; CameraRig.I.pitch = 8;
            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The cube's centre is 2.75 m behind the hero and 2 m up, and it is 0.5 m thick, so
            // its near face lies 2.5 m behind.
            wall.transform.position = Hero.transform.position + new Vector3(0, 2, -2.75f);
            wall.transform.localScale = new Vector3(12, 8, 0.5f);
            Play.Seconds(0.5f);
            float camZ = CameraRig.I.Cam.transform.position.z;
            Object.Destroy(wall);
            // The camera's z must stay between 0.1 m in front of the near face (hero z - 2.4) and
            // the hero; camZ is read before the wall goes.
            Assert.InRange(camZ, Hero.transform.position.z - 2.5f + 0.1f, Hero.transform.position.z);
        }

        [Fact]
        public void AGamepadWalksTurnsJumpsSprintsAndPauses()
        {
            Fresh();
            // A virtual gamepad is added through the Input System, and the finally block removes
            // it so later tests do not see it.
            var pad = InputSystem.AddDevice<Gamepad>();
            try
            {
                // Tap holds a button down for one frame and releases it for one, which gives a
                // press-then-release edge.
                void Tap(string control)
                {
                    var c = pad.TryGetChildControl<ButtonControl>(control);
                    InputState.Change(c, 1f); Play.Frames(1);
                    InputState.Change(c, 0f); Play.Frames(1);
                }
                float yaw = CameraRig.I.yaw;
                InputState.Change(pad.rightStick, new Vector2(1, 0));
                Play.Seconds(0.5f);
                InputState.Change(pad.rightStick, Vector2.zero);
                // Half a second of full right stick must turn yaw by more than 30 degrees.
                Assert.True(CameraRig.I.yaw > yaw + 30f, "the right stick turns the camera");
                bool shoulder = CameraRig.I.rightShoulder;
                Tap("rightStickPress");
                // A right stick click must flip the rig's rightShoulder flag.
                Assert.NotEqual(shoulder, CameraRig.I.rightShoulder);

                var start = Hero.transform.position;
                InputState.Change(pad.leftStick, new Vector2(0, 1));
                Play.Seconds(0.6f);
                float walk = new Vector2(Hero.Velocity.x, Hero.Velocity.z).magnitude;
                Assert.True(Vector3.Distance(start, Hero.transform.position) > 2f, "the left stick walks");
                InputState.Change(pad.TryGetChildControl<ButtonControl>("leftStickPress"), 1f);
                Play.Seconds(0.6f);
                float run = new Vector2(Hero.Velocity.x, Hero.Velocity.z).magnitude;
                InputState.Change(pad.TryGetChildControl<ButtonControl>("leftStickPress"), 0f);
                InputState.Change(pad.leftStick, Vector2.zero);
                // The flat speed after 0.6 s of walking is the baseline; holding the left stick
                // press must raise it by more than 20%.
                Assert.True(run > walk * 1.2f, $"the stick press runs: {walk} then {run}");

                Play.Seconds(0.6f);
                float y0 = Hero.transform.position.y;
                Tap("buttonSouth");
                Play.Seconds(0.2f);
                Assert.True(Hero.transform.position.y > y0 + 0.5f, "buttonSouth jumps");
                Play.Seconds(1f);

                Tap("start");
                // The start button must pause the game; Resume is pressed so later tests do not
                // start paused.
                Assert.True(Game.Paused);
                Play.Press("Resume");
            }
            finally { InputSystem.RemoveDevice(pad); }
        }

        [Fact]
        public void TheVigilGroundHoldsTheHero()
        {
            Fresh(false);
            // Travels to the vigil region at its "ferry" point and, once there, waits 3 s before
            // reading the position.
            Game.I.Travel("vigil", "ferry");
            Play.Until(() => Game.Region == "vigil" && Hero != null, 600);
            Play.Seconds(3f);
            var at = Hero.transform.position;
            InputMap.TestMove = new Vector2(0, 1);
            Play.Seconds(1f);
            InputMap.TestMove = null;
            Play.Seconds(1f);
            // After a second of walking the hero must be grounded, above -0.2 m and no more than 1
            // m above where it stood.
            Assert.True(Hero.Grounded && Hero.transform.position.y > -0.2f && Hero.transform.position.y < at.y + 1f, $"hero at {Hero.transform.position}");
        }

        [Fact]
        public void ShotsAndBladesHitAndTheTemplarGuardsItsFront()
        {
            Fresh();
            var target = SpawnInFront("hushling", 9);
            Play.Seconds(0.3f);
            // 2000 health keeps the hushling alive through both hits, so each drop can be
            // measured.
            target.Health.maxHealth = target.Health.health = 2000;
            float hp = target.Health.health;
            Fire(Act.Fire, target.Health.AimPoint, 0.3f);
            Assert.True(target.Health.health < hp, "the Vesper's shot hits");

            hp = target.Health.health;
            var dir = Hero.transform.position - target.transform.position; dir.y = 0;
            // The hero is set 1.5 m from the hushling on the hero's own side and 0.3 m up. dir is
            // flattened to the ground plane, and LookRotation(-dir) faces the hero toward the
            // target.
            Hero.Teleport(target.transform.position + dir.normalized * 1.5f + Vector3.up * 0.3f, Quaternion.LookRotation(-dir).eulerAngles.y);
            AimAt(target.Health.AimPoint);
            Play.Seconds(0.2f);
            InputMap.TestPress(Act.Melee);
            Play.Seconds(0.7f);
            Assert.True(target.Health.health < hp, "the blade hits within reach");
            Kill(target);
            Play.Seconds(0.5f);

            var templar = SpawnInFront("templar", 10);
            Play.Seconds(0.5f);
            templar.Alert();
            // The templar is alerted and given 1.5 s before the shot.
            Play.Seconds(1.5f);
            hp = templar.Health.health;
            Fire(Act.Fire, templar.Health.AimPoint, 0.2f);
            // The shot must do some damage but under 15, the reduction the test name credits to
            // the guarded front.
            Assert.InRange(hp - templar.Health.health, 0.01f, 14.99f);
        }

        [Fact]
        public void StarlanceMarksAMarkedTargetDetonatesAndStillwaterReleases()
        {
            Fresh();
            int harmonics = 0;
            System.Action<HarmonicRule, Vector3> count = (r, p) => harmonics++;
            // The handler is removed in finally, so a failing assert cannot leave it attached for
            // later tests.
            Events.HarmonicTriggered += count;
            try
            {
                var target = SpawnInFront("hushling", 9);
                Play.Seconds(0.3f);
                target.Health.maxHealth = target.Health.health = 2000;
                Fire(Act.Fire, target.Health.AimPoint, 0.3f);
                // The reload lets the hushling close in, so the lance meets a target on the move.
                var gun = Hero.Combat.ActiveGun;
                gun.ammoInMag = 1;
                // With one round left in the magazine the reload press has something to do; the 2
                // s wait covers it.
                InputMap.TestPress(Act.Reload);
                Play.Seconds(2f);
                // Chorus is topped up by 100 before each cantrip is cast.
                Hero.Combat.AddChorus(100);
                Fire(Act.Cantrip1, target.Health.AimPoint, 0.6f);
                Assert.True(target.Health.Has("Marked"), "Starlance marks");
                Fire(Act.Fire, target.Health.AimPoint, 0.4f);
                Assert.True(harmonics > 0, "a shot on the marked target sets off a harmonic");

                // A fresh hushling 9 m off: the field lands between it and the hero and catches the shots aimed at it.
                Kill(target);
                Play.Seconds(0.5f);
                target = SpawnInFront("hushling", 9);
                Play.Seconds(0.3f);
                target.Health.maxHealth = target.Health.health = 2000;
                Game.State.cantripsKnown.Add("stillwater");
                // Stillwater is learned and placed in cantrip slot index 2, which the test casts
                // with Act.Cantrip3.
                Game.State.cantrips[2] = "stillwater";
                Hero.Combat.AddChorus(100);
                Fire(Act.Cantrip3, target.Health.AimPoint, 0.3f);
                Assert.NotEmpty(StillwaterField.Active);
                for (int i = 0; i < 3; i++) Fire(Act.Fire, target.Health.AimPoint, 0.45f);
                float hp = target.Health.health;
                Play.Seconds(4f);
                // Health is read after the three shots aimed at the field, and it must drop within
                // the next 4 s.
                Assert.True(target.Health.health < hp, "the field releases its damage");
            }
            finally { Events.HarmonicTriggered -= count; }
        }

        [Fact]
        public void EnemiesCloseInBiteAndFireAtTheHero()
        {
            Fresh();
            var hunter = SpawnInFront("hushling", 12);
            hunter.Alert();
            float hp = Hero.Health.health;
            Play.Seconds(3.5f);
            Assert.True(Vector3.Distance(hunter.transform.position, Hero.transform.position) < 9f, "the hushling closes in");
            // Spawned 12 m away and alerted, the hushling must be within 9 m after 3.5 s and have
            // cost the hero health.
            Assert.True(Hero.Health.health < hp, "and bites");
            Kill(hunter);
            // Heal(9999) restores the hero before the second enemy.
            Hero.Health.Heal(9999);
            Play.Seconds(0.5f);

            var wraith = SpawnInFront("bellwraith", 14);
            Play.Seconds(0.5f);
            wraith.Alert();
            // Passes once any live projectile's info.source is the wraith's object, within the 60
            // * 6 limit.
            Play.Until(() => Projectile.Live.Any(x => x.info.source == wraith.gameObject), 60 * 6);
        }

        [Fact]
        public void LootFallsToTheGroundAndWalkingOntoItRaisesScrip()
        {
            Fresh();
            var victim = SpawnInFront("hushling", 12);
            Play.Seconds(0.3f);
            Kill(victim);
            Play.Seconds(2.5f);
            var loot = Object.FindObjectsByType<LootPickup>();
            Assert.NotEmpty(loot);
            foreach (var l in loot)
            {
                Assert.True(Physics.Raycast(l.transform.position, Vector3.down, out var ground, 5f, CameraRig.WorldMask), "loot above ground");
                // Every pickup must hang over world geometry, with ground 0.4 to 0.8 m below it.
                Assert.InRange(ground.distance, 0.4f, 0.8f);
            }
            int scrip = Game.State.scrip;
            InputMap.TestMove = new Vector2(0, 1);
            Play.Seconds(1.5f);
            InputMap.TestMove = null;
            Play.Seconds(1f);
            // Walking forward for 1.5 s from the hero's spot must raise scrip.
            Assert.True(Game.State.scrip > scrip, "scrip collected");
        }

        [Fact]
        public void OssuaryFloorsAreReachableAndShotBellsExposeTheCantor()
        {
            Fresh(false);
            Game.State.SetFlag("met_amon", true);
            for (int i = 1; i <= 3; i++)
            {
                Game.I.Travel("ossuary", $"floor{i}");
                Play.Seconds(4.5f);
                var r = Assert.IsType<OssuaryRegion>(Game.CurrentRegion);
                Assert.True(r.Layout.Validate(), $"floor {i} layout");
                // Each of floors 1 to 3 is visited with 4.5 s to build; its layout must pass
                // Validate and VerifyNavigation must return 0.
                Assert.Equal(0, r.VerifyNavigation());
            }
            var boss = Game.ActiveBoss;
            // After floor 3 a boss must be active.
            Assert.NotNull(boss);
            // Invulnerability is set during the bell shots and turned off at the end.
            Hero.Health.invulnerable = true;
            foreach (var bell in HymnBell.All.Where(b => b.group == "boss").ToArray())
            {
                var aim = bell.transform.position + Vector3.up * 1.95f;
                // For each bell in the "boss" group the hero stands 5 m from the bell, on the line
                // toward the boss, and aims 1.95 m above the bell's base.
                var from = bell.transform.position + (boss.transform.position - bell.transform.position).normalized * 5f;
                Hero.Teleport(from + Vector3.up * 0.3f, Quaternion.LookRotation(bell.transform.position - from).eulerAngles.y);
                Play.Seconds(0.3f);
                // Refilling to 6 rounds keeps an empty magazine from blocking the shot.
                Hero.Combat.ActiveGun.ammoInMag = 6;
                Fire(Act.Fire, aim, 0.3f);
                Assert.True(bell.rung, bell.name + " rings when shot");
            }
            // Once every boss bell has rung, the boss must report Vulnerable.
            Assert.True(boss.Vulnerable, "the Cantor is exposed");
            Hero.Health.invulnerable = false;
        }
    }
}
