/*
 * Drives the running game through its sound, settings menus and weapon effects, and checks what
 * comes out. Region music and ambience loops must play and advance. The combat music layer must
 * rise near an alerted enemy and fade back afterwards. The audio sliders must reach the listener
 * and the sound volumes, and the four graphics presets must raise quality step by step. A shot
 * must leave a tracer, sparks and a harmonic burst that all expire. The static helpers find
 * sources by clip name, clear and spawn enemies, aim the camera rig and set menu sliders; each
 * test starts from Play.NewGame or the main menu and puts back any settings it changes.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Xunit;

namespace Talsaro.Tests
{
    /// <summary>
    /// xUnit runs the classes of one collection one after another and never in parallel, so they
    /// can share one live game; whatever a test leaves behind (menus, enemies, settings) is where
    /// the next one starts.
    /// </summary>
    [Collection("game")]
    public class AudioRenderingTests
    {
        /// <summary>The game's own audio source that holds the clip of that name (music layers, ambience).</summary>
        static AudioSource Source(Func<string, bool> clip) =>
            AudioManager.I.GetComponentsInChildren<AudioSource>().FirstOrDefault(s => s.clip && clip(s.clip.name));
        static AudioSource Source(string clip) => Source(n => n == clip);
        /// <summary>
        /// Any music_ loop other than the combat and boss layers counts as the calm layer; if
        /// several exist, the first in hierarchy order is used.
        /// </summary>
        static AudioSource CalmLayer() => Source(n => n.StartsWith("music_") && n != "music_combat" && n != "music_boss");

        static void ClearEnemies()
        {
            // Destroys through a copy, then empties the list itself, because Unity destroys
            // objects only at the end of the frame; the frame after that lets the destruction
            // happen.
            foreach (var e in EnemyBase.All.ToArray()) if (e) UnityEngine.Object.Destroy(e.gameObject);
            EnemyBase.All.Clear();
            Play.Frames(1);
        }

        /// <summary>As the game's own playthrough does: an enemy on the ground, dist metres ahead of the camera's yaw.</summary>
        static EnemyBase SpawnInFront(string id, float dist)
        {
            // Example: yaw 90 turns forward (0,0,1) into (1,0,0), so dist 20 puts the point 20 m
            // along +X from the hero.
            var pos = Game.Player.transform.position + Quaternion.Euler(0, CameraRig.I.yaw, 0) * Vector3.forward * dist;
            // The ray starts 30 m above the point and runs 80 m down against the world mask, so it
            // finds ground from 30 m above to 50 m below; with no hit the point stays at the
            // hero's height.
            if (Physics.Raycast(pos + Vector3.up * 30, Vector3.down, out var hit, 80, CameraRig.WorldMask)) pos = hit.point;
            // The enemy is lifted 0.2 m plus its def's hover height above the point found.
            return EnemyFactory.Spawn(id, pos + Vector3.up * (0.2f + Defs.Enemies[id].hover), 1, Game.CurrentRegion.Root);
        }

        /// <summary>Turns the camera rig onto the enemy's aim point, as the playthrough does.</summary>
        static void AimAt(EnemyBase e)
        {
            var rig = CameraRig.I;
            // Four rounds: each runs the rig's LateUpdate so AimRay follows the current yaw and
            // pitch, then turns the camera by the rotation from the ray to the line toward the aim
            // point. Reading the ray again each round lets later rounds correct what earlier ones
            // left.
            for (int i = 0; i < 4; i++)
            {
                rig.SendMessage("LateUpdate", SendMessageOptions.DontRequireReceiver);
                var ray = rig.AimRay;
                var fix = (Quaternion.FromToRotation(ray.direction, (e.Health.AimPoint - ray.origin).normalized) * rig.Cam.transform.rotation).eulerAngles;
                rig.yaw = fix.y;
                // Euler x comes back in 0..360; values above 180 become negative, so 350 gives -10
                // and pitch stays a signed angle.
                rig.pitch = fix.x > 180 ? fix.x - 360 : fix.x;
            }
        }

        static void SetSlider(string label, float v)
        {
            // Rows are named "Slider_" plus the label, as in "Slider_Master".
            var row = Play.Find("Slider_" + label);
            Assert.True(row != null, "no slider " + label);
            // The first Slider under the row is set; it fires onValueChanged only if the value
            // really changes, and the frame after lets the game apply it.
            row.GetComponentInChildren<Slider>().value = v;
            Play.Frames(1);
        }

        [Fact]
        public void AudioIsSynthesisedAndTheRegionsMusicAndAmbiencePlay()
        {
            Assert.True(AudioManager.Ready);
            Play.NewGame();
            var calm = Source("music_" + Game.CurrentRegion.CalmMusic);
            var amb = Source("amb_" + Game.CurrentRegion.Ambience);
            Assert.True(calm != null && amb != null, "the region's loops are not set");
            Assert.True(calm.isPlaying && amb.isPlaying);
            Assert.True(calm.volume > 0f && amb.volume > 0f);
            // timeSamples must move within half a second, which fails a source that reports
            // isPlaying but does not advance.
            int at = calm.timeSamples;
            Play.Seconds(0.5f);
            Assert.True(calm.isPlaying && calm.timeSamples != at, "the music does not advance");
            // Checks a synthesised clip directly: its loudest sample must exceed 0.1 in magnitude.
            Assert.True(Synth.MakeData("hymnlock").Max(Math.Abs) > 0.1f, "a bell-only sound is silent");
        }

        [Fact]
        public void MusicBlendsToTheCombatLayerNearAlertedEnemiesAndBack()
        {
            Play.NewGame();
            // Removes the new game's enemies so only the hushling spawned below can raise the
            // combat layer.
            ClearEnemies();
            var combat = Source("music_combat");
            var calm = CalmLayer();
            // Waits, within the 60 * 10 limit, for the combat layer to go silent; the calm volume
            // read then is the baseline with no combat.
            Play.Until(() => combat.volume < 0.001f, 60 * 10);
            float calmAlone = calm.volume;

            var hunter = SpawnInFront("hushling", 20);
            Play.Frames(1);
            // Alerting the enemy directly means the blend does not depend on the enemy noticing
            // the hero.
            hunter.Alert();
            Play.Seconds(2f);
            Assert.True(combat.isPlaying && combat.volume > 0.05f, $"combat layer at {combat.volume}");
            // After 2 s both layers must have moved by more than 0.05: combat above 0.05, and calm
            // at least 0.05 under its baseline.
            Assert.True(calm.volume < calmAlone - 0.05f, $"calm layer {calmAlone} -> {calm.volume}");

            UnityEngine.Object.Destroy(hunter.gameObject);
            // Once the enemy is gone, combat must fall under 0.001 and calm come back within 0.001
            // of its baseline, within the 60 * 12 limit.
            Play.Until(() => combat.volume < 0.001f && calm.volume > calmAlone - 0.001f, 60 * 12);
        }

        [Fact]
        public void SettingsAudioSlidersSetMasterMusicAndEffectsVolumes()
        {
            Game.I.ShowMainMenu();
            Play.Frames(3);
            Play.Press("Settings");
            Play.Press("Audio");
            var s = GameSettings.Current;
            // The current values are kept so the test can restore them, because later tests in the
            // collection read GameSettings.Current.
            float master = s.master, music = s.music, sfx = s.sfx;

            SetSlider("Master", 0.3f);
            // Master goes to AudioListener.volume; Equal with precision 3 compares both values
            // rounded to three decimals.
            Assert.Equal(0.3f, AudioListener.volume, 3);
            SetSlider("Music", 0.2f);
            SetSlider("Effects", 0.5f);
            Play.Seconds(2.5f);
            // Music 0.2 times the test's factor 0.8 caps the calm layer at 0.16, plus 0.001 slack,
            // after 2.5 s of fading.
            Assert.True(CalmLayer().volume <= 0.2f * 0.8f + 0.001f, $"music at {CalmLayer().volume}");
            // A fresh click must come out at exactly the effects value, 0.5, even though master is
            // 0.3, because master is applied at the listener and not to each source.
            Assert.Equal(0.5f, AudioManager.Play("click", Vector3.zero).volume, 3);

            // Puts back the values read at the start, then Done leaves the menu.
            SetSlider("Master", master);
            SetSlider("Music", music);
            SetSlider("Effects", sfx);
            Play.Press("Done");
        }

        [Fact]
        public void GraphicsPresetsApplyFromLowToUltra()
        {
            Game.I.ShowMainMenu();
            Play.Frames(3);
            Play.Press("Settings");
            // Counting errors logged so far means only errors raised while switching presets can
            // fail the test.
            int errors = GameFixture.Errors.Count;
            var urp = (UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline;
            var lod = new float[4];
            var shadowDistance = new float[4];
            var msaa = new int[4];
            // Four presses should step through every preset. Readings are stored under the preset
            // the game reports, so the starting preset does not matter, but all four entries are
            // filled only if the presses reach four different presets.
            for (int i = 0; i < 4; i++)
            {
                Play.Press("Quality preset");
                int p = GameSettings.Current.preset;
                lod[p] = QualitySettings.lodBias; shadowDistance[p] = urp.shadowDistance; msaa[p] = urp.msaaSampleCount;
                // Preset 0 must use hard shadows only and the others all shadows; render scale is
                // 0.67 at 0, 0.85 at 1, and 1 at 2 and 3.
                Assert.Equal(p == 0 ? ShadowQuality.HardOnly : ShadowQuality.All, QualitySettings.shadows);
                Assert.Equal(p == 0 ? 0.67f : p == 1 ? 0.85f : 1f, urp.renderScale, 3);
            }
            Play.Press("Done");
            Assert.Equal(errors, GameFixture.Errors.Count);
            // Each preset must raise both LOD bias and shadow distance strictly above the preset
            // before it.
            for (int p = 1; p < 4; p++) Assert.True(lod[p] > lod[p - 1] && shadowDistance[p] > shadowDistance[p - 1], $"preset {p} is not above {p - 1}");
            // MSAA stays at 1 sample up to preset 2 and goes to 4 at preset 3.
            Assert.Equal(new[] { 1, 1, 1, 4 }, msaa);
        }

        [Fact]
        public void GunfireMakesATracerHitSparksAndAHarmonicBurstThatExpire()
        {
            Play.NewGame();
            ClearEnemies();
            var p = Game.Player;
            // The shots below must come from the vesper, the new game's active gun.
            Assert.Equal("vesper", p.Combat.ActiveGun?.def);
            var vfx = Play.Find("VFX").transform;
            ParticleSystem Particles(string name) => vfx.Find(name).GetComponent<ParticleSystem>();
            // Counts direct children of the VFX object with that name whose own activeSelf is set.
            int Active(string name) => vfx.Cast<Transform>().Count(t => t.name == name && t.gameObject.activeSelf);

            // A shot into the ground: a tracer, and sparks where it hits.
            CameraRig.I.pitch = 45f;
            Play.Frames(1);
            InputMap.TestPress(Act.Fire);
            Play.Frames(2);
            Assert.True(Active("Tracer") > 0, "no tracer");
            Play.Frames(6);   // the muzzle's own sparks live 0.1 s; the hit's at least 0.15 s
            Assert.True(Particles("Sparks").particleCount > 0, "no sparks from the hit");

            // A shot at a Marked hushling sets off the Marked harmonic: a starburst.
            var target = SpawnInFront("hushling", 9);
            Play.Seconds(0.4f);
            // 2000 health keeps the hushling alive long enough for the burst to be checked.
            target.Health.maxHealth = target.Health.health = 2000;
            target.Health.AddStatus("Marked", 6f, p.gameObject);
            int harmonics = 0;
            // The handler counts HarmonicTriggered events and is removed right after the shot, so
            // it cannot count events from later tests.
            Action<HarmonicRule, Vector3> count = (r, _) => harmonics++;
            Events.HarmonicTriggered += count;
            AimAt(target);
            Play.Frames(1);
            InputMap.TestPress(Act.Fire);
            Play.Frames(2);
            Events.HarmonicTriggered -= count;
            // A drop in health shows the shot hit, which tells a miss apart from a missing effect.
            Assert.True(target.Health.health < 2000, "the shot missed");
            Assert.True(harmonics > 0 && Active("Ring") > 0 && Particles("Stars").particleCount > 0, "no harmonic burst");

            UnityEngine.Object.Destroy(target.gameObject);
            Play.Seconds(1.5f);
            // 1.5 s after the target is removed, no tracer, ring or flash light may still be
            // active, and both particle systems must be empty.
            Assert.Equal(0, Active("Tracer") + Active("Ring") + Active("FlashLight"));
            Assert.Equal(0, Particles("Sparks").particleCount + Particles("Stars").particleCount);
        }
    }
}
