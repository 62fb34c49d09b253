// Stand-in for Unity's AI Navigation runtime API: data keeps its source colliders, samples land on them by ray, paths are straight.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshCollectGeometry { RenderMeshes, PhysicsColliders }
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshBuildSettings
    {
        public float agentRadius, agentHeight, agentSlope, agentClimb;
    }

    public struct NavMeshBuildSource
    {
        internal Collider collider;
    }

    public struct NavMeshBuildMarkup { }

    public class NavMeshData : Object
    {
        internal readonly HashSet<Collider> sources = new HashSet<Collider>(ReferenceEqualityComparer.Instance);
        internal NavMeshBuildSettings settings;
    }

    public struct NavMeshDataInstance
    {
        internal NavMeshData data;
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        internal float distance { get; set; }
        internal bool hit { get; set; }
    }

    public class NavMeshPath
    {
        Vector3[] points = new Vector3[0];
        public Vector3[] corners => (Vector3[])points.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        internal void Set(Vector3[] c, NavMeshPathStatus s) { points = c; status = s; }
    }

    public static class NavMeshBuilder
    {
        /// <summary>Keeps the enabled, solid colliders under root on the included layers.</summary>
        public static void CollectSources(Transform root, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea,
                                          List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            // The geometry, defaultArea and markups arguments are ignored: enabled non-trigger
            // colliders are always collected, even where Unity would gather render meshes, and a
            // source keeps no area or shape.
            results.Clear();
            if (!root) return;
            foreach (var c in root.GetComponentsInChildren<Collider>())
            {
                if (!c || !c.enabled || c.isTrigger) continue;
                if ((includedLayerMask & (1 << c.gameObject.layer)) == 0) continue;
                results.Add(new NavMeshBuildSource { collider = c });
            }
        }

        /// <summary>The data holds the sources whose bounds meet localBounds placed at position.</summary>
        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources,
                                                   Bounds localBounds, Vector3 position, Quaternion rotation)
        {
            var data = new NavMeshData { settings = buildSettings };
            // Unity voxelizes a navmesh inside the rotated bounds; here rotation only moves the
            // centre, the box stays axis-aligned, and the data merely keeps the colliders it
            // meets.
            var world = new Bounds(position + rotation * localBounds.center, localBounds.size);
            foreach (var s in sources)
                if (s.collider && world.Intersects(s.collider.bounds)) data.sources.Add(s.collider);
            return data;
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        internal static readonly List<NavMeshData> Added = new List<NavMeshData>();

        /// <summary>
        /// agentTypeID is ignored and every id gets these fixed values, where Unity returns the
        /// settings stored for that agent type.
        /// </summary>
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) => new NavMeshBuildSettings
        {
            agentRadius = 0.5f, agentHeight = 2f, agentSlope = 45f, agentClimb = 0.75f,
        };

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            if (navMeshData == null) return default;
            if (!Added.Contains(navMeshData)) Added.Add(navMeshData);
            return new NavMeshDataInstance { data = navMeshData };
        }

        public static void RemoveAllNavMeshData() => Added.Clear();

        static bool IsSource(Collider c)
        {
            foreach (var d in Added) if (d.sources.Contains(c)) return true;
            return false;
        }

        /// <summary>The walkable surface point nearest to sourcePosition within maxDistance: straight below or above
        /// it first, then around it.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), distance = float.PositiveInfinity };
            if (Added.Count == 0 || !(maxDistance > 0f)) return false;
            float best = float.PositiveInfinity;
            Probe(sourcePosition, sourcePosition, maxDistance, ref best, ref hit);
            if (best > maxDistance)
                for (int ring = 1; ring <= 2; ring++)
                    for (int k = 0; k < 8; k++)
                    {
                        float a = k * Mathf.PI / 4f, r = maxDistance * ring / 2f;
                        Probe(sourcePosition, sourcePosition + new Vector3((float)Math.Cos(a) * r, 0f, (float)Math.Sin(a) * r), maxDistance, ref best, ref hit);
                    }
            if (best > maxDistance) { hit = new NavMeshHit { position = hit.position, distance = float.PositiveInfinity }; return false; }
            hit.hit = true;
            return true;
        }

        static void Probe(Vector3 source, Vector3 at, float maxDistance, ref float best, ref NavMeshHit hit)
        {
            float slope = 45f;
            foreach (var d in Added) slope = Math.Max(slope, d.settings.agentSlope);
            float minUp = (float)Math.Cos(slope * Mathf.Deg2Rad) - 1e-3f;
            var top = at + Vector3.up * maxDistance;
            // Every source surface along the vertical line counts, not only the first, so a roof does not hide the floor.
            var skip = new HashSet<Collider>(ReferenceEqualityComparer.Instance);
            for (int guard = 0; guard < 16; guard++)
            {
                if (!Physics.Cast(top, Vector3.down, maxDistance * 2f, Physics.AllLayers, QueryTriggerInteraction.Ignore,
                                  c => !skip.Contains(c) && IsSource(c), out var h))
                    break;
                skip.Add(h.collider);
                if (h.normal.y < minUp) continue;
                float dist = (h.point - source).magnitude;
                if (dist < best && dist <= maxDistance)
                {
                    best = dist;
                    hit = new NavMeshHit { position = h.point, distance = dist, hit = true };
                }
            }
        }

        /// <summary>A straight path between the two points once both sample onto the data; PathInvalid otherwise.</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            if (path == null) return false;
            // areaMask is ignored here and in SamplePosition, and a complete path is always the
            // two sampled ends joined straight, with no corners around obstacles as Unity's path
            // has.
            if (SamplePosition(sourcePosition, out var a, 2f, areaMask) && SamplePosition(targetPosition, out var b, 2f, areaMask))
            {
                path.Set(new[] { a.position, b.position }, NavMeshPathStatus.PathComplete);
                return true;
            }
            path.Set(new Vector3[0], NavMeshPathStatus.PathInvalid);
            return false;
        }
    }
}
