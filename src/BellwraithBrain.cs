/*
 * Runs a ranged bell-spirit foe that keeps its distance and attacks with telegraphed tolls. Think
 * either repositions or counts down a toll. While the toll runs the foe stands still, and when it
 * ends it fires the attack picked at the start: a Pulse if the player was close, otherwise a
 * Volley. Outside a toll it backs off when near, closes in when far or out of sight, and strafes
 * between those distances. Animate adds a bell swing only while a toll is counting down.
 */
using UnityEngine;

namespace Talsaro
{
    // Tolls at range (telegraphed rings you can parry), bursts when cornered.
    public class BellwraithBrain : EnemyBase
    {
        /// <summary>
        /// toll is the seconds left on the current telegraph, strafe is the side sign (+1 or -1),
        /// and volley counts volleys fired so that every second one gets a star centre shot.
        /// </summary>
        float toll, strafe = 1f; int volley; float strafeT;
        bool pulse;
        protected override string HurtSound => "metal";
        protected override void OnAlert() { AudioManager.Play("bell_toll", transform.position, 0.6f, Random.Range(0.9f, 1.1f)); }
        protected override void Think(float dt)
        {
            if (!Player) return;
            if (State == AIState.Idle) { Stop(dt); return; }
            float dist = DistToPlayer;
            FaceDir(ToPlayerFlat, dt, 6f);
            if (toll > 0f)
            {
                toll -= dt; Stop(dt);
                // The cooldown is set only when the attack goes off, jittered to 80–120% of the
                // def value. The base Update keeps decrementing attackCd during the toll.
                if (toll <= 0f) { if (pulse) Pulse(); else Volley(); attackCd = Def.attackCooldown * Random.Range(0.8f, 1.2f); }
                return;
            }
            strafeT -= dt;
            // Flips the strafe side and picks a new 1.5–3 s interval.
            if (strafeT <= 0f) { strafe = -strafe; strafeT = Random.Range(1.5f, 3f); }
            Vector3 away = -ToPlayerFlat.normalized;
            Vector3 want;
            // Distance bands: at 7 units it aims 4 units straight away from the player. Beyond 20,
            // or without sight, it walks to the player. In between it strafes.
            if (dist < 9f) want = transform.position + away * 4f;
            else if (dist > 20f || !CanSeePlayer()) want = Player.transform.position;
            else want = transform.position + Vector3.Cross(Vector3.up, away) * strafe * 3f;
            MoveTo(want, Def.speed, dt, 0.3f);
            if (attackCd <= 0f && dist < Def.aggroRange && CanSeePlayer())
            {
                // The attack type is fixed here from the distance at toll start, not at release.
                // The ring shows it: a red radius-5.5 ring for Pulse, a def-coloured radius-2.5
                // ring for Volley.
                pulse = dist < 5.5f;
                toll = pulse ? 0.7f : 0.85f;
                AudioManager.Play("bell_toll", transform.position, 0.8f, pulse ? 1.3f : 1f);
                VFX.Ring(transform.position + Vector3.up * Def.hover * 0.3f, pulse ? new Color(1f, 0.4f, 0.5f) : Defs.Hex(Def.color), pulse ? 5.5f : 2.5f, toll, !pulse);
                hitFlash = 1.2f;
            }
        }
        void Volley()
        {
            volley++;
            Vector3 o = Health.AimPoint + transform.forward * 0.8f;
            // Aims 1.1 above the player's feet and leads by 0.35 s of the player's horizontal velocity.
            Vector3 lead = Player.Velocity; lead.y = 0;
            Vector3 dir = ((Player.transform.position + Vector3.up * 1.1f + lead * 0.35f) - o).normalized;
            int n = 5;
            for (int i = 0; i < n; i++)
            {
                // With n = 5 the yaw offsets are (i - 2) × 9: -18, -9, 0, 9 and 18 degrees around
                // the aimed direction.
                Vector3 d = Quaternion.AngleAxis((i - (n - 1) * 0.5f) * 9f, Vector3.up) * dir;
                // volley is incremented before this check, so the second, fourth and later even
                // volleys get a star middle shot (i == 2).
                bool star = i == n / 2 && volley % 2 == 0;
                Projectile.Spawn(o, d * Def.projectileSpeed,
                    DamageInfo.Make(Def.damage * (1f + (Level - 1) * 0.12f), Key.Hush, "enemy", gameObject, Team.Enemy, o, d),
                    0.3f, star ? new Color(1f, 0.8f, 0.35f) : Defs.Hex(Def.color), 0, 0f, 5f, star ? 0.8f : 0.6f, star ? "star" : "ring", 0f).parryable = true;
            }
            AudioManager.Play("enemy_shot", o, 0.7f, 1f);
        }
        void Pulse()
        {
            VFX.Burst(transform.position, new Color(1f, 0.45f, 0.55f), 5f, 30);
            AudioManager.Play("bell_toll", transform.position, 1f, 1.5f);
            // The 6-unit check uses the distance at release. Invulnerability or a successful parry
            // cancels both damage and the knock-up.
            if (DistToPlayer < 6f && !Player.Invulnerable && !Player.Combat.TryParry(gameObject, transform.position))
            {
                Player.Health.Apply(DamageInfo.Make(Def.damage * 0.8f, Key.Hush, "enemy", gameObject, Team.Enemy, Player.transform.position, ToPlayerFlat));
                Player.AddImpulse(ToPlayerFlat.normalized * 14f + Vector3.up * 5f);
            }
        }
        protected override void Animate(float dt)
        {
            if (!Visual) return;
            float t = Time.time + seed;
            // The swing reaches at most 6 degrees of pitch and runs only while toll is positive.
            float swing = toll > 0f ? Mathf.Sin((1f - toll) * 30f) * 6f : 0f;
            Visual.localRotation = Quaternion.Euler(Mathf.Sin(t * 1.3f) * 4f + vel.z * 0.5f + swing,
                                                     0f,
                                                     Mathf.Cos(t * 1.1f) * 4f - vel.x * 0.5f);
        }
    }
}
