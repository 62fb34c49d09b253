using UnityEngine;

namespace Talsaro
{
    /// <summary>Continuous atmospheric particles (hush shimmer, dust motes, souls).</summary>
    public class AmbientEmitter : MonoBehaviour
    {
        public enum Kind { Hush, Motes, Rising }
        public Kind kind;
        public Color color = Color.white;
        public float radius = 10f;
        public float rate = 10f;
        float acc;
        void Update()
        {
            // only emit near the camera
            var cam = Camera.main;
            if (!cam) return;
            // While out of range nothing accumulates, so no burst builds up.
            if (Vector3.Distance(cam.transform.position, transform.position) > radius + 60f) return;
            // The fractional remainder carries over. At rate 10 and 60 fps each frame adds about
            // 0.17, so one particle comes out every 6 frames.
            acc += rate * Time.deltaTime * GameSettings.ParticleDensity;
            int n = (int)acc; acc -= n;
            for (int i = 0; i < n; i++)
            {
                switch (kind)
                {
                    case Kind.Hush: VFX.Hush(transform.position, radius, 1); break;
                    case Kind.Motes:
                        // Spawn spots fill a square of half-width radius, not a circle.
                        VFX.Motes(transform.position + new Vector3(Random.Range(-radius, radius), Random.Range(0f, 5f), Random.Range(-radius, radius)),
                                  color, 0.5f, 1, 0.4f);
                        break;
                    case Kind.Rising:
                        VFX.Motes(transform.position + new Vector3(Random.Range(-radius, radius), 0.3f, Random.Range(-radius, radius)),
                                  color, 0.3f, 1, 6f);
                        break;
                }
            }
        }
    }

    public class Billboard : MonoBehaviour
    {
        public bool yOnly;
        void LateUpdate()
        {
            var cam = Camera.main; if (!cam) return;
            Vector3 to = transform.position - cam.transform.position;
            if (yOnly) to.y = 0;
            // Skips a zero look vector, which happens when the camera sits on the object or, with
            // yOnly, directly above it.
            if (to.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(to);
        }
    }

    /// <summary>Wall that can be blown apart by any weapon to reveal a secret.</summary>
    public class BreakableWall : MonoBehaviour, IShootable
    {
        public int hits = 4;
        public GameObject solid;
        public void OnShot(DamageInfo info)
        {
            // Melee and shotgun hits count double. The default 4 takes two of those or four other
            // hits. hits may go below zero; hits that land after the break, in the same frame as
            // the ones that broke it, do nothing.
            if (hits <= 0) return;
            hits -= info.family == "melee" || info.family == "shotgun" ? 2 : 1;
            VFX.Impact(info.point, -info.dir, new Color(0.9f, 0.85f, 0.7f), 10, 6f);
            AudioManager.Play("porcelain", transform.position, 0.8f, 0.6f);
            if (hits > 0) return;
            VFX.Smoke(transform.position, new Color(0.8f, 0.75f, 0.65f, 0.5f), 2.5f, 14);
            VFX.Burst(transform.position, new Color(1f, 0.85f, 0.5f), 2f, 30);
            AudioManager.Play("explode", transform.position, 0.8f, 0.8f);
            Events.RaiseToast("A secret passage!");
            // The counter is skipped when no game state exists. The toast and flag still fire.
            Game.State?.AddCounter("secrets", 1);
            Events.RaiseFlag("secret_found");
            if (solid) Destroy(solid);
            Destroy(gameObject);
        }
    }

    /// <summary>Floats/bobs relics and souls.</summary>
    public class Drifter : MonoBehaviour
    {
        public float amplitude = 1f, speed = 0.25f, spin = 2f;
        Vector3 basePos; float seed;
        /// <summary>
        /// basePos is fixed at Start, so later moves by other code are overwritten each frame. The
        /// random seed keeps drifters out of sync.
        /// </summary>
        void Start() { basePos = transform.position; seed = Random.value * 100f; }
        void Update()
        {
            transform.position = basePos + new Vector3(Mathf.Sin(Time.time * speed * 0.7f + seed) * 0.3f,
                                                       Mathf.Sin(Time.time * speed + seed) * amplitude, 0);
            // spin is in degrees per second about the world Y axis.
            transform.Rotate(0, spin * Time.deltaTime, 0, Space.World);
        }
    }
}
