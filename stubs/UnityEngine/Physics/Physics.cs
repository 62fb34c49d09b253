// Stand-in for Unity's Physics scene queries: Raycast, SphereCast, Linecast and OverlapSphere against the live colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;

        // Every live collider, with the world box of each one that has kept still (checked once per frame) in flat
        // arrays for a quick first pass; the rest, new or moving, are in `moving` and are checked on every query.
        static readonly List<Collider> colliders = new List<Collider>();
        static readonly List<Collider> moving = new List<Collider>();
        static float[] boxes = new float[256 * 6];  // per collider: min xyz, max xyz
        static bool[] still = new bool[256];
        static int syncedFrame = -1;

        internal static void Register(Collider c)
        {
            if (c.registryIndex >= 0) return;
            int i = colliders.Count;
            if (i == still.Length)
            {
                Array.Resize(ref boxes, i * 12); Array.Resize(ref still, i * 2);
            }
            c.registryIndex = i;
            colliders.Add(c);
            still[i] = false;
            moving.Add(c);
        }

        internal static void Unregister(Collider c)
        {
            int i = c.registryIndex;
            if (i < 0 || i >= colliders.Count || !ReferenceEquals(colliders[i], c)) return;
            int last = colliders.Count - 1;
            var l = colliders[last];
            colliders[i] = l; l.registryIndex = i;
            Array.Copy(boxes, last * 6, boxes, i * 6, 6); still[i] = still[last];
            colliders.RemoveAt(last);
            c.registryIndex = -1;
        }

        internal static void MarkMoved(Collider c)
        {
            int i = c.registryIndex;
            if (i < 0 || !still[i]) return;
            still[i] = false;
            moving.Add(c);
        }

        /// <summary>Once per frame: re-reads every collider's pose and sorts them into still and moving.</summary>
        static void SyncFrame()
        {
            int frame = Time.frameCount;
            if (frame == syncedFrame) return;
            syncedFrame = frame;
            moving.Clear();
            for (int i = 0; i < colliders.Count; i++)
            {
                var c = colliders[i];
                c.Sync();
                if (c.IsStable)
                {
                    still[i] = true;
                    boxes[i * 6] = c.wmin.x; boxes[i * 6 + 1] = c.wmin.y; boxes[i * 6 + 2] = c.wmin.z;
                    boxes[i * 6 + 3] = c.wmax.x; boxes[i * 6 + 4] = c.wmax.y; boxes[i * 6 + 5] = c.wmax.z;
                }
                else { still[i] = false; moving.Add(c); }
            }
        }

        /// <summary>Whether a collider takes part in a query: enabled, on a layer in the mask, and not a trigger unless
        /// triggers are asked for (UseGlobal hits them, as queriesHitTriggers is true).</summary>
        static bool Candidate(Collider c, int mask, QueryTriggerInteraction q)
        {
            if (!c.enabled || c.IsDestroyed) return false;
            if (c.isTrigger && q == QueryTriggerInteraction.Ignore) return false;
            return (mask & (1 << c.gameObject.layer)) != 0;
        }

        [ThreadStatic] static List<Collider> found;

        /// <summary>Colliders whose world box, grown by `grow`, meets the ray o + d*t for t in [0, reach].</summary>
        static List<Collider> AlongRay(Vector3 o, Vector3 d, float reach, float grow)
        {
            SyncFrame();
            var list = found ??= new List<Collider>();
            list.Clear();
            var inv = Geo.Inverse(d);
            var g = new Vector3(grow, grow, grow);
            // Near-zero direction components become tiny instead, so the slabs never meet 0 * infinity.
            float ix = 1f / (Math.Abs(d.x) < 1e-20f ? 1e-20f : d.x), iy = 1f / (Math.Abs(d.y) < 1e-20f ? 1e-20f : d.y), iz = 1f / (Math.Abs(d.z) < 1e-20f ? 1e-20f : d.z);
            float ox = o.x, oy = o.y, oz = o.z;
            int n = colliders.Count;
            var b = boxes;
            for (int i = 0; i < n; i++)
            {
                if (!still[i]) continue;
                int j = i * 6;
                float t1 = (b[j] - grow - ox) * ix, t2 = (b[j + 3] + grow - ox) * ix;
                float lo = t1 < t2 ? t1 : t2, hi = t1 < t2 ? t2 : t1;
                t1 = (b[j + 1] - grow - oy) * iy; t2 = (b[j + 4] + grow - oy) * iy;
                float l2 = t1 < t2 ? t1 : t2, h2 = t1 < t2 ? t2 : t1;
                if (l2 > lo) lo = l2;
                if (h2 < hi) hi = h2;
                t1 = (b[j + 2] - grow - oz) * iz; t2 = (b[j + 5] + grow - oz) * iz;
                l2 = t1 < t2 ? t1 : t2; h2 = t1 < t2 ? t2 : t1;
                if (l2 > lo) lo = l2;
                if (h2 < hi) hi = h2;
                if (lo <= hi && hi >= 0f && lo <= reach) list.Add(colliders[i]);
            }
            for (int k = 0; k < moving.Count; k++)
            {
                var c = moving[k];
                if (c.registryIndex < 0 || still[c.registryIndex]) continue;
                c.Sync();
                if (Geo.RayAabb(o, inv, reach, c.wmin - g, c.wmax + g)) list.Add(c);
            }
            return list;
        }

        /// <summary>Colliders whose world box meets lo-hi.</summary>
        static List<Collider> InBox(Vector3 lo, Vector3 hi)
        {
            SyncFrame();
            var list = found ??= new List<Collider>();
            list.Clear();
            int n = colliders.Count;
            var b = boxes;
            for (int i = 0; i < n; i++)
            {
                int j = i * 6;
                if (still[i] && b[j] <= hi.x && b[j + 3] >= lo.x && b[j + 1] <= hi.y && b[j + 4] >= lo.y && b[j + 2] <= hi.z && b[j + 5] >= lo.z)
                    list.Add(colliders[i]);
            }
            for (int k = 0; k < moving.Count; k++)
            {
                var c = moving[k];
                if (c.registryIndex < 0 || still[c.registryIndex]) continue;
                c.Sync();
                if (c.AabbOverlaps(lo, hi)) list.Add(c);
            }
            return list;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
                                   int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
                                   int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
                                    QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var d = end - start;
            return Cast(start, d, d.magnitude, layerMask, queryTriggerInteraction, null, out _);
        }

        /// <summary>Nearest hit along the ray among colliders passing the mask (and filter, when given).</summary>
        internal static bool Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q,
                                  Func<Collider, bool> filter, out RaycastHit hitInfo)
        {
            hitInfo = default;
            float len = direction.magnitude;
            if (len < 1e-12f || !(maxDistance >= 0f)) return false;
            var d = direction / len;
            float best = maxDistance; Collider bestCol = null; Vector3 bestN = Vector3.up;
            var list = AlongRay(origin, d, float.IsInfinity(best) ? 1e9f : best, 0f);
            for (int i = 0; i < list.Count; i++)
            {
                var c = list[i];
                if (!Candidate(c, layerMask, q)) continue;
                if (filter != null && !filter(c)) continue;
                if (!c.gameObject.activeInHierarchy) continue;
                if (c.RaycastShape(origin, d, best, out float t, out var n) && t <= best) { best = t; bestCol = c; bestN = n; }
            }
            if (bestCol == null) return false;
            hitInfo = new RaycastHit { m_Collider = bestCol, point = origin + d * best, normal = bestN, distance = best };
            return true;
        }

        /// <summary>Sweeps a sphere; colliders it starts overlapping are not reported, as in Unity.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
                                      int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            float len = direction.magnitude;
            if (len < 1e-12f || !(maxDistance >= 0f)) return false;
            var d = direction / len;
            radius = Math.Max(radius, 0f);
            float best = maxDistance; Collider bestCol = null; Vector3 bestN = Vector3.up, bestP = Vector3.zero;
            var list = AlongRay(origin, d, float.IsInfinity(best) ? 1e9f : best, radius);
            for (int i = 0; i < list.Count; i++)
            {
                var c = list[i];
                if (!Candidate(c, layerMask, queryTriggerInteraction)) continue;
                if (!c.gameObject.activeInHierarchy) continue;
                float reach = float.IsInfinity(best) ? 1e9f : best;
                if (c.SweepShape(origin, radius, d, reach, out float t, out var p, out var n) && t <= best)
                { best = t; bestCol = c; bestN = n; bestP = p; }
            }
            if (bestCol == null) return false;
            hitInfo = new RaycastHit { m_Collider = bestCol, point = bestP, normal = bestN, distance = best };
            return true;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
                                               QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var result = new List<Collider>();
            var rr = new Vector3(radius, radius, radius);
            var list = InBox(position - rr, position + rr);
            for (int i = 0; i < list.Count; i++)
            {
                var c = list[i];
                if (!Candidate(c, layerMask, queryTriggerInteraction)) continue;
                if (!c.gameObject.activeInHierarchy) continue;
                if (c.OverlapShape(position, radius)) result.Add(c);
            }
            return result.ToArray();
        }

        /// <summary>World pieces of every solid collider overlapping lo-hi, except those on `skip`'s GameObject or below it.</summary>
        internal static void CollectPrims(Vector3 lo, Vector3 hi, GameObject skip, List<Prim> into)
        {
            var list = InBox(lo, hi);
            for (int i = 0; i < list.Count; i++)
            {
                var c = list[i];
                if (!c.enabled || c.isTrigger || c.IsDestroyed) continue;
                if (Under(c.transform, skip.transform)) continue;
                if (!c.gameObject.activeInHierarchy) continue;
                c.CollectPrims(lo, hi, into);
            }
        }

        static bool Under(Transform t, Transform root)
        {
            for (; !ReferenceEquals(t, null); t = t.parent) if (ReferenceEquals(t, root)) return true;
            return false;
        }
    }
}
