/*
 * Runs a timed bubble. Spawn builds a sphere shell and light and registers the field in Active,
 * and hostile shots are tested with Intercept and stored with Capture. While it lives, Update
 * animates the shell and captured markers and keeps the Stilled status on nearby enemies. When
 * duration elapses or ReleaseAll runs, Release refires every captured shot as a spell projectile
 * toward an aimed or nearest enemy, then destroys the field.
 */
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Talsaro
{
    /// <summary>A live field spawned by Stillwater. It catches hostile projectiles and stills enemies
    /// inside; when it runs out it fires the captured shots back as homing spells.</summary>
    public class StillwaterField : MonoBehaviour
    {
        readonly List<(Transform t, DamageInfo info, Color c)> frozen = new();
        CantripDef def;
        float power, t;
        Transform shell;
        Material shellMat;

        public static readonly List<StillwaterField> Active = new();

        public static void Spawn(Vector3 pos, CantripDef def, float power)
        {
            var f = new GameObject("StillwaterField").AddComponent<StillwaterField>();
            f.transform.position = pos;
            f.def = def; f.power = power;
            f.Build();
            Active.Add(f);
        }

        void Build()
        {
            var col = Defs.KeyColor(Key.Tense);
            var sh = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(sh.GetComponent<Collider>());
            sh.name = "Shell"; sh.transform.SetParent(transform, false);
            // def.radius is the shell's radius, hence the doubled scale on a unit sphere.
            sh.transform.localScale = Vector3.one * def.radius * 2f;
            shellMat = Mats.Glow(col, 0.6f, "noise", new Vector2(0.05f, 0.1f));
            shellMat.SetFloat("_Soft", 1f);
            var r = sh.GetComponent<MeshRenderer>(); r.sharedMaterial = shellMat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            shell = sh.transform;

            var l = gameObject.AddComponent<Light>();
            l.type = LightType.Point; l.color = col; l.range = def.radius * 2.5f; l.intensity = 2.5f; l.shadows = LightShadows.None;
            VFX.Ring(transform.position, col, def.radius, 0.5f, false);
        }

        /// <summary>Hostile projectile passing through? Returns true and the point of contact if it
        /// is captured. A projectile that starts inside the bubble is caught where it is.</summary>
        public bool Intercept(Vector3 origin, Vector3 dir, float maxDist, out Vector3 at)
        {
            // A ray–sphere test that assumes dir is unit length, where s is the distance to the
            // first entry point. For example, a shot 10 units from the centre heading straight in,
            // with radius 4, gives b = -10, c = 84, disc = 16 and s = 6, so it is caught 6.3 units
            // along.
            at = default;
            Vector3 oc = origin - transform.position;
            float b = Vector3.Dot(oc, dir);
            float c = oc.sqrMagnitude - def.radius * def.radius;
            // An origin already inside the sphere (c < 0) is caught half a unit ahead.
            if (c < 0) { at = origin + dir * 0.5f; return true; }
            float disc = b * b - c;
            if (disc < 0) return false;
            float s = -b - Mathf.Sqrt(disc);
            // A sphere behind the shot, or beyond this frame's travel, counts as a miss.
            if (s < 0 || s > maxDist) return false;
            at = origin + dir * (s + 0.3f);
            return true;
        }

        public void Capture(Vector3 at, DamageInfo info, Color c)
        {
            // At most 40 shots are held and further captures are ignored. Markers are parented to
            // the field, so they go when it is destroyed.
            if (frozen.Count >= 40) return;
            var o = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(o.GetComponent<Collider>());
            o.transform.SetParent(transform, true); o.transform.position = at;
            o.transform.localScale = Vector3.one * 0.35f;
            var r = o.GetComponent<MeshRenderer>();
            r.sharedMaterial = Mats.GlowShared(c, 3f, "star"); r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            frozen.Add((o.transform, info, c));
            AudioManager.Play("hit", at, 0.25f, 2.2f);
        }

        void Update()
        {
            t += Time.deltaTime;
            float breathe = 1f + Mathf.Sin(t * 6) * 0.015f;
            shell.localScale = Vector3.one * def.radius * 2f * breathe;
            var cam = Camera.main;
            foreach (var f in frozen)
            {
                if (cam) f.t.rotation = Quaternion.LookRotation(f.t.position - cam.transform.position);
                // A tiny random offset each frame makes captured shots tremble in place.
                f.t.position = f.t.position + Random.insideUnitSphere * 0.003f;
            }
            // Enemies inside (or just past the edge) are Stilled.
            foreach (var e in EnemyBase.All)
            {
                if (e == null || e.Health.IsDead) continue;
                float dd = (e.transform.position - transform.position).sqrMagnitude;
                // A squared distance under 1.3×radius² means within about 1.14 radii of the
                // centre. The 0.6 s status is re-added every frame, and each repeat adds a stack
                // in AddStatus.
                if (dd < def.radius * def.radius * 1.3f)
                    e.Health.AddStatus("Stilled", 0.6f, Game.Player ? Game.Player.gameObject : null);
            }
            if (t >= def.duration) Release();
        }

        public static void ReleaseAll()
        {
            // Iterates a copy because Release removes the field from Active.
            foreach (var f in Active.ToArray()) if (f != null) f.Release();
        }

        void Release()
        {
            Active.Remove(this);
            Vector3 aim = transform.position + Vector3.forward;
            Transform target = null;
            if (CameraRig.I)
            {
                aim = CameraRig.I.AimPoint(120f, PlayerCombat.HitMask, out var h, out bool did);
                // A camera aim ray that hits an enemy Damageable within 120 units picks the
                // target. Otherwise the nearest enemy within 40 units is used, and with neither
                // the shots fly at the aim point.
                if (did) { var d = h.collider.GetComponentInParent<Damageable>(); if (d && d.team == Team.Enemy) target = d.transform; }
            }
            if (!target) { var e = EnemyBase.Nearest(transform.position, 40f); if (e) target = e.transform; }

            foreach (var f in frozen)
            {
                Vector3 dir = ((target ? target.position + Vector3.up * 1.1f : aim) - f.t.position).normalized;
                var info = f.info;
                // Each released shot carries 1.25×power of its captured damage, so 20 at power 2
                // becomes 50, and counts as a spell. It flies at 70 units per second for 2.5 s and
                // homes when a target exists.
                info.amount *= 1.25f * power;
                info.family = "spell";
                var p = Projectile.Spawn(f.t.position, dir * 70f, info, 0.2f, f.c, 0, 0, 2.5f, 0.4f, "star");
                if (target) { p.homingTarget = target; p.homing = 6f; }
                Destroy(f.t.gameObject);
            }
            if (frozen.Count > 0)
            {
                AudioManager.Play("harmonic", transform.position, 0.8f, 1.4f);
                VFX.FloatText(transform.position + Vector3.up, $"RELEASE ×{frozen.Count}", Defs.KeyColor(Key.Tense), 1.3f);
            }
            frozen.Clear();
            VFX.Burst(transform.position, Defs.KeyColor(Key.Tense), def.radius * 0.6f, 20);
            Destroy(gameObject);
        }

        /// <summary>
        /// Keeps Active free of fields that are destroyed by anything other than Release.
        /// </summary>
        void OnDestroy() { Active.Remove(this); }
    }
}
