/*
 * Runs a boss fight in which a floating caster cycles through hymn volleys, ground eruptions, a
 * sweeping beam, summoned minions and a timed area blast. Each tick, Think picks the phase from
 * the health fraction. It then lets one channel own the turn, in this order: a vulnerability
 * window, a requiem countdown, an active beam, and only then the shared attack timer. BreakSong,
 * called from outside, cancels the requiem and the beam and opens a window in which incoming
 * damage is doubled. Setup registers the boss and OnAlert enables the boss music layer; OnDeath
 * clears both, removes leftover markers and the beam, and sets a completion flag.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Talsaro
{
    /// <summary>
    /// THE CANTOR OF THE OSSUARY. Floats at the apex of its spiral nave,
    /// wreathed in processional candles. Hymn volleys. Organ pipe eruptions.
    /// Hymn Bells around the nave must be rung to break its song.
    /// Phases: 1 (standard), 2 organ beam + summons, 3 "requiem".
    /// </summary>
    public class OssuaryCantorBrain : EnemyBase
    {
        public int Phase { get; private set; } = 1;
        /// <summary>
        /// Seconds until the next attack pick. It only counts down on ticks with no vulnerability
        /// window, requiem or beam running.
        /// </summary>
        float nextAttack = 2.5f;
        /// <summary>
        /// Seconds until summoning is allowed; like nextAttack, it ticks only on free turns.
        /// </summary>
        float summonCd = 12f;
        float beamAngle;
        float beamT;
        /// <summary>
        /// Seconds left in the requiem countdown; the blast lands on the tick it crosses zero.
        /// </summary>
        float requiemT;
        float vulnerableT;
        readonly List<GameObject> telegraphs = new List<GameObject>();
        Transform beam;
        Material beamMat;

        public bool Vulnerable => vulnerableT > 0;

        /// <summary>
        /// Requiem progress from 0 to 1 over its 9 seconds: with 4.5 s left it reads 0.5. It reads
        /// 0 when no requiem is running.
        /// </summary>
        public float RequiemFrac => requiemT > 0 ? 1f - requiemT / 9f : 0f;

        public override void Setup(EnemyDef def, int level)
        {
            base.Setup(def, level);
            // Damage is doubled during the window opened by BreakSong.
            Health.DamageFilter = info => Vulnerable ? 2.0f : 1.0f;
            Game.ActiveBoss = this;
        }

        protected override string HurtSound => "metal";

        bool intro;
        protected override void OnAlert()
        {
            if (intro) return;                     // idle re-aggro shouldn't replay
            intro = true;
            AudioManager.Play("boss_roar", transform.position, 1f, 0.9f);
            AudioManager.Play("organ", transform.position, 1f, 1f);
            // Switches the adaptive score to its boss layer until OnDeath clears it.
            if (AudioManager.I) AudioManager.I.BossActive = true;
            Events.RaiseBark("Vesper", "That's not a choir. That's a cage with a voice in every bar.");
        }

        protected override void Think(float dt)
        {
            if (!Player) return;
            if (State == AIState.Idle) return;

            // Phases
            float f = Health.Frac;
            // For example, 70% health is phase 1, 50% is phase 2 and 20% is phase 3. Any change
            // runs EnterPhase, including a move back to a lower phase if health rises.
            int wanted = f > 0.66f ? 1 : f > 0.33f ? 2 : 3;
            if (wanted != Phase) EnterPhase(wanted);

            // Positional combat — the Cantor sings from the apse
            FaceDir(ToPlayerFlat, dt, 1.2f);
            float d = DistToPlayer;
            Vector3 target = home + Quaternion.Euler(0, Mathf.Sin(Time.time * 0.15f) * 40, 0) * Vector3.forward * 2f;
            // Backs off 3 units when the player is within 7. Otherwise it drifts toward a point 2
            // units from home that swings up to 40° either way.
            MoveTo(d < 7f ? transform.position - ToPlayerFlat.normalized * 3f : target, Def.speed, dt, 0.5f);

            // The timer ticks before the check, so the window ends on the first tick it reaches
            // zero or below.
            vulnerableT -= dt;
            if (Vulnerable)
            {
                if (Random.value < 0.3f)
                    VFX.Motes(Health.AimPoint, new Color(1f, 0.8f, 0.4f), 2.5f, 2, 2f);
                // While exposed, no attack fires and no cooldown advances.
                return;
            }

            if (requiemT > 0)
            {
                requiemT -= dt;
                if (Random.value < 0.6f) VFX.Motes(transform.position + Vector3.up * 4f, new Color(.7f, .6f, 1f), 8f, 3, -1.5f);
                if (requiemT <= 0) Requiem();
                return;
            }

            if (beamT > 0)
            {
                BeamUpdate(dt);
                return;
            }

            summonCd -= dt;
            nextAttack -= dt;
            // Each earlier branch returns, so the summon and attack cooldowns pause during any
            // vulnerability window, requiem or beam.
            if (nextAttack > 0) return;

            // One roll, r, serves both the beam choice and the volley-or-pipe choice. In phase 2,
            // r = 0.2 starts a beam; r = 0.45 summons if summonCd is spent and otherwise fires a
            // volley; r = 0.8 is a pipe eruption. Phase 3 first makes a separate 25% roll for a
            // requiem.
            float r = Random.value;
            if (Phase == 3 && Random.value < 0.25f) { StartRequiem(); return; }
            if (Phase >= 2 && r < 0.30f) { StartBeam(); return; }
            if (Phase >= 2 && summonCd <= 0) { Summon(); return; }
            if (r < 0.6f) HymnVolley();
            else PipeEruption();
        }

        void EnterPhase(int p)
        {
            Phase = p;
            // Every phase change staggers the boss, which gives the player an opening.
            ForceStagger(1.2f);
            AudioManager.Play("boss_roar", transform.position, 1f, p == 3 ? 0.75f : 0.85f);
            CameraRig.Shake(.6f);
            // Hymn Bells reset so the player can re-engage them
            HymnBell.ResetAll();
            Events.RaiseToast(p == 2 ? "The organ wakes. Mind the beam." : "THE REQUIEM. Ring the Hymn Bells!");
            if (p == 2) Events.RaiseBark("Vesper", "Those bells around the apse — they're tuned to it. Shoot them!");
            if (p == 3)
            {
                Events.RaiseBark("Vesper", "It's singing the end of the world in miniature. Ring all three, now!");
                // The nextAttack of 10 set by StartRequiem is replaced by the 2 below. Either way,
                // the timer does not tick until the requiem resolves.
                StartRequiem();
            }
            nextAttack = 2f;
        }

        void HymnVolley()
        {
            int waves = Phase == 1 ? 2 : 3;
            StartCoroutine(Volleys(waves));
            // The cooldown is set immediately; the waves themselves finish 0.55 s or 1.1 s later.
            nextAttack = Phase == 1 ? 3.2f : 2.6f;
        }

        IEnumerator Volleys(int waves)
        {
            for (int w = 0; w < waves; w++)
            {
                // Stops mid-volley if the boss dies or is exposed. Aim is recomputed for each
                // wave.
                if (State == AIState.Dead || Vulnerable) yield break;
                AudioManager.Play("enemy_shot", transform.position, 1f, 0.7f + w * 0.1f);
                Vector3 o = transform.position + Vector3.up * Def.height * Def.scale * 0.65f;
                Vector3 aim = (Player.transform.position + Vector3.up * 1.1f - o).normalized;
                int n = 9;
                for (int i = 0; i < n; i++)
                {
                    // Fans nine shots around the aim: offsets run −4..4 steps of 8° on even waves
                    // (±32°) and 11° on odd waves (±44°).
                    Vector3 d = Quaternion.AngleAxis((i - (n - 1) * .5f) * (w % 2 == 0 ? 8f : 11f), Vector3.up) * aim;
                    // Indices 0, 4 and 8 are the gold, parryable shots: both outer edges of the
                    // fan and its centre.
                    bool special = i % 4 == 0;
                    DamageInfo di = DamageInfo.Make(Def.damage * 0.6f, Key.Hush, "enemy", gameObject, Team.Enemy, o, d);
                    // Each later wave adds 2 to the projectile speed.
                    var p = Projectile.Spawn(o, d * (Def.projectileSpeed + w * 2), di, 0.35f,
                        special ? new Color(1f, .8f, .35f) : new Color(.75f, .55f, 1f),
                        0, 0, 6f, special ? 0.9f : 0.7f, special ? "star" : "ring", 0f);
                    p.parryable = special;
                }
                yield return new WaitForSeconds(0.55f);
            }
        }

        void PipeEruption()
        {
            int n = Phase == 1 ? 3 : 5;
            for (int i = 0; i < n; i++)
            {
                // The first eruption lands on the player. The rest sit 2.5–5 units away at angles
                // of i × 360/(n−1): 180° and 360° for n = 3, and 90° steps for n = 5.
                Vector3 at = Player.transform.position + (i == 0 ? Vector3.zero : Quaternion.Euler(0, i * 360f / (n - 1), 0) * Vector3.forward * Random.Range(2.5f, 5f));
                // Delays grow by 0.12 s per eruption, so they go off in sequence.
                StartCoroutine(Eruption(at, 1.1f + i * 0.12f));
            }
            AudioManager.Play("organ", transform.position, 0.7f, 1.3f);
            nextAttack = 3f;
        }

        IEnumerator Eruption(Vector3 at, float delay)
        {
            // Snaps the point to the ground by casting down from 5 units above, up to 20 units. If
            // nothing is hit, the raw point is kept.
            if (Physics.Raycast(at + Vector3.up * 5, Vector3.down, out var hit, 20f, CameraRig.WorldMask))
                at = hit.point;
            var tel = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Object.Destroy(tel.GetComponent<Collider>());
            tel.transform.position = at + Vector3.up * 0.06f;
            tel.transform.rotation = Quaternion.Euler(90, 0, 0);
            tel.transform.localScale = Vector3.one * 3.4f;
            var m = Mats.Glow(new Color(.8f, .6f, 1f), 1.5f, "sigil");
            tel.GetComponent<MeshRenderer>().sharedMaterial = m;
            telegraphs.Add(tel);
            float t = 0;
            while (t < delay)
            {
                t += Time.deltaTime;
                // The marker brightens from 1× to 4× by the moment it erupts.
                m.SetColor("_Color", new Color(.8f, .6f, 1f) * (1f + t / delay * 3f));
                tel.transform.Rotate(0, 0, 90 * Time.deltaTime, Space.Self);
                yield return null;
            }
            Object.Destroy(tel);
            telegraphs.Remove(tel);
            // If the boss dies during the delay, the marker is still removed but no blast is
            // dealt.
            if (State == AIState.Dead) yield break;
            VFX.Burst(at + Vector3.up, new Color(.85f, .65f, 1f), 1.7f, 30);
            for (int i = 0; i < 6; i++) VFX.Trail(at + Vector3.up * i * 0.8f, new Color(.9f, .75f, 1f), 1.6f);
            AudioManager.Play("explode", at, .6f, 1.4f);
            // Hits only within 1.8 units of the centre, checked once at the moment of eruption.
            if (Player && !Player.Invulnerable && Vector3.Distance(Player.transform.position, at) < 1.8f)
            {
                Player.Health.Apply(DamageInfo.Make(Def.damage, Key.Hush, "enemy", gameObject, Team.Enemy, Player.transform.position, Vector3.up));
                Player.AddImpulse(Vector3.up * 9f);
            }
        }

        void StartBeam()
        {
            beamT = 6f;
            // The sweep starts 90° to the boss's left, and beamAngle increases from there.
            beamAngle = transform.eulerAngles.y - 90f;
            // The beam object is built once, then reused and only toggled active.
            if (beam == null)
            {
                var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(cube.GetComponent<Collider>());
                cube.name = "OrganBeam";
                beam = cube.transform;
                beamMat = Mats.Glow(new Color(1f, .75f, .45f), 3f, "streak");
                cube.GetComponent<MeshRenderer>().sharedMaterial = beamMat;
            }
            beam.gameObject.SetActive(true);
            AudioManager.Play("organ", transform.position, 1f, 0.8f);
            Events.RaiseToast("Organ beam — jump or dash through it!");
            // The timer is frozen during the 6 s beam, so the next attack comes 7.5 s after the
            // beam ends.
            nextAttack = 7.5f;
        }

        void BeamUpdate(float dt)
        {
            beamT -= dt;
            // The first 0.8 s is a warning: the beam stays thin and dim and cannot hurt. After
            // that it widens to 0.7 and brightens fourfold.
            float age = Mathf.Clamp01((6f - beamT) / 0.8f);
            // Turns at 42°/s, or 55°/s in phase 3, so over its 5.2 damaging seconds it sweeps
            // about 218° or 286°.
            beamAngle += dt * (Phase == 3 ? 55f : 42f);
            Vector3 start = transform.position + Vector3.up * 0.9f;
            Vector3 dir = Quaternion.Euler(0, beamAngle, 0) * Vector3.forward;
            float len = 30f;
            // The cube is centred at half its length, so it extends 30 units from the start point.
            beam.position = start + dir * len * 0.5f;
            beam.rotation = Quaternion.LookRotation(dir);
            beam.localScale = new Vector3(age < 1 ? 0.08f : 0.7f, age < 1 ? 0.08f : 0.7f, len);
            beamMat.SetColor("_Color", new Color(1f, .75f, .45f) * (age < 1 ? 1 : 4));
            if (age >= 1 && Player && !Player.Invulnerable)
            {
                Vector3 p = Player.transform.position + Vector3.up * 0.4f;
                Vector3 v = p - start;
                float along = Vector3.Dot(v, dir);
                Vector3 perp = v - dir * along;
                // Tests a point 0.4 above the player's feet against a 30-unit line. The point must
                // be in front of the start, within 0.9 sideways, and lower than 0.9 above the
                // start height, which is what lets a jump clear it.
                if (along > 0 && along < len && perp.magnitude < 0.9f && p.y < start.y + 0.9f)
                {
                    // Damage is scaled by dt, so contact costs 1.4 × 6 = 8.4 × base damage per
                    // second regardless of frame rate.
                    Player.Health.Apply(DamageInfo.Make(Def.damage * 1.4f * dt * 6f, Key.Hush, "enemy", gameObject, Team.Enemy, p, perp));
                    Rendering.Hurt(0.05f);
                }
            }
            if (Random.value < 0.5f)
                VFX.Impact(start + dir * Random.Range(2f, len), Vector3.up, new Color(1, .75f, .45f), 2, 4);
            // Hidden on the tick the timer runs out; Think stops calling this once beamT is no
            // longer positive.
            if (beamT <= 0) beam.gameObject.SetActive(false);
        }

        void Summon()
        {
            summonCd = 22f;
            nextAttack = 2.5f;
            AudioManager.Play("bell_toll", transform.position, 1f, 0.7f);
            Events.RaiseToast("The Cantor calls its choir.");
            int n = Phase == 3 ? 4 : 3;
            for (int i = 0; i < n; i++)
            {
                // Minions spawn 5 units out, spread evenly (120° steps for three, 90° for four),
                // starting 60° off facing. A failed spawn is skipped.
                Vector3 p = transform.position + Quaternion.Euler(0, i * 360f / n + 60, 0) * transform.forward * 5f;
                var h = EnemyFactory.Spawn("hushling", p, Level, transform.parent);
                if (h) { h.Alert(); VFX.Burst(p + Vector3.up, new Color(.7f, .6f, 1f), 1.2f, 20); }
            }
        }

        void StartRequiem()
        {
            // Arms a 9 s countdown. The bells are reset so they can be rung again, which leads to
            // BreakSong and cancels the requiem.
            requiemT = 9f;
            nextAttack = 10f;
            AudioManager.Play("organ", transform.position, 1f, 0.6f);
            HymnBell.ResetAll();
        }

        void Requiem()
        {
            Events.RaiseToast("The Requiem falls.");
            VFX.Burst(transform.position + Vector3.up * 3f, new Color(.75f, .65f, 1f), 18f, 120);
            AudioManager.Play("explode", transform.position, 1f, 0.5f);
            CameraRig.Shake(1f);
            Rendering.Flash(1f);
            if (Player && !Player.Invulnerable)
                Player.Health.Apply(DamageInfo.Make(Player.Health.maxHealth * 0.6f, Key.Hush, "enemy", gameObject, Team.Enemy, Player.transform.position, Vector3.up));
            nextAttack = 3f;
        }

        /// Called by HymnBells when all three are rung.
        public void BreakSong()
        {
            // Cancels any running requiem and beam, then opens a 7 s window in which Think skips
            // attacks and the damage filter doubles incoming damage.
            requiemT = 0;
            beamT = 0;
            if (beam) beam.gameObject.SetActive(false);
            vulnerableT = 7f;
            ForceStagger(2.5f);
            AudioManager.Play("parry", transform.position, 1f, 0.5f);
            AudioManager.Play("harmonic", transform.position, 1f, 0.6f);
            VFX.Burst(Health.AimPoint, new Color(1, .85f, .45f), 6f, 80);
            Events.RaiseToast("THE SONG BREAKS — the Cantor is exposed!");
            Health.AddStatus("Riven", 7f);
        }

        protected override void OnDeath(DamageInfo info)
        {
            base.OnDeath(info);
            // Removes eruption markers still on the ground.
            foreach (var t in telegraphs) if (t) Object.Destroy(t);
            if (beam) Object.Destroy(beam.gameObject);
            // Drops the music back from the boss layer.
            if (AudioManager.I) AudioManager.I.BossActive = false;
            Game.ActiveBoss = null;
            Game.State.SetFlag("boss_ossuary_cantor", true);
            Events.RaiseFlag("boss_ossuary_cantor");
            AudioManager.Play("organ", transform.position, 1f, 0.5f);
            Events.RaiseBark("Vesper", "...Do you hear that? Voices. Hundreds of them. Going home.");
        }

        protected override void DeathUpdate(float dt)
        {
            base.DeathUpdate(dt);
            VFX.Motes(transform.position + Vector3.up * 3f, new Color(1f, 0.9f, 0.7f), 5f, 4, 3f);
        }

        protected override void Animate(float dt)
        {
            // Floating crown
            if (!Visual) return;
            float t = Time.time;
            // When exposed, the body sways faster and wider and sinks 0.6. During a requiem, an
            // extra fast pitch wobble is added.
            float sway = (Vulnerable ? Mathf.Sin(t * 3f) * 6f : Mathf.Sin(t * 0.7f) * 2f);
            float chant = requiemT > 0 ? Mathf.Sin(t * 8f) * 3f : 0;
            Visual.localRotation = Quaternion.Euler(sway * 0.4f + chant, 0, sway);
            Visual.localPosition = Vector3.up * (Mathf.Sin(t * 0.9f) * 0.15f + (Vulnerable ? -.6f : 0));
        }
    }
}
