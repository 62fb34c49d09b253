/*
 * Builds visual effects from code and hands them out through static calls. Init creates a
 * persistent root with five shared world-space particle systems and fixed pools of tracer lines,
 * point lights and ring quads. Each public method either emits single particles by hand into those
 * systems or takes a pooled object, places it, and gives it to its Fader to play out. Before Init
 * runs, the particle calls do nothing because of Emit's null check, and the pooled calls return
 * early on their empty queues. The pools cycle round-robin: the front object is reused and put
 * straight back at the end, so when every object is in use the oldest effect gets restarted.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Talsaro
{
    /// Code-built particle systems and pooled effect objects.
    public static class VFX
    {
        /// <summary>
        /// These five systems are shared by every effect and differ only in material, blend and
        /// over-lifetime curves. Colour, size, speed and lifetime are set per particle in Emit.
        /// </summary>
        private static ParticleSystem sparks, glow, smoke, stars, flakes;
        private static Transform root;
        private static readonly Queue<LineRenderer> tracers = new Queue<LineRenderer>();
        private static readonly Queue<Light> lights = new Queue<Light>();
        private static readonly Queue<GameObject> rings = new Queue<GameObject>();

        public static void Init()
        {
            // The root check lets Init be called more than once without making duplicate systems
            // or pools.
            if (root != null) return;
            root = new GameObject("VFX").transform;
            // The root is kept across scene loads, so the systems and pooled children stay alive
            // as well.
            Object.DontDestroyOnLoad(root.gameObject);
            sparks = MakeSystem("Sparks", Mats.Glow(Color.white, 1f, "streak"), true, 0.5f,
                ParticleSystemRenderMode.Stretch);
            glow = MakeSystem("Glow", Mats.Glow(Color.white, 1f, "soft"), true, 0f, ParticleSystemRenderMode.Billboard);
            stars = MakeSystem("Stars", Mats.Glow(Color.white, 1f, "star"), true, 0f, ParticleSystemRenderMode.Billboard);
            var sm = Mats.Glow(Color.white, 1f, "smoke");
            // The smoke material's _Src and _Dst floats are set to standard alpha blending
            // (SrcAlpha, OneMinusSrcAlpha), and the flake material below gets the same change.
            sm.SetFloat("_Src", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            sm.SetFloat("_Dst", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            smoke = MakeSystem("Smoke", sm, false, 0f, ParticleSystemRenderMode.Billboard);
            var fm = Mats.Glow(Color.white, 1f, "flake");
            fm.SetFloat("_Src", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            fm.SetFloat("_Dst", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            flakes = MakeSystem("Flakes", fm, false, 0f, ParticleSystemRenderMode.Billboard);
            // The pool sizes are fixed here at 24 tracers, 8 lights and 16 rings. Together they
            // cap how many of each effect can show at once.
            for (int i = 0; i < 24; i++) tracers.Enqueue(MakeTracer());
            for (int i = 0; i < 8; i++) lights.Enqueue(MakeLight());
            for (int i = 0; i < 16; i++) rings.Enqueue(MakeRing());
        }

        private static ParticleSystem MakeSystem(string name, Material mat, bool additive, float stretch,
            ParticleSystemRenderMode mode)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root);
            var ps = go.AddComponent<ParticleSystem>();
            // The system is cleared, and emission and shape are turned off, so particles appear
            // only through explicit Emit calls and never on their own.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false; main.playOnAwake = false; main.maxParticles = 3000;
            // World simulation space keeps emitted particles where they were spawned and
            // independent of the root's transform.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = 1f; main.startSpeed = 0f; main.gravityModifier = 0f;
            var em = ps.emission; em.enabled = false;
            var sh = ps.shape; sh.enabled = false;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            // Alpha fades from 1 to a mid value at 40% of life, then to 0. That mid value is 0.8
            // for additive systems and 0.6 for smoke and flakes.
            var g = new Gradient
            {
                colorKeys = new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                alphaKeys = new[]
                {
                    new GradientAlphaKey(1, 0), new GradientAlphaKey(additive ? 0.8f : 0.6f, 0.4f),
                    new GradientAlphaKey(0, 1)
                }
            };
            col.color = g;
            var so = ps.sizeOverLifetime;
            so.enabled = true;
            // Additive systems shrink from full size to 20% with easing. Smoke and flakes grow
            // linearly from 0.6 to 1.6 times their start size.
            so.size = new ParticleSystem.MinMaxCurve(1,
                additive ? AnimationCurve.EaseInOut(0, 1, 1, 0.2f) : AnimationCurve.Linear(0, 0.6f, 1, 1.6f));
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = mode;
            if (mode == ParticleSystemRenderMode.Stretch)
            {
                r.velocityScale = 0.05f;
                r.lengthScale = 2.5f;
            }
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            ps.Play();
            return ps;
        }

        private static LineRenderer MakeTracer()
        {
            var go = new GameObject("Tracer");
            go.transform.SetParent(root);
            var lr = go.AddComponent<LineRenderer>();
            lr.positionCount = 2;
            lr.sharedMaterial = Mats.Glow(Color.white, 1f, "streak");
            lr.textureMode = LineTextureMode.Stretch;
            lr.numCapVertices = 0;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // View alignment keeps the two-point line facing the camera from any angle.
            lr.alignment = LineAlignment.View;
            go.AddComponent<Fader>();
            // Pooled objects start inactive and are switched on when they are dequeued for an
            // effect.
            go.SetActive(false);
            return lr;
        }

        private static Light MakeLight()
        {
            var go = new GameObject("FlashLight");
            go.transform.SetParent(root);
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.shadows = LightShadows.None;
            go.AddComponent<Fader>();
            go.SetActive(false);
            return l;
        }

        private static GameObject MakeRing()
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Object.Destroy(go.GetComponent<Collider>());
            go.name = "Ring";
            go.transform.SetParent(root);
            var r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = Mats.Glow(Color.white, 1f, "ring");
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.AddComponent<Fader>();
            go.SetActive(false);
            return go;
        }

        private static void Emit(ParticleSystem ps, Vector3 pos, Vector3 vel, Color c, float size, float life)
        {
            if (ps == null) return;
            var e = new ParticleSystem.EmitParams
            {
                position = pos, velocity = vel, startColor = c, startSize = size, startLifetime = life,
                applyShapeToPosition = false
            };
            ps.Emit(e, 1);
        }

        public static void Impact(Vector3 pos, Vector3 normal, Color c, int count = 8, float speed = 9f)
        {
            // The particle count scales with the density setting but never drops below 1. For
            // example, 8 at density 0.5 gives 4, and density 0 still gives 1.
            count = Mathf.Max(1, Mathf.RoundToInt(count * GameSettings.ParticleDensity));
            for (int i = 0; i < count; i++)
                Emit(sparks, pos, (normal + Random.insideUnitSphere * 0.8f).normalized *
                    Random.Range(speed * 0.4f, speed), c * 3f, Random.Range(0.05f, 0.12f), Random.Range(0.15f, 0.35f));
            Emit(glow, pos, Vector3.zero, c * 2f, 0.9f, 0.12f);
        }

        public static void Blood(Vector3 pos, Vector3 dir, Color c)
        {
            // Blood has no minimum count, so at density 0.04 or below the rounded count is 0 and
            // nothing is emitted. It also adds an upward push of 2 to each particle.
            for (int i = 0; i < Mathf.RoundToInt(10f * GameSettings.ParticleDensity); i++)
                Emit(stars, pos, (dir + Random.insideUnitSphere).normalized * Random.Range(2f, 6f) +
                    Vector3.up * 2f, c * 2.5f, Random.Range(0.08f, 0.2f), Random.Range(0.3f, 0.7f));
        }

        public static void Burst(Vector3 pos, Color c, float radius, int count)
        {
            // Burst keeps at least 4 particles whatever the density setting.
            count = Mathf.Max(4, Mathf.RoundToInt(count * GameSettings.ParticleDensity));
            for (int i = 0; i < count; i++)
                Emit(stars, pos, Random.onUnitSphere * radius * Random.Range(1.5f, 3f), c * 3f,
                    Random.Range(0.12f, 0.35f), Random.Range(0.4f, 0.9f));
            Emit(glow, pos, Vector3.zero, c * 3f, radius * 2.2f, 0.25f);
            Ring(pos, c, radius, 0.35f, true);
            Flash(pos, c, radius * 3f, 0.25f, 6f);
        }

        public static void Muzzle(Vector3 pos, Vector3 dir, Color c, float size = 1f)
        {
            Emit(glow, pos, dir * 2f, c * 4f, 0.7f * size, 0.06f);
            Emit(stars, pos, dir * 1f, c * 3f, 0.5f * size, 0.05f);
            for (int i = 0; i < 4; i++)
                Emit(sparks, pos, (dir + Random.insideUnitSphere * 0.3f) * Random.Range(6, 14), c * 2f,
                    0.05f, 0.1f);
            // The smoke puff starts 0.2 units along dir and uses a fixed pale grey at 25% alpha
            // instead of the effect colour.
            Emit(smoke, pos + dir * 0.2f, dir * 0.8f + Vector3.up * 0.3f,
                new Color(0.7f, 0.75f, 0.85f, 0.25f), 0.35f * size, 0.6f);
            Flash(pos, c, 8f * size, 0.06f, 4f);
        }

        public static void Tracer(Vector3 a, Vector3 b, Color c, float width = 0.05f, float life = 0.07f)
        {
            if (tracers.Count == 0) return;
            var lr = tracers.Dequeue();
            // The object taken is put straight back at the end of the queue, so it stays pooled
            // while it plays.
            tracers.Enqueue(lr);
            lr.gameObject.SetActive(true);
            lr.SetPosition(0, a);
            lr.SetPosition(1, b);
            // The line widens from 40% of width at a to full width at b, and it is brighter at b.
            lr.startWidth = width * 0.4f;
            lr.endWidth = width;
            lr.startColor = c * 2f;
            lr.endColor = c * 4f;
            lr.GetComponent<Fader>().Begin(life, Fader.Mode.Line, 1f);
        }

        public static void Flash(Vector3 pos, Color c, float range, float life, float intensity)
        {
            if (lights.Count == 0) return;
            var l = lights.Dequeue();
            lights.Enqueue(l);
            l.gameObject.SetActive(true);
            l.transform.position = pos;
            l.color = c;
            l.range = range;
            l.intensity = intensity;
            l.GetComponent<Fader>().Begin(life, Fader.Mode.Light, 1f);
        }

        public static void Ring(Vector3 pos, Color c, float radius, float life, bool flat = true)
        {
            if (rings.Count == 0) return;
            var go = rings.Dequeue();
            rings.Enqueue(go);
            go.SetActive(true);
            // Flat rings are lifted 0.05 units and lie horizontal. Upright rings take the main
            // camera's forward direction, or world forward when there is no camera.
            go.transform.position = pos + (flat ? Vector3.up * 0.05f : Vector3.zero);
            go.transform.rotation = flat ? Quaternion.Euler(90, 0, 0) :
                Quaternion.LookRotation(Camera.main ? Camera.main.transform.forward : Vector3.forward);
            var f = go.GetComponent<Fader>();
            // The colour is set on the Fader before Begin, since Begin itself is given only life,
            // mode and a size value.
            f.color = c * 3f;
            f.Begin(life, Fader.Mode.Ring, radius * 2.2f);
        }

        public static void HarmonicFlash(Vector3 pos, Color c, float radius)
        {
            // The radius is raised to at least 1.5 and the ring is drawn upright, facing the
            // camera, rather than flat.
            Ring(pos, c, Mathf.Max(1.5f, radius), 0.4f, false);
            Emit(glow, pos, Vector3.zero, c * 4f, 2.5f, 0.2f);
        }

        public static void Smoke(Vector3 pos, Color c, float size, int n = 6)
        {
            for (int i = 0; i < n; i++)
                Emit(smoke, pos + Random.insideUnitSphere * size * 0.3f, Random.insideUnitSphere * 0.6f +
                    Vector3.up * 0.5f, c, size * Random.Range(0.6f, 1.2f), Random.Range(0.8f, 1.6f));
        }

        public static void Hush(Vector3 pos, float radius, int n)
        {
            for (int i = 0; i < n; i++)
            {
                // Flakes start at random spots in a square of side 2*radius, 2 to 9 units above
                // pos, then sink slowly for 5 to 9 seconds.
                Vector3 p = pos + new Vector3(Random.Range(-radius, radius), Random.Range(2f, 9f),
                    Random.Range(-radius, radius));
                Emit(flakes, p, new Vector3(Random.Range(-0.3f, 0.3f), -Random.Range(0.4f, 0.9f),
                        Random.Range(-0.3f, 0.3f)), new Color(0.75f, 0.74f, 0.8f, 0.7f),
                    Random.Range(0.06f, 0.14f), Random.Range(5f, 9f));
            }
        }

        /// Upward-drifting glowing motes.
        public static void Motes(Vector3 pos, Color c, float radius, int n, float rise = 0.5f)
        {
            // The vertical speed falls between 30% and 100% of rise. A negative rise, as
            // UndertowWell passes, makes the motes sink instead of drift up.
            for (int i = 0; i < n; i++)
                Emit(glow, pos + Random.insideUnitSphere * radius, Vector3.up * Random.Range(rise * 0.3f,
                        rise) + Random.insideUnitSphere * 0.2f, c * 1.5f, Random.Range(0.06f, 0.16f),
                    Random.Range(2f, 4f));
        }

        /// A single faint moving light mote for trails.
        public static void Trail(Vector3 pos, Color c, float size)
        {
            Emit(glow, pos, Random.insideUnitSphere * 0.3f, c * 2f, size, 0.25f);
        }

        /// Registered handler that draws world-space floating text.
        public static System.Action<Vector3, string, Color, float> FloatTextHandler;
        /// <summary>
        /// With no handler registered, the call does nothing and no text is drawn.
        /// </summary>
        public static void FloatText(Vector3 pos, string text, Color c, float scale = 1f)
        {
            FloatTextHandler?.Invoke(pos, text, c, scale);
        }
    }
}
