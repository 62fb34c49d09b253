// Stand-in for Unity's Physics scene queries: Raycast, SphereCast, Linecast and OverlapSphere against the live colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;

        // Every live collider. A query re-reads the world pose of each candidate whose transform or shape changed
        // since it was last read (Collider.Sync), then tests its world box before the exact shape.
        static readonly List<Collider> colliders = new List<Collider>();

        internal static void Register(Collider c)
        {
            if (c.registryIndex >= 0) return;
            c.registryIndex = colliders.Count;
            colliders.Add(c);
        }

        internal static void Unregister(Collider c)
        {
            int i = c.registryIndex;
            if (i < 0 || i >= colliders.Count || !ReferenceEquals(colliders[i], c)) return;
            int last = colliders.Count - 1;
            var l = colliders[last];
            colliders[i] = l; l.registryIndex = i;
            colliders.RemoveAt(last);
            c.registryIndex = -1;
        }

        /// <summary>Whether a collider takes part in a query: enabled, on a layer in the mask, and not a trigger unless
        /// triggers are asked for (UseGlobal hits them, as queriesHitTriggers is true).</summary>
        static bool Candidate(Collider c, int mask, QueryTriggerInteraction q, bool baked = false)
        {
            if (!c.enabled || c.IsDestroyed || c.Unsynced && !baked) return false;
            if (c.isTrigger && q == QueryTriggerInteraction.Ignore) return false;
            return (mask & (1 << c.gameObject.layer)) != 0;
        }

        [ThreadStatic] static List<Collider> found;

        /// <summary>Candidates in active objects whose current world box, grown by `grow`, meets the ray o + d*t for t in [0, reach].</summary>
        static List<Collider> AlongRay(Vector3 o, Vector3 d, float reach, float grow, int mask, QueryTriggerInteraction q, bool baked = false)
        {
            var list = found ??= new List<Collider>();
            list.Clear();
            var inv = Geo.Inverse(d);
            var g = new Vector3(grow, grow, grow);
            for (int i = 0; i < colliders.Count; i++)
            {
                var c = colliders[i];
                if (!Candidate(c, mask, q, baked)) continue;
                c.Sync();
                if (Geo.RayAabb(o, inv, reach, c.wmin - g, c.wmax + g) && c.gameObject.activeInHierarchy) list.Add(c);
            }
            return list;
        }

        /// <summary>Candidates in active objects whose current world box meets lo-hi.</summary>
        static List<Collider> InBox(Vector3 lo, Vector3 hi, int mask, QueryTriggerInteraction q)
        {
            var list = found ??= new List<Collider>();
            list.Clear();
            for (int i = 0; i < colliders.Count; i++)
            {
                var c = colliders[i];
                if (!Candidate(c, mask, q)) continue;
                c.Sync();
                if (c.AabbOverlaps(lo, hi) && c.gameObject.activeInHierarchy) list.Add(c);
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
            // NavMesh probes (the filtered casts) see every source where it stands, as a bake reads the transforms.
            var list = AlongRay(origin, d, float.IsInfinity(best) ? 1e9f : best, 0f, layerMask, q, filter != null);
            for (int i = 0; i < list.Count; i++)
            {
                var c = list[i];
                if (filter != null && !filter(c)) continue;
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
            var list = AlongRay(origin, d, float.IsInfinity(best) ? 1e9f : best, radius, layerMask, queryTriggerInteraction);
            for (int i = 0; i < list.Count; i++)
            {
                var c = list[i];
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
            var list = InBox(position - rr, position + rr, layerMask, queryTriggerInteraction);
            for (int i = 0; i < list.Count; i++)
            {
                var c = list[i];
                if (c.OverlapShape(position, radius)) result.Add(c);
            }
            return result.ToArray();
        }

        /// <summary>World pieces of every solid collider overlapping lo-hi, except those on `skip`'s GameObject or below it.</summary>
        internal static void CollectPrims(Vector3 lo, Vector3 hi, GameObject skip, List<Prim> into)
        {
            var list = InBox(lo, hi, AllLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < list.Count; i++)
            {
                var c = list[i];
                if (Under(c.transform, skip.transform)) continue;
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
