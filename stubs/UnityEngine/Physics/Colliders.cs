// Stand-in for Unity's colliders: Box, Sphere, Capsule and Mesh shapes placed in world space from their transform.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>
    /// Unity's RaycastHit also carries rigidbody, triangle index and texture coordinates, which
    /// this stub does not.
    /// </summary>
    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider ? m_Collider.transform : null;
    }

    /// <summary>
    /// Unity's Collider also has public members such as attachedRigidbody, ClosestPoint and
    /// Raycast, which this stub lacks.
    /// </summary>
    public class Collider : Component
    {
        bool isEnabled = true, trigger;

        /// <summary>Disabled colliders take no part in queries or movement.</summary>
        public bool enabled { get => isEnabled; set { isEnabled = value; Invalidate(); } }
        /// <summary>
        /// isTrigger and bounds are public in Unity, but here they are internal.
        /// </summary>
        internal bool isTrigger { get => trigger; set => trigger = value; }
        internal Bounds bounds { get { Sync(); return new Bounds((wmin + wmax) * 0.5f, wmax - wmin); } }

        // World placement, re-read whenever the transform's world version or the collider's own shape values have
        // changed since it was last read, so every query sees where the collider is now.
        internal int registryIndex = -1;
        internal PhysPose pose;
        internal Prim shape;
        internal Vector3 wmin, wmax;
        bool cacheValid;
        int cVersion, cShape;

        // Unity places a collider in the physics scene where its object stands when the collider is added (or its shape
        // or enabled state is set), and later moves of the object reach physics at the next frame's sync.
        int addedFrame = -1, addedVersion;

        internal override void OnStandInAdded()
        {
            addedFrame = Time.frameCount;
            Physics.Register(this);
            Invalidate();
        }
        internal override void OnStandInDestroyed() => Physics.Unregister(this);

        internal void Invalidate()
        {
            cacheValid = false;
            if (gameObject != null) addedVersion = transform.WorldVersion;
        }

        /// <summary>Added this frame and moved since: physics does not have it where it stands until the next frame.</summary>
        internal bool Unsynced => addedFrame == Time.frameCount && transform.WorldVersion != addedVersion;
        internal virtual int ShapeVersion => 0;

        internal void Sync()
        {
            var t = transform;
            int ver = t.WorldVersion, sv = ShapeVersion;
            if (cacheValid && ver == cVersion && sv == cShape) return;
            cVersion = ver; cShape = sv;
            pose = new PhysPose(t.position, t.rotation, t.lossyScale);
            UpdateShape();
            cacheValid = true;
        }

        internal virtual void UpdateShape() { }

        protected void SetSphere(Vector3 c, float r)
        {
            shape = new Prim { kind = PrimKind.Sphere, col = this, a = c, r = r };
            var e = new Vector3(r, r, r); wmin = c - e; wmax = c + e;
        }

        protected void SetCapsule(Vector3 c, Vector3 axis, float r, float height)
        {
            float half = Math.Max(height * 0.5f - r, 0f);
            var a = c - axis * half; var b = c + axis * half;
            shape = new Prim { kind = half > 0f ? PrimKind.Capsule : PrimKind.Sphere, col = this, a = a, b = b, r = r };
            var e = new Vector3(r, r, r);
            wmin = Vector3.Min(a, b) - e; wmax = Vector3.Max(a, b) + e;
        }

        internal bool AabbOverlaps(Vector3 lo, Vector3 hi) =>
            wmin.x <= hi.x && wmax.x >= lo.x && wmin.y <= hi.y && wmax.y >= lo.y && wmin.z <= hi.z && wmax.z >= lo.z;

        /// <summary>First hit of the unit ray within maxDist; a ray starting inside the shape does not hit it.</summary>
        internal virtual bool RaycastShape(Vector3 o, Vector3 d, float maxDist, out float t, out Vector3 n)
            => Geo.Ray(shape, o, d, out t, out n) && t <= maxDist;

        internal virtual bool SweepShape(Vector3 o, float r, Vector3 d, float maxDist, out float t, out Vector3 point, out Vector3 n)
            => Geo.Sweep(shape, o, r, d, out t, out point, out n) && t <= maxDist;

        internal virtual bool OverlapShape(Vector3 p, float r) => Geo.PointDistance(shape, p) <= r;

        internal virtual void CollectPrims(Vector3 lo, Vector3 hi, List<Prim> into) => into.Add(shape);
    }

    public class BoxCollider : Collider
    {
        Vector3 c, sz = Vector3.one;
        public Vector3 center { get => c; set { c = value; Invalidate(); } }
        public Vector3 size { get => sz; set { sz = value; Invalidate(); } }

        internal override void UpdateShape()
        {
            var h = new Vector3(Math.Abs(sz.x * pose.s.x), Math.Abs(sz.y * pose.s.y), Math.Abs(sz.z * pose.s.z)) * 0.5f;
            var w = pose.Point(c);
            shape = new Prim { kind = PrimKind.Box, col = this, a = w, ax = pose.ax, ay = pose.ay, az = pose.az, h = h };
            var e = new Vector3(
                Math.Abs(pose.ax.x) * h.x + Math.Abs(pose.ay.x) * h.y + Math.Abs(pose.az.x) * h.z,
                Math.Abs(pose.ax.y) * h.x + Math.Abs(pose.ay.y) * h.y + Math.Abs(pose.az.y) * h.z,
                Math.Abs(pose.ax.z) * h.x + Math.Abs(pose.ay.z) * h.y + Math.Abs(pose.az.z) * h.z);
            wmin = w - e; wmax = w + e;
        }
    }

    public class SphereCollider : Collider
    {
        Vector3 c;
        float r = 0.5f;
        public Vector3 center { get => c; set { c = value; Invalidate(); } }
        public float radius { get => r; set { r = value; Invalidate(); } }

        internal override void UpdateShape()
        {
            var s = pose.s;
            SetSphere(pose.Point(c), r * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))));
        }
    }

    public class CapsuleCollider : Collider
    {
        Vector3 c;
        float r = 0.5f, h = 2f;
        int dir = 1;
        public Vector3 center { get => c; set { c = value; Invalidate(); } }
        public float radius { get => r; set { r = value; Invalidate(); } }
        public float height { get => h; set { h = value; Invalidate(); } }
        /// <summary>0 = X, 1 = Y, 2 = Z.</summary>
        internal int direction { get => dir; set { dir = value; Invalidate(); } }

        internal override void UpdateShape()
        {
            float sx = Math.Abs(pose.s.x), sy = Math.Abs(pose.s.y), sz = Math.Abs(pose.s.z);
            Vector3 axis = dir == 0 ? pose.ax : dir == 2 ? pose.az : pose.ay;
            float along = dir == 0 ? sx : dir == 2 ? sz : sy;
            float across = dir == 0 ? Math.Max(sy, sz) : dir == 2 ? Math.Max(sx, sy) : Math.Max(sx, sz);
            SetCapsule(pose.Point(c), axis, r * across, h * along);
        }
    }

    public class MeshCollider : Collider
    {
        Mesh mesh;
        [ThreadStatic] static List<int> triBuf;

        public Mesh sharedMesh { get => mesh; set { mesh = value; Invalidate(); } }
        /// <summary>Convex meshes are queried through their triangles too.</summary>
        public bool convex { get; set; }

        internal override void OnStandInAdded()
        {
            base.OnStandInAdded();
            var mf = GetComponent<MeshFilter>();
            if (mf != null) mesh = mf.sharedMesh;
        }

        MeshBvh Bvh => mesh != null && !mesh.IsDestroyed ? mesh.Bvh : null;
        internal override int ShapeVersion => mesh == null ? -1 : mesh.version * 31 + mesh.GetHashCode();

        internal override void UpdateShape()
        {
            var bvh = Bvh;
            if (bvh == null || bvh.TriangleCount == 0) { wmin = new Vector3(1, 1, 1) * float.MaxValue; wmax = -wmin; return; }
            WorldBox(bvh.Min, bvh.Max, true, out wmin, out wmax);
        }

        void WorldBox(Vector3 lo, Vector3 hi, bool toWorld, out Vector3 rmin, out Vector3 rmax)
        {
            rmin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue); rmax = -rmin;
            for (int i = 0; i < 8; i++)
            {
                var c = new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z);
                var w = toWorld ? pose.Point(c) : pose.InvPoint(c);
                rmin = Vector3.Min(rmin, w); rmax = Vector3.Max(rmax, w);
            }
            var pad = new Vector3(1e-4f, 1e-4f, 1e-4f);
            rmin -= pad; rmax += pad;
        }

        internal override bool RaycastShape(Vector3 o, Vector3 d, float maxDist, out float t, out Vector3 n)
        {
            n = Vector3.up; t = 0f;
            var bvh = Bvh;
            if (bvh == null) return false;
            int cull = pose.Flipped ? -1 : 1;
            if (!bvh.Raycast(pose.InvPoint(o), pose.InvDir(d), maxDist, cull, out t, out int tri)) return false;
            bvh.Triangle(tri, out var a, out var b, out var c);
            n = pose.Normal(Vector3.Cross(b - a, c - a)) * cull;
            return true;
        }

        void Gather(Vector3 lo, Vector3 hi, List<Prim> into)
        {
            var bvh = Bvh;
            if (bvh == null) return;
            WorldBox(lo, hi, false, out var llo, out var lhi);
            var tris = triBuf ??= new List<int>();
            tris.Clear();
            bvh.Query(llo, lhi, tris);
            foreach (int tr in tris)
            {
                bvh.Triangle(tr, out var a, out var b, out var c);
                Vector3 wa = pose.Point(a), wb = pose.Point(b), wc = pose.Point(c);
                var cr = Vector3.Cross(wb - wa, wc - wa);
                float m = cr.magnitude;
                if (m < 1e-12f) continue;
                into.Add(new Prim { kind = PrimKind.Triangle, col = this, a = wa, b = wb, c = wc, n = cr / m });
            }
        }

        [ThreadStatic] static List<Prim> primBuf;

        internal override bool SweepShape(Vector3 o, float r, Vector3 d, float maxDist, out float t, out Vector3 point, out Vector3 n)
        {
            t = float.PositiveInfinity; point = Vector3.zero; n = Vector3.up;
            var e = o + d * maxDist; var rr = new Vector3(r, r, r);
            var prims = primBuf ??= new List<Prim>();
            prims.Clear();
            Gather(Vector3.Min(o, e) - rr, Vector3.Max(o, e) + rr, prims);
            bool any = false;
            foreach (var p in prims)
                if (Geo.Sweep(p, o, r, d, out float tt, out var pp, out var nn) && tt <= maxDist && tt < t) { t = tt; point = pp; n = nn; any = true; }
            return any;
        }

        internal override bool OverlapShape(Vector3 c, float r)
        {
            var rr = new Vector3(r, r, r);
            var prims = primBuf ??= new List<Prim>();
            prims.Clear();
            Gather(c - rr, c + rr, prims);
            foreach (var p in prims) if (Geo.PointDistance(p, c) <= r) return true;
            return false;
        }

        internal override void CollectPrims(Vector3 lo, Vector3 hi, List<Prim> into) => Gather(lo, hi, into);
    }
}
