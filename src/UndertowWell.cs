/*
 * Creates a swirling vortex at a point that drags nearby living enemies toward its centre each
 * frame, then deals area damage once its duration runs out. Spawn makes the GameObject, stores the
 * cantrip definition and power, and calls Build. Build creates two flat spinning rings, a
 * camera-facing core quad and a point light, all sized from def.radius. Update needs those
 * transforms and def to be set before it first runs. It advances a shared timer that drives the
 * animation, the pull strength and, when the timer reaches def.duration, the call to Implode,
 * which destroys the object.
 */
using UnityEngine;

namespace Talsaro
{
    /// Undertow Well — a swirling vortex that drags enemies inward and detonates on expiry.
    public class UndertowWell : MonoBehaviour
    {
        private CantripDef def;
        private float power;
        private float t;
        private Transform ringA, ringB, core;
        private Material ringMat, coreMat;

        public static void Spawn(Vector3 pos, CantripDef def, float power)
        {
            var go = new GameObject("UndertowWell");
            // The vortex sits 0.6 units above the requested point, so the position passed in is
            // treated as a ground point.
            go.transform.position = pos + Vector3.up * 0.6f;
            var u = go.AddComponent<UndertowWell>();
            u.def = def;
            u.power = power;
            // Build has to run after def is assigned, because it reads def.radius for the ring
            // sizes and the light range.
            u.Build();
        }

        private void Build()
        {
            Color c = Defs.KeyColor(Key.Tide);
            ringMat = Mats.Glow(c, 2.5f, "ring");
            coreMat = Mats.Glow(new Color(0.1f, 0.25f, 0.8f), 2f, "soft");
            ringA = Quad("ringA", ringMat, def.radius * 2.2f, true);
            ringB = Quad("ringB", Mats.Glow(c, 1.5f, "sigil"), def.radius * 1.8f, true);
            core = Quad("core", coreMat, 2.2f, false);
            var light = gameObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = c;
            light.range = def.radius * 3f;
            light.intensity = 4f;
            light.shadows = LightShadows.None;
        }

        private Transform Quad(string n, Material m, float s, bool flat)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The quads are visuals only, so the collider that CreatePrimitive adds is removed and
            // they take no part in physics.
            Destroy(go.GetComponent<Collider>());
            go.name = n;
            go.transform.SetParent(transform, false);
            go.transform.localScale = Vector3.one * s;
            // Flat quads are turned 90 degrees about X so they lie horizontally under the vortex.
            // The core stays upright and is aimed at the camera in Update instead.
            if (flat) go.transform.localRotation = Quaternion.Euler(90, 0, 0);
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = m;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform;
        }

        private void Update()
        {
            t += Time.deltaTime;
            // The life fraction runs from 0 at spawn to 1 at expiry and drives how much ringA
            // shrinks.
            float life = t / def.duration;
            ringA.Rotate(0, 0, 90 * Time.deltaTime, Space.Self);
            ringB.Rotate(0, 0, -50 * Time.deltaTime, Space.Self);
            // ringA shrinks linearly to 70% of its built size by expiry. For example, with radius
            // 4 it goes from 8.8 to 6.16.
            ringA.localScale = Vector3.one * def.radius * 2.2f * (1f - life * 0.3f);
            // This turns the core to face the main camera each frame and is skipped when there is
            // no main camera.
            if (Camera.main) core.rotation = Quaternion.LookRotation(core.position - Camera.main.transform.position);
            // The core pulses between 1.3 and 1.9, which replaces the 2.2 it was given in Build.
            core.localScale = Vector3.one * (1.6f + Mathf.Sin(t * 12) * 0.3f);
            VFX.Motes(transform.position, Defs.KeyColor(Key.Tide), def.radius, 2, -0.5f);
            foreach (var e in EnemyBase.All)
            {
                if (e == null || e.Health.IsDead) continue;
                Vector3 d = transform.position - e.transform.position;
                float dist = d.magnitude;
                // Enemies are pulled out to 1.6 times the radius, which is wider than the visual
                // rings.
                if (dist > def.radius * 1.6f) continue;
                // The force drops linearly from full at the centre to half at the pull edge, and
                // bosses feel only 15% of it. For example, with force 10, radius 5 and distance 4,
                // the edge is at 8, so f = 10 * (1 - 0.5 * 0.5) = 7.5.
                float f = def.force * (e.Def.boss ? 0.15f : 1f) * (1f - dist / (def.radius * 1.6f) * 0.5f);
                // Enemies inside the base radius also get an upward push of 2.5, which lifts them
                // as they near the centre.
                e.Pull(d.normalized * f + Vector3.up * (dist < def.radius ? 2.5f : 0));
                // The status is refreshed every frame with 1.2 seconds of duration, so it lasts a
                // little after an enemy leaves the pull zone.
                e.Health.AddStatus("Undertow", 1.2f, Game.Player ? Game.Player.gameObject : null);
            }
            if (t >= def.duration) Implode();
        }

        private void Implode()
        {
            // The damage is def.damage scaled by the power given at Spawn. It is credited to the
            // player object when one exists, and to null otherwise.
            Harmonics.Detonate(transform.position, def.radius, def.damage * power, Key.Tide,
                Game.Player ? Game.Player.gameObject : null);
            AudioManager.Play("tide", transform.position, 1f, 0.7f);
            Destroy(gameObject);
        }
    }
}
