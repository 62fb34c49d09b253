/*
 * A talkable character. Setup builds its model or a primitive fallback, a collider, and an
 * Interactable that starts its dialogue. Each frame it stays still while it is the active speaker,
 * and it turns toward a player within 5 units, waving once on approach. Otherwise it walks its
 * optional route point to point with pauses, playing idle animations and occasional gestures.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Talsaro
{
    public class Npc : MonoBehaviour
    {
        public static readonly List<Npc> All = new();
        public string id;
        public string displayName;
        public string dialogue;
        public float Height { get; private set; } = 1.8f;
        float speed = 1.3f;
        ClipAnimator anim;
        Transform vis;
        Vector3 home;
        Vector3[] route;
        int routeIdx;
        float waitT;
        string idle;
        float gestureT = 6f;
        bool playerNear;
        /// <summary>
        /// Starts at zero, so the first approach waves if the model has the clip; later waves wait
        /// 40 seconds.
        /// </summary>
        float greetCooldown;

        void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        void OnDisable() => All.Remove(this);

        public void Setup(string id, string name, string model, float height, string dialogue, string idleAnim)
        {
            this.id = id; displayName = name; this.dialogue = dialogue; idle = idleAnim;
            Height = height; home = transform.position;
            vis = new GameObject("Visual").transform;
            vis.SetParent(transform, false);
            var go = ModelLib.Spawn(model, vis, height);
            if (go != null)
            {
                var clips = ModelLib.Clips(model);
                // ClipAnimator is only added when the model has clips; otherwise anim stays null
                // and every animation call is skipped.
                if (clips.Length > 0)
                {
                    var animator = go.GetComponentInChildren<Animator>() ?? go.AddComponent<Animator>();
                    anim = animator.gameObject.AddComponent<ClipAnimator>();
                    anim.Init(clips);
                    anim.Play(idle, 0.15f);
                }
            }
            else // fallback cultist
            {
                var mRobe = Mats.Lit(new Color(.35f, .08f, .1f), 0, .35f);
                ModelLib.Prim(PrimitiveType.Capsule, vis, Vector3.up * .95f, new Vector3(.6f, .95f, .5f), mRobe, null, false);
                ModelLib.Prim(PrimitiveType.Sphere, vis, Vector3.up * 1.75f, Vector3.one * .3f, Mats.Lit(new Color(.45f, .3f, .22f), 0, .4f), null, false);
            }
            var c = gameObject.AddComponent<CapsuleCollider>();
            c.height = height; c.center = Vector3.up * height * .5f; c.radius = .4f;
            // The interaction radius of 3 units lies inside the 5-unit range where the NPC turns
            // toward the player.
            Interactable.Add(gameObject, "Talk to " + name, _ => Talk(), 3f);
        }

        public void SetRoute(params Vector3[] pts) => route = pts;

        void Talk()
        {
            if (Game.Player) transform.rotation = Quaternion.LookRotation(Flat(Game.Player.transform.position - transform.position));
            anim?.Play("talk", 0.2f);
            Events.RaiseTalked(id);
            if (!string.IsNullOrEmpty(dialogue)) Dialogue.Start(dialogue, displayName, this);
        }

        /// <summary>
        /// Drops the vertical part so rotations stay upright; a near-zero vector becomes forward
        /// because LookRotation needs a direction.
        /// </summary>
        static Vector3 Flat(Vector3 v) { v.y = 0; return v.sqrMagnitude < .001f ? Vector3.forward : v; }

        void Idle()
        {
            // Busy animations are left alone. Otherwise a gesture fires every 9 to 18 seconds,
            // flourish 60 percent of the time when present, and PlayOnce returns to idle
            // afterwards.
            if (anim == null || anim.Busy) return;
            gestureT -= Time.deltaTime;
            if (gestureT <= 0)
            {
                gestureT = UnityEngine.Random.Range(9f, 18f);
                string g = anim.Has("flourish") && UnityEngine.Random.value < .6f ? "flourish" : "talk";
                if (anim.Has(g)) { anim.PlayOnce(g, idle, .3f); return; }
            }
            anim.Play(idle, .3f);
        }

        void Update()
        {
            if (Dialogue.Active && Dialogue.Speaker == this) return;
            greetCooldown -= Time.deltaTime;
            var p = Game.Player;
            // 25 is 5 squared, so near means within 5 units.
            bool near = p != null && (p.transform.position - transform.position).sqrMagnitude < 25f;
            if (near)
            {
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(Flat(p.transform.position - transform.position)), Time.deltaTime * 3f);
                // Because of playerNear, the wave plays only on the frame the player enters range.
                if (!playerNear && greetCooldown <= 0 && anim != null && anim.Has("wave"))
                { anim.PlayOnce("wave", idle, .25f); greetCooldown = 40f; }
                playerNear = true;
                if (anim != null && !anim.Busy) anim.Play(idle, .3f);
                return;
            }
            playerNear = false;
            if (route == null || route.Length == 0) { Idle(); return; }
            if (waitT > 0) { waitT -= Time.deltaTime; Idle(); return; }
            var to = Flat(route[routeIdx] - transform.position);
            // Within 0.3 units of a point the NPC targets the next one, wrapping to the first, and
            // idles for 3 to 8 seconds.
            if (to.magnitude < .3f) { routeIdx = (routeIdx + 1) % route.Length; waitT = UnityEngine.Random.Range(3f, 8f); }
            else
            {
                // Moves only horizontally at 1.3 units per second; height is never adjusted.
                transform.position += to.normalized * speed * Time.deltaTime;
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(to), Time.deltaTime * 4f);
                anim?.Play("walk", 0.3f);
            }
        }
    }
}
