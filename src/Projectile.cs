/*
 * Runs pooled projectiles. Spawn reuses a queued instance or builds a new quad, resets every
 * per-shot field and adds it to Live, and Recycle reverses that. Each frame, Update steers,
 * applies gravity, then sphere-casts along the frame's movement against layers chosen by team. A
 * hit then damages a Damageable, notifies an IShootable, passes through, or ends the shot with an
 * optional explosion. A parried enemy shot has its DamageInfo rewritten to the player team, so
 * later casts and its explosion follow player rules.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Talsaro
{
    /// <summary>Pooled flying thing. Sphere-casts each frame so nothing ever tunnels.
    /// Enemy shots can be reflected by the player's parry window.</summary>
    public class Projectile : MonoBehaviour
    {
        public DamageInfo info;
        public Vector3 velocity;
        public float radius = 0.3f;
        public float life = 4f;
        public float gravity;
        public float homing;
        public int pierce;
        public Transform homingTarget;
        public Color color;
        public bool parryable = true;
        public bool reflected;
        public float explodeRadius;

        static readonly Queue<Projectile> pool = new();
        public static readonly List<Projectile> Live = new();
        readonly HashSet<Damageable> hitAlready = new();
        Renderer rend;
        static Transform poolRoot;

        public static Projectile Spawn(Vector3 pos, Vector3 vel, DamageInfo info, float radius, Color color,
            int pierce = 0, float gravity = 0, float life = 4f, float size = 0.5f, string sprite = "soft", float explode = 0f)
        {
            // Instances are reused, so every field a shot depends on is set here. Homing is
            // cleared, so callers enable it after Spawn returns.
            var p = pool.Count > 0 ? pool.Dequeue() : Create();
            p.transform.position = pos;
            p.velocity = vel;
            p.info = info;
            p.radius = radius;
            p.color = color;
            p.pierce = pierce;
            p.gravity = gravity;
            p.life = life;
            p.homing = 0;
            p.homingTarget = null;
            p.reflected = false;
            // Only enemy-team shots can be parried.
            p.parryable = info.team == Team.Enemy;
            p.explodeRadius = explode;
            p.hitAlready.Clear();
            p.transform.localScale = Vector3.one * size;
            var m = p.rend.material;
            m.SetColor("_Color", color * 3.5f);
            var tex = Mats.Tex(sprite);
            if (tex) m.SetTexture("_MainTex", tex);
            p.gameObject.SetActive(true);
            Live.Add(p);
            return p;
        }

        static Projectile Create()
        {
            if (poolRoot == null)
            {
                poolRoot = new GameObject("Projectiles").transform;
                DontDestroyOnLoad(poolRoot.gameObject);
            }
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The quad loses its collider so no projectile cast can hit another projectile. The
            // child light takes its colour from color every frame.
            Destroy(go.GetComponent<Collider>());
            go.name = "Projectile";
            go.transform.SetParent(poolRoot);
            var p = go.AddComponent<Projectile>();
            p.rend = go.GetComponent<MeshRenderer>();
            p.rend.material = Mats.Glow(Color.white);
            p.rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var l = new GameObject("l").AddComponent<Light>();
            l.transform.SetParent(go.transform, false);
            l.type = LightType.Point;
            l.range = 5;
            l.intensity = 2;
            l.shadows = LightShadows.None;
            return p;
        }

        void Recycle()
        {
            Live.Remove(this);
            gameObject.SetActive(false);
            pool.Enqueue(this);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            life -= dt;
            // Running out of life still explodes an explosive shot at its current position before
            // recycling.
            if (life <= 0) { if (explodeRadius > 0) Explode(transform.position); Recycle(); return; }

            if (homingTarget != null && homing > 0)
            {
                Vector3 want = (homingTarget.position + Vector3.up * 1.1f - transform.position).normalized * velocity.magnitude;
                // Turns velocity toward a point 1.1 above the target by at most homing radians per
                // second, keeping its speed.
                velocity = Vector3.RotateTowards(velocity, want, homing * dt, 0);
            }
            velocity += Vector3.down * gravity * dt;

            Vector3 step = velocity * dt;
            var cam = Camera.main;
            if (cam) transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position);
            GetComponentInChildren<Light>().color = color;

            // Player shots test the Enemy layer and enemy shots test the Player layer. Both
            // collide with Default geometry.
            int mask = info.team == Team.Player ? LayerMask.GetMask("Default", "Enemy") : LayerMask.GetMask("Default", "Player");
            if (Physics.SphereCast(transform.position, radius, step.normalized, out var hit, step.magnitude, mask, QueryTriggerInteraction.Ignore))
            {
                var d = hit.collider.GetComponentInParent<Damageable>();
                if (d != null && d.team != info.team && !hitAlready.Contains(d))
                {
                    // Parry: a successful parry turns enemy shots around, boosted and homing on the nearest enemy.
                    if (d.team == Team.Player && parryable && !reflected && Game.Player != null && Game.Player.Combat.TryParry(info.source, transform.position))
                    {
                        // A parried shot switches to the player team, deals 2.5× damage (10
                        // becomes 25) and counts as a spell. It homes on the nearest enemy within
                        // 40 units and does not move this frame.
                        reflected = true;
                        info.team = Team.Player;
                        info.amount *= 2.5f;
                        info.source = Game.Player.gameObject;
                        info.family = "spell";
                        velocity = (info.source && hit.collider ? velocity * -1.3f : -velocity);
                        var nearest = EnemyBase.Nearest(transform.position, 40f);
                        if (nearest) { homingTarget = nearest.transform; homing = 8f; }
                        color = new Color(1f, 0.85f, 0.4f);
                        rend.material.SetColor("_Color", color * 4f);
                        return;
                    }
                    // While the player is invulnerable, enemy shots pass through without dealing
                    // damage or being used up.
                    if (d.team == Team.Player && Game.Player != null && Game.Player.Invulnerable) { transform.position += step; return; }
                    info.point = hit.point;
                    info.dir = velocity.normalized;
                    d.Apply(info);
                    // hitAlready keeps a piercing shot from striking the same target again in
                    // later frames.
                    hitAlready.Add(d);
                    VFX.Impact(hit.point, -velocity.normalized, color, 10, 9f);
                    // pierce counts extra targets: with pierce 1 the first hit continues and the
                    // second ends the shot.
                    if (pierce-- > 0) { transform.position += step; return; }
                }
                else if (d == null)
                {
                    VFX.Impact(hit.point, hit.normal, color, 8, 9f);
                    var s = hit.collider.GetComponentInParent<IShootable>();
                    s?.OnShot(info);
                }
                else { transform.position += step; return; }   // own team or already hit: pass through

                if (explodeRadius > 0) Explode(hit.point);
                Recycle();
                return;
            }
            transform.position += step;
        }

        void Explode(Vector3 at)
        {
            VFX.Burst(at, color, explodeRadius, 24);
            AudioManager.Play("explode", at, 0.7f, 1.2f);
            if (info.team == Team.Enemy && Game.Player != null)
            {
                float dd = Vector3.Distance(Game.Player.transform.position + Vector3.up, at);
                if (dd < explodeRadius && !Game.Player.Invulnerable)
                {
                    // Enemy explosions only ever hurt the player. Distance is measured from one
                    // unit above the player's feet, and damage falls to half at the edge.
                    var i = info; i.amount *= 1f - dd / explodeRadius * 0.5f;
                    Game.Player.Health.Apply(i);
                }
            }
            else if (info.team == Team.Player) Harmonics.Detonate(at, explodeRadius, info.amount * 0.6f, info.key, info.source);
        }
    }
}
