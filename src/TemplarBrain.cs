/*
 * Drives a shielded melee enemy that slams at close range and sometimes charges from mid range.
 * Setup installs a damage filter that cuts frontal hits and boosts flank hits, except when certain
 * statuses, stagger, harmonic damage or status damage apply. Each tick, Think runs at most one of
 * three modes: an active charge, a windup that ends in a slam or a charge, or approaching and
 * choosing an attack. The attackCd field gates new windups. Animate uses clips when available and
 * falls back to a procedural bob and lean otherwise.
 */
using UnityEngine;

namespace Talsaro
{
    /// <summary>
    /// A gilded guard that carries a small lumen shield. Heavily armored from
    /// the front; flank or flood it. Slow, readable, deadly in numbers.
    /// </summary>
    public class TemplarBrain : EnemyBase
    {
        /// <summary>
        /// Seconds left before the chosen attack fires; while positive, the templar stands still
        /// and turns to track the player.
        /// </summary>
        float windup;
        int attackKind;           // 0 slam, 1 charge
        /// <summary>
        /// Seconds of charge left; while positive, horizontal velocity is locked to chargeDir.
        /// </summary>
        float charging;
        Vector3 chargeDir;

        public override void Setup(EnemyDef def, int level)
        {
            base.Setup(def, level);
            Health.DamageFilter = info =>
            {
                if (Health.Has("Undertow") || Health.Has("Stilled") || State == AIState.Stagger || info.harmonic
                    || info.family == "status")
                    return 1f;   // these statuses, stagger, harmonic and status damage bypass the shield
                // info.dir points along the hit, so its negation points back at the attacker. The
                // y component is dropped so height does not change the angle.
                Vector3 toAttacker = -info.dir;
                toAttacker.y = 0;
                float facing = Vector3.Angle(transform.forward, toAttacker);
                // A shot from straight ahead gives 0° and is guarded; one from 90° to the side is
                // not. A guarded melee hit deals 35% and any other guarded hit 15%; unguarded hits
                // deal 135%.
                if (facing < 65f)
                {
                    VFX.Impact(info.point, toAttacker.normalized, new Color(0.5f, 1f, 0.9f), 6, 6f);
                    if (Random.value < 0.25f) VFX.FloatText(info.point + Vector3.up * 0.3f, "GUARDED", new Color(0.5f, 1f, 0.9f), 0.8f);
                    return info.family == "melee" ? 0.35f : 0.15f;
                }
                return 1.35f;
            };
        }

        protected override string HurtSound => "metal";

        protected override void OnAlert()
        {
            AudioManager.Play("templar", transform.position, 0.8f, 0.8f);
        }

        protected override void Think(float dt)
        {
            if (!Player) return;
            if (State == AIState.Idle) { Stop(dt); return; }
            float dist = DistToPlayer;

            if (charging > 0)
            {
                charging -= dt;
                vel.x = chargeDir.x * 13f;
                vel.z = chargeDir.z * 13f;
                // Connecting within 2.2 ends the charge at once and restarts the cooldown. Without
                // a hit, 0.9 s at 13 gives a reach of about 11.7 units.
                if (dist < 2.2f) { MeleeStrike(2.6f, 120f, Def.damage * 1.2f, 16f); charging = 0; attackCd = Def.attackCooldown; }
                if (charging <= 0) { vel.x = vel.z = 0; }
                if (Random.value < 0.5f) VFX.Smoke(transform.position, new Color(.6f, .65f, .7f, .25f), 0.8f, 1);
                return;
            }

            if (windup > 0)
            {
                windup -= dt;
                Stop(dt);
                // The slam windup turns slowly so the player can sidestep, while the charge windup
                // turns fast to lock on.
                if (attackKind == 0) FaceDir(ToPlayerFlat, dt, 3f);
                else FaceDir(ToPlayerFlat, dt, 8f);
                if (windup <= 0)
                {
                    if (attackKind == 0) Slam();
                    else { charging = 0.9f; chargeDir = ToPlayerFlat.normalized; AudioManager.Play("templar", transform.position, 0.8f, 1.2f); }
                    attackCd = Def.attackCooldown;
                }
                return;
            }

            // Close range always picks the slam. The charge needs 7–16 units, line of sight and a
            // 1.5% roll each tick, so it starts after a random delay.
            if (attackCd <= 0 && dist < 3.4f) { attackKind = 0; windup = 0.85f; StartTelegraph(); return; }
            if (attackCd <= 0 && dist > 7f && dist < 16f && CanSeePlayer() && Random.value < 0.015f)
            { attackKind = 1; windup = 0.6f; StartTelegraph(); return; }

            MoveTo(Player.transform.position, Def.speed, dt, 2.4f);
            if (dist < 3.5f) FaceDir(ToPlayerFlat, dt, 5f);
        }

        void StartTelegraph()
        {
            // Called after windup is set, because the slam ring uses windup as its lifetime.
            hitFlash = 1.5f;
            AudioManager.Play("templar", transform.position, 0.6f, attackKind == 0 ? 0.7f : 1.1f);
            Anim?.PlayOnce("attack", "walk", 0.1f, 0.8f);
            if (attackKind == 0)
                VFX.Ring(transform.position + transform.forward * 1.6f, new Color(0.4f, 1f, 0.85f), 3.2f, windup, true);
        }

        void Slam()
        {
            Vector3 at = transform.position + transform.forward * 1.6f;
            VFX.Burst(at, new Color(0.4f, 1f, 0.85f), 3f, 30);
            VFX.Smoke(at, new Color(.5f, .55f, .6f, .3f), 1.5f, 8);
            AudioManager.Play("explode", at, 0.8f, 0.8f);
            CameraRig.Shake(0.35f);
            // Only grounded players within 3.4 of the point 1.6 ahead are hit, so jumping avoids
            // the slam.
            if (Player && Vector3.Distance(Player.transform.position, at) < 3.4f && Player.Grounded)
            {
                if (Player.Invulnerable) return;           // dodged
                if (Player.Combat.TryParry(gameObject, at)) return;
                // Damage grows 12% per level above 1; for example, 1.48× at level 5.
                Player.Health.Apply(DamageInfo.Make(Def.damage * (1f + (Level - 1) * 0.12f), Key.Hush,
                    "enemy", gameObject, Team.Enemy, Player.transform.position, Player.transform.position - at));
                Player.AddImpulse(((Player.transform.position - at).normalized) * 10f + Vector3.up * 6f);
            }
        }

        protected override void Animate(float dt)
        {
            float spd = new Vector3(vel.x, 0, vel.z).magnitude;
            if (Anim != null && Anim.HasClips)
            {
                // Does not override the windup, a stagger, or a one-shot attack clip that is still
                // playing.
                if (windup > 0 || State == AIState.Stagger || Anim.Current == "attack") return;
                Anim.Play(charging > 0 ? "run" : (spd > 0.4f ? "walk" : "idle"), 0.2f, charging > 0 ? 1.4f : 1);
                return;
            }
            // Procedural fallback: heavier bob, charging lean
            if (Visual)
            {
                // Bob height scales with speed and reaches full strength at a speed of 2.
                Visual.localPosition = Vector3.up * Mathf.Abs(Mathf.Sin(Time.time * 6f)) * 0.05f * Mathf.Clamp01(spd / 2f);
                Visual.localRotation = Quaternion.Euler(windup > 0 ? -12f * (attackKind == 0 ? 1f : -0.5f) : (charging > 0 ? 18 : 0), 0,
                    Mathf.Sin(Time.time * 6f) * 3f * Mathf.Clamp01(spd / 2f));
            }
        }
    }
}
