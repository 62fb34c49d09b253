/*
 * Runs a one-shot ambush. Once the player comes within radius of a ground-snapped centre, it
 * spawns every queued enemy around that centre. It then tracks those enemies until all are dead or
 * destroyed, and fires the clear callback once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Talsaro
{
    public class Encounter : MonoBehaviour
    {
        public string id;
        Vector3 center;
        float radius;
        (string, int)[] waves;
        int level;
        Action onClear;
        bool started, done;
        readonly List<EnemyBase> live = new();
        public bool Started => started;
        public bool Done => done;
        public Action OnStart;

        public void Setup(string id, Vector3 center, float radius, (string, int)[] spawns, int level, Action onClear)
        {
            this.id = id; this.radius = radius; waves = spawns; this.level = level; this.onClear = onClear;
            // Casts from 60 units above down to the world geometry; on a miss the given height is
            // kept.
            if (Physics.Raycast(center + Vector3.up * 60, Vector3.down, out var hit, 200f, CameraRig.WorldMask))
                center.y = hit.point.y;
            this.center = center;
            transform.position = center;
        }

        void Update()
        {
            if (done || Game.Player == null) return;
            if (!started)
            {
                if ((Game.Player.transform.position - center).sqrMagnitude < radius * radius) Begin();
                return;
            }
            // Destroyed or dead enemies are pruned each frame; if nothing spawned, the encounter
            // clears on the first frame after starting.
            live.RemoveAll(e => e == null || e.Health.IsDead);
            if (live.Count == 0) { done = true; onClear?.Invoke(); AudioManager.Play2D("quest", 0.5f); }
        }

        void Begin()
        {
            started = true;
            OnStart?.Invoke();
            int n = 0;
            foreach (var (id, count) in waves)
                for (int i = 0; i < count; i++)
                {
                    // Each spawn turns a further 137.5 degrees, so n = 2 sits at 275 degrees, at a
                    // random 35 to 70 percent of the radius.
                    float ang = n * 137.5f, r = UnityEngine.Random.Range(radius * 0.35f, radius * 0.7f);
                    var pos = center + Quaternion.Euler(0, ang, 0) * Vector3.forward * r;
                    if (Physics.Raycast(pos + Vector3.up * 40, Vector3.down, out var h, 100f, CameraRig.WorldMask)) pos = h.point;
                    var def = Defs.Enemies.TryGetValue(id, out var ed) ? ed : null;
                    float hover = def != null ? def.hover : 0;
                    // The loop variable id shadows the field, so this.id is what tags the enemy
                    // with the encounter; hovering enemy types are lifted by their hover value.
                    var e = EnemyFactory.Spawn(id, pos + Vector3.up * (0.3f + hover), level, transform.parent, this.id);
                    if (e != null)
                    {
                        VFX.Burst(pos + Vector3.up, Defs.Hex(e.Def.color), 1.2f, 18);
                        e.Alert();
                        live.Add(e);
                    }
                    n++;
                }
            AudioManager.Play("bell_toll", center, 0.8f, 0.8f);
        }
    }
}
