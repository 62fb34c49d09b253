/*
 * Turns hits into health loss. DamageInfo describes a hit, and Damageable.Apply scales its amount
 * in a fixed order: weakness, resistance, the Riven status, Harmonics.Evaluate, the optional
 * filter, armor, then difficulty for the player team. It then subtracts health, adds any carried
 * status, raises notifications and kills at zero. Statuses are a per-target dictionary that Update
 * counts down each frame, and Rooted drains health while present. Init and Revive reset the same
 * object, so pooled targets must go through one of them before they take hits again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Talsaro
{
    /// <summary>Damage descriptor. family lets melee/spell bonuses and harmonic triggers work.</summary>
    public struct DamageInfo
    {
        public float amount;
        public Key key;
        public string family;      // revolver shotgun rifle heavy melee spell harmonic status
        public GameObject source;
        public Team team;
        public Vector3 point;
        public Vector3 dir;
        public bool crit;
        public float stagger;
        public float knockback;
        public bool harmonic;
        public string applyStatus;
        public float statusTime;
        public ItemInstance weapon;

        public static DamageInfo Make(float amount, Key key, string family, GameObject src, Team team, Vector3 point, Vector3 dir)
            => new() { amount = amount, key = key, family = family, source = src, team = team, point = point, dir = dir.normalized };

        /// <summary>
        /// Only the four firearm families count. Melee, spell, harmonic and status never do, and
        /// this is what the "gun" harmonic trigger tests.
        /// </summary>
        public bool IsGun => family == "revolver" || family == "shotgun" || family == "rifle" || family == "heavy";
    }

    /// <summary>Anything that can take a hit. Statuses are the heart of the harmonic system: they don't
    /// do anything on their own, but a hit with a harmonic signature detonates *because* of what's stuck.</summary>
    public class Damageable : MonoBehaviour
    {
        public string displayName = "Thing";
        public Team team = Team.Enemy;
        public float maxHealth = 100;
        public float health = 100;
        public float armor;
        public float aimHeight = 1.2f;

        public Key weakness = Key.Rift; public bool hasWeakness;
        public Key resist = Key.Tide;   public bool hasResist;

        public bool IsDead { get; private set; }
        public bool invulnerable;

        public class Status { public float time; public float max; public int stacks; public GameObject source; }
        public readonly Dictionary<string, Status> statuses = new();

        public event Action<DamageInfo, float> OnDamaged;
        public event Action<DamageInfo> OnDeath;

        /// <summary>Optional pre-damage hook: (info) => multiplier.</summary>
        public Func<DamageInfo, float> DamageFilter;

        /// <summary>Re-init for pooled enemies. Build the GameObject once, then Init as many times as you like.</summary>
        public void Init(float hp, Team t, string name)
        {
            // Restores full health, clears statuses and the dead flag, but leaves armor, weakness
            // and resist as they were last set.
            maxHealth = health = hp; team = t; displayName = name;
            IsDead = false; statuses.Clear();
        }
        public Vector3 AimPoint => transform.position + Vector3.up * aimHeight;
        public float Frac => maxHealth > 0 ? Mathf.Clamp01(health / maxHealth) : 0;
        public bool Has(string status) => statuses.ContainsKey(status);

        public void AddStatus(string status, float time, GameObject src = null)
        {
            if (IsDead || string.IsNullOrEmpty(status)) return;
            // A repeat keeps the longer remaining time, raises the recorded maximum and adds a
            // stack. It neither replaces the source nor raises the status event again.
            if (statuses.TryGetValue(status, out var s)) { s.time = Mathf.Max(s.time, time); s.max = Mathf.Max(s.max, time); s.stacks++; return; }
            statuses[status] = new Status { time = time, max = time, stacks = 1, source = src };
            Events.RaiseStatus(status, displayName);
        }

        public void RemoveStatus(string status) => statuses.Remove(status);

        protected virtual void Update()
        {
            if (statuses.Count == 0) return;
            expired.Clear();
            // Expired keys are collected first and removed after the loop, because a Dictionary
            // cannot be changed while it is enumerated. The list is static, shared by all
            // instances and cleared on each use.
            foreach (var kv in statuses) { kv.Value.time -= Time.deltaTime; if (kv.Value.time <= 0) expired.Add(kv.Key); }
            foreach (var k in expired) statuses.Remove(k);
            if (statuses.TryGetValue("Rooted", out var rot) && !IsDead)
            {
                // Rooted ticks down like a poison.
                health -= 4f * Time.deltaTime * rot.stacks;
                // Drains 4 health per second per stack, so 2 stacks over 0.5 s cost 4 health.
                // Reaching zero calls Kill directly, bypassing armor and the damage events.
                if (health <= 0) Kill(DamageInfo.Make(1f, Key.Verdance, "status", rot.source, Team.Player, AimPoint, Vector3.up));
            }
        }

        static readonly List<string> expired = new();

        public float Apply(DamageInfo info)
        {
            if (IsDead || invulnerable) return 0;
            // Same-team hits do nothing, except between Neutral parties, which can hurt each
            // other.
            if (info.team == team && team != Team.Neutral) return 0;

            float dmg = info.amount;
            if (hasWeakness && info.key == weakness && info.key != Key.Physical) dmg *= 1.5f;
            if (hasResist && info.key == resist && info.key != Key.Physical) dmg *= 0.5f;
            if (Has("Riven")) dmg *= 1.25f;               // Riven makes you take more from everything.
            // Hits flagged harmonic skip evaluation, which is how blasts from Harmonics.Detonate
            // avoid starting another rule chain.
            if (!info.harmonic) dmg = Harmonics.Evaluate(this, ref info, dmg);   // this is the whole game
            if (DamageFilter != null) dmg *= DamageFilter(info);

            // Armor divides damage by 1 + armor/100, with a floor of 1 for any positive hit. For
            // example, 40 against a weakness becomes 60, and with 25 armor it becomes 60×100/125 =
            // 48. Difficulty scaling is applied after the floor.
            dmg = Mathf.Max(dmg * (100f / (100f + armor)), info.amount > 0 ? 1f : 0f);
            if (team == Team.Player) dmg *= GameSettings.DifficultyDamageTaken;
            health -= dmg;
            if (!string.IsNullOrEmpty(info.applyStatus)) AddStatus(info.applyStatus, info.statusTime, info.source);
            OnDamaged?.Invoke(info, dmg);
            Events.RaiseDamaged(this, info, dmg);
            if (health <= 0) Kill(info);
            return dmg;
        }

        public void Heal(float amt)
        {
            if (IsDead) return;
            health = Mathf.Min(maxHealth, health + amt);
        }

        public void Kill(DamageInfo info)
        {
            if (IsDead) return;
            health = 0;
            IsDead = true;
            OnDeath?.Invoke(info);
            Events.RaiseKilled(this, info);
        }

        public void Revive(float frac = 1)
        {
            IsDead = false;
            health = maxHealth * frac;
            statuses.Clear();
        }
    }
}
