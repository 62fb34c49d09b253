/*
 * Resolves harmonic reactions. Damageable.Apply hands each non-harmonic hit to Evaluate, which
 * walks the rules in Defs.Harmonics in order. Every rule whose status the target carries and whose
 * trigger matches the hit applies its effect, so several rules can stack on one hit. Detonate
 * deals area damage flagged harmonic, so its blasts reach Apply without re-entering Evaluate.
 */
using UnityEngine;

namespace Talsaro
{
    public static class Harmonics
    {
        /// <summary>Called for every damaging hit. Checks the target's statuses against Defs.Harmonics
        /// and applies the effect of every rule whose status is present and whose trigger matches the hit.
        /// Consuming rules remove their status afterwards.</summary>
        public static float Evaluate(Damageable target, ref DamageInfo info, float amount)
        {
            if (target.statuses.Count == 0 || Defs.Harmonics.Count == 0) return amount;
            foreach (var h in Defs.Harmonics)
            {
                if (!target.Has(h.status)) continue;
                if (!Matches(h.trigger, info)) continue;

                Vector3 p = target.AimPoint;
                switch (h.effect)
                {
                    // Multipliers compound: two matching bonus rules of 1.5 turn 20 into 45. Only
                    // bonus, launch and spread change the returned amount.
                    case "bonus": amount *= h.mult; break;
                    case "launch":
                        amount *= h.mult;
                        var e = target.GetComponent<EnemyBase>();
                        // Pushes the target up by amount and along the hit direction by
                        // 0.4×amount, but only when it has an EnemyBase.
                        if (e) e.Knock(Vector3.up * h.amount + info.dir * (h.amount * 0.4f));
                        break;
                    case "detonate":
                        // The blast adds a flat part to a share of the already-scaled hit, so
                        // amount 10 plus 30 at mult 2 gives 70. It excludes the struck target
                        // itself.
                        float boom = h.amount + amount * h.mult;
                        Detonate(p, h.radius, boom, StatusKey(h.status), info.source, target);
                        break;
                    case "heal":
                        var pHeal = Game.Player; if (pHeal) pHeal.Health.Heal(h.amount);
                        break;
                    case "chorus":
                        var pC = Game.Player; if (pC) pC.Combat.AddChorus(h.amount);
                        break;
                    case "spread":
                        foreach (var other in EnemyBase.All)
                        {
                            if (other.Health == target || other.Health.IsDead) continue;
                            // Compares feet positions by squared distance and copies the status
                            // for 3 s onto other living enemies within radius.
                            if ((other.transform.position - target.transform.position).sqrMagnitude < h.radius * h.radius)
                                other.Health.AddStatus(h.status, 3f, info.source);
                        }
                        amount *= h.mult;
                        break;
                }
                // Removal comes after the effect, so later rules keyed to the same status no
                // longer see it during this hit.
                if (h.consume) target.RemoveStatus(h.status);
                Events.RaiseHarmonic(h, p);
                VFX.HarmonicFlash(p, Defs.KeyColor(StatusKey(h.status)), h.radius);
                if (!string.IsNullOrEmpty(h.text)) VFX.FloatText(p + Vector3.up * 0.6f, h.text, Defs.KeyColor(StatusKey(h.status)), 1.2f);
            }
            return amount;
        }

        static bool Matches(string trigger, DamageInfo info)
        {
            if (string.IsNullOrEmpty(trigger) || trigger == "any") return true;
            if (trigger == "gun") return info.IsGun;
            if (trigger == "melee") return info.family == "melee";
            if (trigger == "spell") return info.family == "spell";
            // "spell:" and "key:" compare against the enum name, so "spell:Tide" matches only
            // spell hits of Key.Tide. Any other string must equal the family exactly.
            if (trigger.StartsWith("spell:")) return info.family == "spell" && info.key.ToString() == trigger[6..];
            if (trigger.StartsWith("key:")) return info.key.ToString() == trigger[4..];
            return info.family == trigger;
        }

        public static Key StatusKey(string status) => status switch
        {
            "Marked" => Key.Lumen, "Undertow" => Key.Tide, "Stilled" => Key.Tense,
            "Rooted" => Key.Verdance, "Riven" => Key.Rift, "Muted" => Key.Hush, _ => Key.Physical
        };

        /// <summary>Area blast of the given key: damages every living enemy within radius,
        /// falling off to half at the edge.</summary>
        public static void Detonate(Vector3 pos, float radius, float damage, Key key, GameObject src, Damageable skip = null)
        {
            VFX.Burst(pos, Defs.KeyColor(key), radius, 40);
            AudioManager.Play("harmonic", pos, 1f, Random.Range(0.9f, 1.1f));
            CameraRig.Shake(0.25f);
            // Iterates a snapshot array, so the loop never enumerates the live enemy list while
            // Apply runs kills and events.
            foreach (var e in EnemyBase.All.ToArray())
            {
                if (e == null || e.Health == skip || e.Health.IsDead) continue;
                float d = Vector3.Distance(e.Health.AimPoint, pos);
                if (d > radius) continue;
                // Damage falls off linearly with distance to each enemy's aim point: full at the
                // centre, 75% at half radius, 50% at the edge.
                var info = DamageInfo.Make(damage * (1f - d / radius * 0.5f), key, "harmonic", src, Team.Player, e.Health.AimPoint, e.Health.AimPoint - pos);
                info.harmonic = true; info.stagger = 20f; info.knockback = 4f;
                e.Health.Apply(info);
            }
        }
    }
}
