/*
 * Drives the shared per-frame life of every enemy. Update ticks timers, drains the stagger meter,
 * checks aggro, and calls the subclass Think unless staggered. It then applies hover or gravity
 * plus decaying external push through the CharacterController, and finishes with flash and
 * Animate. Setup must run first, because Update does nothing while Def or Health is null. The
 * static All list is the shared registry used by Nearest, alert spreading and crowd separation.
 * Death disables movement, pays out rewards, and hands over to DeathUpdate, which shrinks the body
 * and destroys it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace Talsaro
{
    // Shared body for every foe: NavMesh paths with a CharacterController for actual movement,
    // stagger/knockback meter, hover for spirits, and death hand-off to loot/xp/counters.
    [RequireComponent(typeof(CharacterController))]
    public abstract class EnemyBase : MonoBehaviour
    {
        /// <summary>
        /// Filled in Setup and emptied on death and destroy. Loops still null-check entries, since
        /// destroyed objects compare equal to null.
        /// </summary>
        public static readonly List<EnemyBase> All = new List<EnemyBase>();
        static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        public EnemyDef Def { get; private set; }
        public Damageable Health { get; private set; }
        public CharacterController CC { get; private set; }
        public AIState State;
        public Transform Visual;
        public ClipAnimator Anim;
        public string encounterId;
        public int Level = 1;

        public bool Alerted => State == AIState.Chase || State == AIState.Attack;

        /// <summary>
        /// vel is the foe's own steering plus vertical motion, while external holds knockback and
        /// pulls. The two decay separately and are summed only for the move.
        /// </summary>
        protected Vector3 vel, external;
        protected float attackCd, staggerT, staggerMeter;
        protected float repathT, stateT;
        protected float hitFlash;
        protected Vector3 home;
        NavMeshPath path;
        /// <summary>
        /// Cached path points from the last repath. corner indexes the point currently being
        /// steered toward.
        /// </summary>
        Vector3[] corners = new Vector3[0];
        int corner;
        float spawnT;
        protected float speedMult = 1f;
        protected float seed;
        Renderer[] rends;
        MaterialPropertyBlock mpb;
        float deathT;

        public virtual void Setup(EnemyDef def, int level)
        {
            Def = def; Level = level;
            path = new NavMeshPath();
            seed = Random.value * 100f;
            CC = GetComponent<CharacterController>();
            CC.height = def.height * def.scale;
            CC.radius = def.radius * def.scale;
            CC.center = Vector3.up * CC.height * 0.5f;
            CC.slopeLimit = 50f; CC.stepOffset = 0.4f;
            Health = GetComponent<Damageable>() ?? gameObject.AddComponent<Damageable>();
            // Health grows 18% per level above 1; level 3 gives 1.36 × def.health, then the
            // difficulty multiplier applies.
            float hp = def.health * (1f + (level - 1) * 0.18f) * GameSettings.DifficultyEnemyHealth;
            Health.Init(hp, Team.Enemy, def.name);
            Health.armor = def.armor;
            Health.aimHeight = def.height * def.scale * 0.6f;
            if (!string.IsNullOrEmpty(def.weakness)) { Health.weakness = Defs.ParseKey(def.weakness); Health.hasWeakness = true; }
            if (!string.IsNullOrEmpty(def.resist)) { Health.resist = Defs.ParseKey(def.resist); Health.hasResist = true; }
            Health.OnDamaged += OnHurt;
            Health.OnDeath += OnDeath;
            home = transform.position;
            gameObject.layer = LayerMask.NameToLayer("Enemy");
            // Every child, inactive ones included, moves to the Enemy layer, so layer masks treat
            // the whole hierarchy alike.
            foreach (var t in GetComponentsInChildren<Transform>(true)) t.gameObject.layer = gameObject.layer;
            rends = GetComponentsInChildren<Renderer>();
            mpb = new MaterialPropertyBlock();
            spawnT = 0f;
            All.Add(this);
        }
        protected virtual void OnDestroy() { All.Remove(this); }

        public static EnemyBase Nearest(Vector3 p, float range)
        {
            // bd starts at range squared, so the method returns null when no living enemy is
            // within range. Squared distances avoid square roots.
            EnemyBase best = null; float bd = range * range;
            foreach (var e in All)
            {
                if (e == null || e.Health.IsDead) continue;
                float d = (e.transform.position - p).sqrMagnitude;
                if (d < bd) { bd = d; best = e; }
            }
            return best;
        }

        // ====================== core update ======================

        protected PlayerController Player => Game.Player;
        /// <summary>
        /// 999 stands in when there is no player, so range checks against it fail.
        /// </summary>
        protected float DistToPlayer => Player ? Vector3.Distance(transform.position, Player.transform.position) : 999f;
        protected Vector3 ToPlayerFlat
        {
            // Returns an unnormalized flat vector, so callers normalize it themselves. Without a
            // player it falls back to world forward.
            get { if (!Player) return Vector3.forward; Vector3 d = Player.transform.position - transform.position; d.y = 0; return d; }
        }

        protected bool CanSeePlayer()
        {
            if (!Player || Player.Health.IsDead) return false;
            Vector3 eye = transform.position + Vector3.up * Def.height * Def.scale * 0.85f;
            Vector3 t = Player.transform.position + Vector3.up * 1.4f;
            // Sight runs from 85% of the body height to 1.4 above the player's feet. Only
            // WorldMask colliders block it, and triggers are ignored.
            return !Physics.Linecast(eye, t, CameraRig.WorldMask, QueryTriggerInteraction.Ignore);
        }

        protected virtual void Update()
        {
            if (Health == null || Def == null) return;
            float dt = Time.deltaTime;
            spawnT += dt;
            // A dead enemy runs only DeathUpdate; timers, AI and movement stop.
            if (State == AIState.Dead) { DeathUpdate(dt); return; }

            attackCd -= dt; staggerT -= dt; repathT -= dt; stateT += dt;
            // The meter drains at a quarter of the stagger threshold per second, so a full meter
            // empties in 4 s.
            staggerMeter = Mathf.MoveTowards(staggerMeter, 0f, Def.stagger * 0.25f * dt);
            // The Stilled status cuts MoveTo speed to 35%.
            speedMult = Health.Has("Stilled") ? 0.35f : 1f;

            if (State == AIState.Idle || State == AIState.Patrol)
            {
                // Aggro needs aggroRange plus either line of sight or being within 6 units, so
                // close foes notice the player through walls.
                if (Player && DistToPlayer < Def.aggroRange && (CanSeePlayer() || DistToPlayer < 6f))
                    Alert();
            }

            // staggerT alone drives the Stagger state. When it runs out the foe always returns to
            // Chase, whatever it was doing before.
            if (staggerT > 0f) State = AIState.Stagger;
            else if (State == AIState.Stagger) State = AIState.Chase;

            // A non-boss staggered below 25% health gains Crescendo for 2.5 s. It is not refreshed
            // while it is still active.
            if (State == AIState.Stagger && !Health.Has("Crescendo") && Health.Frac < 0.25f && !Def.boss)
                Health.AddStatus("Crescendo", 2.5f);

            if (State != AIState.Stagger) Think(dt);

            // vertical: gravity on CC, hover for spirits
            bool grounded = CC.isGrounded;
            float hover = Def.hover;
            if (hover > 0f)
            {
                // Hover height is the ground hit up to 20 below a point 1 above the foe, plus
                // hover. On a miss the sum reduces to the current height, so the foe holds
                // altitude. A ±0.25 sine bob is added.
                float targetY = (Physics.Raycast(transform.position + Vector3.up, Vector3.down, out var hit, 20f, CameraRig.WorldMask)
                                 ? hit.point.y : transform.position.y - hover) + hover + Mathf.Sin(Time.time * 1.7f + seed) * 0.25f;
                // Spring toward the target height: a 1-unit gap gives 3 units/s of vertical speed.
                vel.y = (targetY - transform.position.y) * 3f;
            }
            else
            {
                // On the ground vel.y resets to -2 to keep the controller pressed down. Gravity is
                // 25 units/s².
                if (grounded && vel.y < 0) vel.y = -2f;
                vel.y -= 25f * dt;
            }
            // External push decays at 22 units/s on the ground and at 6 in the air, so knockback
            // carries further airborne.
            external = Vector3.MoveTowards(external, Vector3.zero, (grounded ? 22f : 6f) * dt);
            Vector3 move = (vel + external) * dt;
            // Undertow adds 2.5 units/s of lift on top of everything else.
            if (Health.Has("Undertow")) move.y += 2.5f * dt;
            if (CC.enabled) CC.Move(move);

            // hitFlash falls at 6 per second. If Crescendo is active, its orange flicker is
            // written afterwards and wins that frame.
            if (hitFlash > 0f) { hitFlash -= dt * 6f; SetFlash(Mathf.Max(0f, hitFlash)); }
            if (Health.Has("Crescendo") && Visual) SetFlash(0.4f + Mathf.Sin(Time.time * 14f) * 0.3f, new Color(1f, 0.75f, 0.3f));

            Animate(dt);

            // Falling below -80 kills the foe outright, with no source object.
            if (transform.position.y < -80f) Health.Kill(DamageInfo.Make(9999f, Key.Hush, "void", null, Team.Neutral, transform.position, Vector3.up));
        }

        void SetFlash(float k, Color? c = null)
        {
            if (rends == null) return;
            // Emission is doubled, and k = 0 clears it. Per-renderer property blocks leave shared
            // materials untouched, and particle renderers are skipped.
            Color col = (c ?? Color.white) * k * 2f;
            for (int i = 0; i < rends.Length; i++)
            {
                var r = rends[i];
                if (r == null || r is ParticleSystemRenderer) continue;
                r.GetPropertyBlock(mpb);
                mpb.SetColor(EmissionId, col);
                r.SetPropertyBlock(mpb);
            }
        }

        public void Alert()
        {
            // Chase is set before spreading, and the Alerted check stops repeats. That lets the
            // alert chain outward through every idle living foe within 12 units of each newly
            // alerted one.
            if (State == AIState.Dead || Alerted) return;
            State = AIState.Chase; stateT = 0f;
            OnAlert();
            foreach (var e in All)
            {
                if (e == this || e == null || e.Alerted || e.State == AIState.Dead) continue;
                if ((e.transform.position - transform.position).sqrMagnitude < 12f * 12f)
                    e.Alert();
            }
        }

        protected virtual void OnAlert() { }
        protected abstract void Think(float dt);
        protected virtual void Animate(float dt) { }

        // ====================== movement helpers ======================

        protected void MoveTo(Vector3 target, float speed, float dt, float stopDist = 0.5f)
        {
            if (repathT <= 0f)
            {
                // Repaths every 0.35–0.5 s at random, so foes do not all path on the same frame.
                repathT = 0.35f + Random.value * 0.15f;
                // Start and target snap to the NavMesh within 3 and 4 units. If that or pathing
                // fails, a straight two-point path to the raw target is used.
                if (NavMesh.SamplePosition(transform.position, out var a, 3f, NavMesh.AllAreas) &&
                    NavMesh.SamplePosition(target, out var b, 4f, NavMesh.AllAreas) &&
                    NavMesh.CalculatePath(a.position, b.position, NavMesh.AllAreas, path) &&
                    path.corners.Length > 1)
                { corners = path.corners; corner = 1; }
                else { corners = new[] { transform.position, target }; corner = 1; }
            }
            Vector3 next = target;
            if (corners.Length > corner)
            {
                next = corners[corner];
                Vector3 d = next - transform.position; d.y = 0;
                // Moves on to the next corner within 0.8 flat units, but never past the last one.
                if (d.magnitude < 0.8f && corner < corners.Length - 1) corner++;
            }
            Vector3 dir = (next - transform.position); dir.y = 0;
            Vector3 toGoal = (target - transform.position); toGoal.y = 0;
            Vector3 sep = Vector3.zero;
            foreach (var e in All)
            {
                if (e == this || e == null || e.State == AIState.Dead) continue;
                Vector3 d = transform.position - e.transform.position; d.y = 0;
                float m = d.magnitude;
                // Neighbours closer than 1.6 push away in proportion to the overlap. At 1.0 apart
                // the push is 0.6, which becomes 1.5 after the 2.5 weight below.
                if (m < 1.6f && m > 0.01f) sep += d / m * (1.6f - m);
            }
            // stopDist is measured to the final target, not the current corner. Separation still
            // applies after stopping.
            Vector3 want = toGoal.magnitude > stopDist ? dir.normalized * speed * speedMult : Vector3.zero;
            want += sep * 2.5f;
            Vector3 h = new Vector3(vel.x, 0, vel.z);
            // Horizontal speed changes by at most 30 units/s² toward the wanted velocity.
            h = Vector3.MoveTowards(h, want, 30f * dt);
            vel.x = h.x; vel.z = h.z;
            if (h.sqrMagnitude > 0.2f) FaceDir(h, dt, 10f);
        }

        protected void Stop(float dt)
        {
            Vector3 h = Vector3.MoveTowards(new Vector3(vel.x, 0, vel.z), Vector3.zero, 30f * dt);
            vel.x = h.x; vel.z = h.z;
        }

        protected void FaceDir(Vector3 dir, float dt, float speed)
        {
            dir.y = 0; if (dir.sqrMagnitude < 0.001f) return;
            // 1 - exp(-dt × speed) makes turning independent of frame rate.
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir), 1f - Mathf.Exp(-dt * speed));
        }

        public void Knock(Vector3 impulse)
        {
            // Bosses take 10% of knockback. Others divide it by their scale, with a minimum scale
            // of 0.5, so a scale-2 foe takes half.
            external += impulse * (Def.boss ? 0.1f : 1f / Mathf.Max(0.5f, Def.scale));
            // Upward impulse lifts vel.y. For hovering foes Update overwrites vel.y on the next
            // frame.
            if (impulse.y > 0) vel.y = Mathf.Max(vel.y, impulse.y);
        }
        /// <summary>
        /// Each call moves external 20% of the way toward the force, so repeated pulls converge on
        /// it.
        /// </summary>
        public void Pull(Vector3 force) { external = Vector3.Lerp(external, force, 0.2f); }

        public void ForceStagger(float t)
        {
            // Bosses stagger for 35% of the time. Max keeps a longer stagger that is already
            // running.
            if (Def.boss) t *= 0.35f;
            staggerT = Mathf.Max(staggerT, t);
            State = AIState.Stagger;
            Anim?.Play("hit", 0.05f, 1f);
            OnStagger();
        }
        protected virtual void OnStagger() { }

        // ====================== damage / death ======================

        protected virtual void OnHurt(DamageInfo info, float amount)
        {
            hitFlash = 1f;
            if (!Alerted) Alert();
            // Crits push 1.3× as hard.
            if (info.knockback > 0f) Knock(info.dir.normalized * info.knockback * (info.crit ? 1.3f : 1f));
            staggerMeter += info.stagger;
            // Reaching Def.stagger resets the meter and staggers the foe. A non-boss below 45%
            // health also gets a 2.8 s Crescendo.
            if (staggerMeter >= Def.stagger)
            {
                staggerMeter = 0f;
                ForceStagger(Def.boss ? 0.5f : 0.7f);
                if (!Def.boss && Health.Frac < 0.45f) Health.AddStatus("Crescendo", 2.8f);
            }
            AudioManager.Play(HurtSound, Health.AimPoint, 0.5f, Random.Range(0.9f, 1.15f));
        }
        protected virtual string HurtSound => "flesh";

        protected virtual void OnDeath(DamageInfo info)
        {
            State = AIState.Dead; deathT = 0f;
            // Disabling the controller stops the body from colliding and moving while the death
            // animation plays.
            CC.enabled = false;
            Anim?.Play("death", 0.1f, 1f);
            Color c = Defs.Hex(Def.color);
            VFX.Burst(Health.AimPoint, c, 1.5f * Def.scale, 30);
            AudioManager.Play("kill", Health.AimPoint, 0.7f, Random.Range(0.95f, 1.1f));
            Game.State.kills++; Game.State.AddCounter("kill_" + Def.id, 1);
            Events.RaiseEnemyKilled(Def.id);
            PlayerStats.GainXp(Mathf.RoundToInt(Def.xp * (1f + (Level - 1) * 0.15f)));
            Loot.Drop(Def, Level, Health.AimPoint);
            // Removed at once so that Nearest, alerts and separation ignore the corpse. The later
            // OnDestroy removal then finds nothing.
            All.Remove(this);
        }

        protected virtual void DeathUpdate(float dt)
        {
            deathT += dt;
            if (Visual)
            {
                // The body shrinks slowly for the first 0.6 s and faster after. Motes appear for
                // 1.2 s, and the object is destroyed at 1.6 s.
                Visual.localScale = Vector3.Lerp(Visual.localScale, Vector3.one * 0.01f, dt * (deathT > 0.6f ? 4f : 0.5f));
                if (deathT < 1.2f && Random.value < 0.5f)
                    VFX.Motes(Health.AimPoint, new Color(0.7f, 0.7f, 0.78f), 0.6f * Def.scale, 1, 1.2f);
            }
            if (deathT > 1.6f) Destroy(gameObject);
        }

        protected void MeleeStrike(float range, float arc, float damage, float knock)
        {
            if (!Player || Player.Health.IsDead) return;
            Vector3 to = Player.transform.position - transform.position; to.y = 0;
            float d = to.magnitude;
            // A 0.5-unit range tolerance applies. arc is the full cone width, so 90 allows 45
            // degrees either side of forward.
            if (d > range + 0.5f || Vector3.Angle(transform.forward, to) > arc * 0.5f) return;
            if (Player.Invulnerable)
            {
                VFX.FloatText(Player.transform.position + Vector3.up * 2f, "evaded", new Color(0.6f, 0.9f, 1f), 0.8f);
                return;
            }
            if (Player.Combat.TryParry(gameObject, transform.position)) return;
            // Damage scales 12% per level above 1, as in Bellwraith volleys.
            var info = DamageInfo.Make(damage * (1f + (Level - 1) * 0.12f), Key.Hush, "enemy", gameObject, Team.Enemy,
                Player.transform.position + Vector3.up, to);
            Player.Health.Apply(info);
            Player.AddImpulse(to.normalized * knock + Vector3.up * knock * 0.3f);
        }
    }
}
