/*
 * A shootable bell that registers itself in a static list. Shooting or ringing it swings it, plays
 * a pitched toll and brightens its glow. Bells in the "boss" group work together: once every one
 * is rung while a boss is active, the boss song breaks and the whole group resets twelve seconds
 * later.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Talsaro
{
    public class HymnBell : MonoBehaviour, IShootable
    {
        /// <summary>
        /// Filled by Create and emptied by OnDestroy; Ring and ResetAll scan it.
        /// </summary>
        public static readonly List<HymnBell> All = new();
        public int index;
        public string group = "boss";
        public bool rung;
        public float pitch = 1f;
        Material glow;
        Transform swing;
        float swingT;
        public Action<HymnBell> OnRung;

        public static HymnBell Create(Transform parent, Vector3 pos, int index, string group, float pitch)
        {
            var g = new GameObject("HymnBell_" + group + index);
            g.transform.SetParent(parent, false); g.transform.localPosition = pos;
            var b = g.AddComponent<HymnBell>();
            b.index = index; b.group = group; b.pitch = pitch;
            b.Build();
            All.Add(b);
            return b;
        }

        void Build()
        {
            var mBrass = Mats.Lit(new Color(.9f, .7f, .32f), 1, 0.65f);
            var mIron = Mats.Lit(new Color(.12f, .1f, .1f), .6f, .4f);
            // frame
            ModelLib.Prim(PrimitiveType.Cube, transform, new Vector3(-.9f, 1.4f, 0), new Vector3(.15f, 2.8f, .15f), mIron);
            ModelLib.Prim(PrimitiveType.Cube, transform, new Vector3(.9f, 1.4f, 0), new Vector3(.15f, 2.8f, .15f), mIron);
            ModelLib.Prim(PrimitiveType.Cube, transform, new Vector3(0, 2.8f, 0), new Vector3(2f, .18f, .2f), mIron);
            // The bell parts hang from this pivot so Update can rock them while the frame stays
            // still.
            swing = new GameObject("Swing").transform;
            swing.SetParent(transform, false); swing.localPosition = new Vector3(0, 2.7f, 0);
            ModelLib.Prim(PrimitiveType.Cylinder, swing, new Vector3(0, -.75f, 0), new Vector3(1f, .55f, 1f), mBrass);
            ModelLib.Prim(PrimitiveType.Sphere, swing, new Vector3(0, -.25f, 0), new Vector3(.75f, .5f, .75f), mBrass);
            ModelLib.Prim(PrimitiveType.Cylinder, swing, new Vector3(0, -1.25f, 0), new Vector3(1.25f, .06f, 1.25f), mBrass, null, false);
            glow = Mats.Glow(new Color(1f, .8f, .4f), .2f);
            ModelLib.Prim(PrimitiveType.Quad, swing, new Vector3(0, -.7f, 0), Vector3.one * 3.2f, glow, null, false).AddComponent<Billboard>();
        }

        public void OnShot(DamageInfo info) => Ring();

        public void Ring()
        {
            // A bell that is already rung only gets a smaller swing; no sound, effect or OnRung
            // fires again.
            if (rung) { swingT = .4f; return; }
            rung = true;
            swingT = 1;
            AudioManager.Play("hymnlock", transform.position + Vector3.up * 2, 1f, pitch);
            VFX.Ring(transform.position + Vector3.up * 2, new Color(1, .8f, .4f), 3f, .6f);
            glow.SetColor("_Color", new Color(1, .8f, .4f) * 2.5f);
            OnRung?.Invoke(this);
            if (group == "boss")
            {
                bool all = true;
                foreach (var b in All) if (b.group == "boss" && !b.rung) all = false;
                // With no active boss the bells stay rung. The reset is scheduled on this bell,
                // the last one rung.
                if (all && Game.ActiveBoss != null) { Game.ActiveBoss.BreakSong(); Invoke(nameof(ResetBossBells), 12f); }
            }
        }

        void ResetBossBells() => ResetAll();
        public static void ResetAll()
        {
            foreach (var b in All)
                if (b && b.group == "boss") { b.rung = false; b.glow.SetColor("_Color", new Color(1, .8f, .4f) * .2f); }
        }

        void Update()
        {
            if (swingT > 0)
            {
                // swingT falls by 0.6 per second, so a full ring rocks for about 1.7 seconds with
                // up to 22 degrees of tilt.
                swingT = Mathf.MoveTowards(swingT, 0, Time.deltaTime * .6f);
                swing.localRotation = Quaternion.Euler(Mathf.Sin(Time.time * 9) * 22 * swingT, 0, 0);
            }
            if (rung && group == "boss")
                glow.SetColor("_Color", new Color(1, .8f, .4f) * (1.5f + Mathf.Sin(Time.time * 6) * .8f));
        }
        void OnDestroy() => All.Remove(this);
    }
}
