// Stand-in for Unity's physics: world poses, shapes and the exact closest-point, ray and sweep tests behind the queries.
using System;

namespace UnityEngine
{
    /// <summary>A collider's world pose: position, unit rotation axes and the signed lossy scale.</summary>
    internal struct PhysPose
    {
        public Vector3 p, ax, ay, az, s, inv;

        public PhysPose(Vector3 p, Quaternion q, Vector3 s)
        {
            this.p = p; this.s = s;
            ax = q * Vector3.right; ay = q * Vector3.up; az = q * Vector3.forward;
            inv = new Vector3(Inv(s.x), Inv(s.y), Inv(s.z));
        }

        static float Inv(float v) => Math.Abs(v) < 1e-12f ? 0f : 1f / v;
        public Vector3 Point(Vector3 v) => p + Dir(v);
        public Vector3 Dir(Vector3 v) => ax * (v.x * s.x) + ay * (v.y * s.y) + az * (v.z * s.z);
        public Vector3 InvPoint(Vector3 w) => InvDir(w - p);
        public Vector3 InvDir(Vector3 d) => new Vector3(Vector3.Dot(d, ax) * inv.x, Vector3.Dot(d, ay) * inv.y, Vector3.Dot(d, az) * inv.z);
        public Vector3 Normal(Vector3 n) => Geo.Norm(ax * (n.x * inv.x) + ay * (n.y * inv.y) + az * (n.z * inv.z), Vector3.up);
        public bool Flipped => s.x * s.y * s.z < 0f;
    }

    internal enum PrimKind { Sphere, Capsule, Box, Triangle }

    /// <summary>A convex piece of a collider in world space: a sphere (a, r), a capsule (a-b, r), an oriented box
    /// (centre a, unit axes, half extents h) or a triangle (a, b, c with face normal n).</summary>
    internal struct Prim
    {
        public PrimKind kind;
        public Collider col;
        public Vector3 a, b, c, n, ax, ay, az, h;
        public float r;

        public Vector3 BoxLocal(Vector3 w) { var d = w - a; return new Vector3(Vector3.Dot(d, ax), Vector3.Dot(d, ay), Vector3.Dot(d, az)); }
        public Vector3 BoxLocalDir(Vector3 d) => new Vector3(Vector3.Dot(d, ax), Vector3.Dot(d, ay), Vector3.Dot(d, az));
        public Vector3 BoxWorld(Vector3 l) => a + ax * l.x + ay * l.y + az * l.z;
        public Vector3 BoxWorldDir(Vector3 l) => ax * l.x + ay * l.y + az * l.z;
    }

    internal static class Geo
    {
        public static Vector3 Norm(Vector3 v, Vector3 fallback)
        {
            float m = (float)Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
            return m > 1e-9f ? v / m : fallback;
        }

        static float Clamp01(float t) => t < 0f ? 0f : t > 1f ? 1f : t;

        public static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a; float l = Vector3.Dot(ab, ab);
            if (l < 1e-12f) return a;
            return a + ab * Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        /// <summary>Closest points between segments p1-q1 and p2-q2.</summary>
        public static void SegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (a <= 1e-12f && e <= 1e-12f) { c1 = p1; c2 = p2; return; }
            if (a <= 1e-12f) { s = 0f; t = Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f) { t = 0f; s = Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    s = denom > 1e-12f ? Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
        }

        /// <summary>Closest point on triangle abc to p; interior is true when it lies inside the face.</summary>
        public static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c, out bool interior)
        {
            interior = false;
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && (d4 - d3) >= 0f && (d5 - d6) >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float denom = va + vb + vc;
            if (denom <= 1e-20f) return a;
            interior = true;
            float v = vb / denom, w = vc / denom;
            return a + ab * v + ac * w;
        }

        static bool InTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c, Vector3 n)
        {
            return Vector3.Dot(Vector3.Cross(b - a, p - a), n) >= -1e-7f
                && Vector3.Dot(Vector3.Cross(c - b, p - b), n) >= -1e-7f
                && Vector3.Dot(Vector3.Cross(a - c, p - c), n) >= -1e-7f;
        }

        static float BoxSqDist(Vector3 p, Vector3 h)
        {
            float d = 0f, v;
            v = Math.Abs(p.x) - h.x; if (v > 0f) d += v * v;
            v = Math.Abs(p.y) - h.y; if (v > 0f) d += v * v;
            v = Math.Abs(p.z) - h.z; if (v > 0f) d += v * v;
            return d;
        }

        static Vector3 BoxClamp(Vector3 p, Vector3 h) =>
            new Vector3(Math.Max(-h.x, Math.Min(h.x, p.x)), Math.Max(-h.y, Math.Min(h.y, p.y)), Math.Max(-h.z, Math.Min(h.z, p.z)));

        /// <summary>Signed distance from segment s0-s1 to the shape (negative: depth inside a solid), with the
        /// closest points, the contact normal n (shape towards segment), the supporting face normal ns (for
        /// walkability; at a box edge the most upward adjacent face) and whether the contact is on a face.
        /// refPt picks the side when the segment touches or crosses a triangle.</summary>
        public static float Contact(in Prim p, Vector3 s0, Vector3 s1, Vector3 refPt, out Vector3 onSeg, out Vector3 onShape,
                                    out Vector3 n, out Vector3 ns, out bool face)
        {
            switch (p.kind)
            {
                case PrimKind.Sphere:
                case PrimKind.Capsule:
                {
                    Vector3 q;
                    if (p.kind == PrimKind.Sphere) { q = p.a; onSeg = ClosestOnSegment(q, s0, s1); }
                    else SegSeg(s0, s1, p.a, p.b, out onSeg, out q);
                    var v = onSeg - q; float l = v.magnitude;
                    n = l > 1e-6f ? v / l : Norm(refPt - q, Vector3.up);
                    ns = n; face = true;
                    onShape = q + n * p.r;
                    return l - p.r;
                }
                case PrimKind.Box:
                {
                    Vector3 a = p.BoxLocal(s0), b = p.BoxLocal(s1), ab = b - a;
                    float t = 0f;
                    if (ab.sqrMagnitude > 1e-12f)
                    {
                        float lo = 0f, hi = 1f;
                        for (int i = 0; i < 26; i++)
                        {
                            float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                            if (BoxSqDist(a + ab * m1, p.h) < BoxSqDist(a + ab * m2, p.h)) hi = m2; else lo = m1;
                        }
                        t = (lo + hi) * 0.5f;
                    }
                    var l = a + ab * t;
                    float sq = BoxSqDist(l, p.h);
                    if (sq > 1e-12f)
                    {
                        var q = BoxClamp(l, p.h);
                        var v = l - q; float d = (float)Math.Sqrt(sq);
                        onSeg = p.BoxWorld(l); onShape = p.BoxWorld(q);
                        n = p.BoxWorldDir(v / d);
                        int k = 0; ns = n; float best = float.NegativeInfinity;
                        for (int i = 0; i < 3; i++)
                        {
                            float c = i == 0 ? l.x : i == 1 ? l.y : l.z, hh = i == 0 ? p.h.x : i == 1 ? p.h.y : p.h.z;
                            if (Math.Abs(c) <= hh) continue;
                            k++;
                            var fn = (i == 0 ? p.ax : i == 1 ? p.ay : p.az) * (c > 0f ? 1f : -1f);
                            if (fn.y > best) { best = fn.y; ns = fn; }
                        }
                        face = k == 1;
                        return d;
                    }
                    // Inside: the deepest of the endpoints and the found point, pushed out through its nearest face.
                    Vector3 deep = l; float depth = Depth(l, p.h, out int axis);
                    float da = Depth(a, p.h, out int axA); if (da > depth) { depth = da; deep = a; axis = axA; }
                    float db = Depth(b, p.h, out int axB); if (db > depth) { depth = db; deep = b; axis = axB; }
                    float comp = axis == 0 ? deep.x : axis == 1 ? deep.y : deep.z;
                    float sgn = comp >= 0f ? 1f : -1f;
                    n = (axis == 0 ? p.ax : axis == 1 ? p.ay : p.az) * sgn;
                    var surf = deep;
                    if (axis == 0) surf.x = sgn * p.h.x; else if (axis == 1) surf.y = sgn * p.h.y; else surf.z = sgn * p.h.z;
                    onSeg = p.BoxWorld(deep); onShape = p.BoxWorld(surf); ns = n; face = true;
                    return -depth;
                }
                default:
                {
                    float d0 = Vector3.Dot(s0 - p.a, p.n), d1 = Vector3.Dot(s1 - p.a, p.n);
                    if (d0 * d1 <= 0f && d0 != d1)
                    {
                        var x = s0 + (s1 - s0) * (d0 / (d0 - d1));
                        if (InTriangle(x, p.a, p.b, p.c, p.n))
                        {
                            onSeg = x; onShape = x; face = true;
                            n = Vector3.Dot(refPt - p.a, p.n) >= 0f ? p.n : -p.n; ns = n;
                            return 0f;
                        }
                    }
                    var q0 = ClosestOnTriangle(s0, p.a, p.b, p.c, out bool i0);
                    float best = (s0 - q0).sqrMagnitude; onSeg = s0; onShape = q0; face = i0;
                    var q1 = ClosestOnTriangle(s1, p.a, p.b, p.c, out bool i1);
                    float dd = (s1 - q1).sqrMagnitude;
                    if (dd < best) { best = dd; onSeg = s1; onShape = q1; face = i1; }
                    for (int e = 0; e < 3; e++)
                    {
                        Vector3 e0 = e == 0 ? p.a : e == 1 ? p.b : p.c, e1 = e == 0 ? p.b : e == 1 ? p.c : p.a;
                        SegSeg(s0, s1, e0, e1, out var c1, out var c2);
                        dd = (c1 - c2).sqrMagnitude;
                        if (dd < best - 1e-12f) { best = dd; onSeg = c1; onShape = c2; face = false; }
                    }
                    float dist = (float)Math.Sqrt(best);
                    if (dist > 1e-6f) n = (onSeg - onShape) / dist;
                    else n = Vector3.Dot(refPt - p.a, p.n) >= 0f ? p.n : -p.n;
                    ns = Vector3.Dot(n, p.n) >= 0f ? p.n : -p.n;
                    return dist;
                }
            }
        }

        static float Depth(Vector3 l, Vector3 h, out int axis)
        {
            float dx = h.x - Math.Abs(l.x), dy = h.y - Math.Abs(l.y), dz = h.z - Math.Abs(l.z);
            axis = 0; float m = dx;
            if (dy < m) { m = dy; axis = 1; }
            if (dz < m) { m = dz; axis = 2; }
            return m;
        }

        /// <summary>Distance from a point to the shape (0 inside a solid).</summary>
        public static float PointDistance(in Prim p, Vector3 x)
        {
            switch (p.kind)
            {
                case PrimKind.Sphere: return Math.Max(0f, (x - p.a).magnitude - p.r);
                case PrimKind.Capsule: return Math.Max(0f, (x - ClosestOnSegment(x, p.a, p.b)).magnitude - p.r);
                case PrimKind.Box: return (float)Math.Sqrt(BoxSqDist(p.BoxLocal(x), p.h));
                default: return (x - ClosestOnTriangle(x, p.a, p.b, p.c, out _)).magnitude;
            }
        }

        // ---------------------------------------------------------------- rays (d is unit length)

        /// <summary>First entry of the ray into the sphere; false when the origin is inside.</summary>
        public static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            var m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f) return false;
            if (b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            return t >= 0f;
        }

        /// <summary>First entry of the ray into the capsule a-b of radius r; false when the origin is inside.</summary>
        public static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
        {
            t = float.PositiveInfinity;
            if ((o - ClosestOnSegment(o, a, b)).sqrMagnitude <= r * r) return false;
            var ab = b - a; float abab = Vector3.Dot(ab, ab);
            bool hit = false;
            if (abab > 1e-12f)
            {
                var ao = o - a;
                float m = Vector3.Dot(ab, d) / abab, k = Vector3.Dot(ab, ao) / abab;
                var q = d - ab * m; var pp = ao - ab * k;
                float A = Vector3.Dot(q, q), B = 2f * Vector3.Dot(q, pp), C = Vector3.Dot(pp, pp) - r * r;
                if (A > 1e-12f)
                {
                    float disc = B * B - 4f * A * C;
                    if (disc >= 0f)
                    {
                        float t0 = (-B - (float)Math.Sqrt(disc)) / (2f * A);
                        float s = t0 * m + k;
                        if (t0 >= 0f && s >= 0f && s <= 1f) { t = t0; hit = true; }
                    }
                }
            }
            if (RaySphere(o, d, a, r, out float ta) && ta < t) { t = ta; hit = true; }
            if (RaySphere(o, d, b, r, out float tb) && tb < t) { t = tb; hit = true; }
            return hit;
        }

        /// <summary>Slab test against the box inflated by `grow`, in the box frame. Returns the entry distance and
        /// the local entry axis normal; false when the origin is inside.</summary>
        public static bool RayBoxLocal(Vector3 o, Vector3 d, Vector3 h, out float t, out Vector3 nLocal)
        {
            t = 0f; nLocal = Vector3.zero;
            if (Math.Abs(o.x) <= h.x && Math.Abs(o.y) <= h.y && Math.Abs(o.z) <= h.z) return false;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z, hi = i == 0 ? h.x : i == 1 ? h.y : h.z;
                if (Math.Abs(di) < 1e-12f) { if (oi < -hi || oi > hi) return false; continue; }
                float inv = 1f / di, t1 = (-hi - oi) * inv, t2 = (hi - oi) * inv, s = -1f;
                if (t1 > t2) { var tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f) return false;
            t = tmin;
            nLocal = axis == 0 ? new Vector3(sign, 0f, 0f) : axis == 1 ? new Vector3(0f, sign, 0f) : new Vector3(0f, 0f, sign);
            return true;
        }

        /// <summary>Möller-Trumbore; cull: +1 hits only the front (normal = Cross(b-a, c-a)), -1 only the back, 0 both.</summary>
        public static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, int cull, float tmax, out float t)
        {
            t = 0f;
            Vector3 e1 = b - a, e2 = c - a;
            if (cull != 0)
            {
                float facing = Vector3.Dot(Vector3.Cross(e1, e2), d) * cull;
                if (facing >= 0f) return false;
            }
            var pv = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, pv);
            if (Math.Abs(det) < 1e-20f) return false;
            float inv = 1f / det;
            var tv = o - a;
            float u = Vector3.Dot(tv, pv) * inv;
            if (u < 0f || u > 1f) return false;
            var qv = Vector3.Cross(tv, e1);
            float v = Vector3.Dot(d, qv) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, qv) * inv;
            return t >= 0f && t <= tmax;
        }

        /// <summary>Ray against a convex prim; false when the origin is inside it.</summary>
        public static bool Ray(in Prim p, Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            n = Vector3.up;
            switch (p.kind)
            {
                case PrimKind.Sphere:
                    if (!RaySphere(o, d, p.a, p.r, out t)) return false;
                    n = Norm(o + d * t - p.a, -d); return true;
                case PrimKind.Capsule:
                    if (!RayCapsule(o, d, p.a, p.b, p.r, out t)) return false;
                    var x = o + d * t; n = Norm(x - ClosestOnSegment(x, p.a, p.b), -d); return true;
                case PrimKind.Box:
                    if (!RayBoxLocal(p.BoxLocal(o), p.BoxLocalDir(d), p.h, out t, out var nl)) return false;
                    n = p.BoxWorldDir(nl); return true;
                default:
                    if (!RayTriangle(o, d, p.a, p.b, p.c, 1, float.PositiveInfinity, out t)) return false;
                    n = p.n; return true;
            }
        }

        // ---------------------------------------------------------------- sphere sweeps

        /// <summary>Sweeps a sphere of radius R from o along unit d. Shapes it starts overlapping are not hit, and a
        /// triangle is only hit from its front. Returns the travel t, the contact point and the normal.</summary>
        public static bool Sweep(in Prim p, Vector3 o, float R, Vector3 d, out float t, out Vector3 point, out Vector3 n)
        {
            point = Vector3.zero; n = Vector3.up; t = 0f;
            switch (p.kind)
            {
                case PrimKind.Sphere:
                {
                    if (!RaySphere(o, d, p.a, p.r + R, out t)) return false;
                    n = Norm(o + d * t - p.a, -d); point = p.a + n * p.r; return true;
                }
                case PrimKind.Capsule:
                {
                    if (!RayCapsule(o, d, p.a, p.b, p.r + R, out t)) return false;
                    var x = o + d * t; var q = ClosestOnSegment(x, p.a, p.b);
                    n = Norm(x - q, -d); point = q + n * p.r; return true;
                }
                case PrimKind.Box:
                {
                    Vector3 lo = p.BoxLocal(o), ld = p.BoxLocalDir(d);
                    if (BoxSqDist(lo, p.h) < R * R) return false;
                    var hr = p.h + new Vector3(R, R, R);
                    var c = lo; var nl = -ld; int outside = 2;
                    // Inside the inflated box but clear of the shape means a rounded edge or corner is ahead.
                    if (Math.Abs(lo.x) > hr.x || Math.Abs(lo.y) > hr.y || Math.Abs(lo.z) > hr.z)
                    {
                        if (!RayBoxLocal(lo, ld, hr, out t, out nl)) return false;
                        c = lo + ld * t; outside = 0;
                        if (Math.Abs(c.x) > p.h.x + 1e-5f) outside++;
                        if (Math.Abs(c.y) > p.h.y + 1e-5f) outside++;
                        if (Math.Abs(c.z) > p.h.z + 1e-5f) outside++;
                    }
                    if (outside > 1)
                    {
                        // Edge or corner region: the rounded box there is a capsule around each edge.
                        t = float.PositiveInfinity; bool any = false;
                        for (int axis = 0; axis < 3; axis++)
                            for (int s1 = -1; s1 <= 1; s1 += 2)
                                for (int s2 = -1; s2 <= 1; s2 += 2)
                                {
                                    Vector3 e0, e1;
                                    if (axis == 0) { e0 = new Vector3(-p.h.x, s1 * p.h.y, s2 * p.h.z); e1 = new Vector3(p.h.x, s1 * p.h.y, s2 * p.h.z); }
                                    else if (axis == 1) { e0 = new Vector3(s1 * p.h.x, -p.h.y, s2 * p.h.z); e1 = new Vector3(s1 * p.h.x, p.h.y, s2 * p.h.z); }
                                    else { e0 = new Vector3(s1 * p.h.x, s2 * p.h.y, -p.h.z); e1 = new Vector3(s1 * p.h.x, s2 * p.h.y, p.h.z); }
                                    if (RayCapsule(lo, ld, e0, e1, R, out float te) && te < t) { t = te; any = true; }
                                }
                        if (!any) return false;
                        c = lo + ld * t;
                    }
                    var qb = BoxClamp(c, p.h);
                    n = p.BoxWorldDir(Norm(c - qb, nl)); point = p.BoxWorld(qb);
                    return true;
                }
                default:
                {
                    float dn = Vector3.Dot(d, p.n);
                    if (dn >= 0f) return false;
                    float so = Vector3.Dot(o - p.a, p.n);
                    if (so < 0f) return false;
                    if ((o - ClosestOnTriangle(o, p.a, p.b, p.c, out _)).sqrMagnitude < R * R) return false;
                    float tf = (R - so) / dn;
                    if (tf >= 0f)
                    {
                        var x = o + d * tf - p.n * R;
                        if (InTriangle(x, p.a, p.b, p.c, p.n)) { t = tf; point = x; n = p.n; return true; }
                    }
                    t = float.PositiveInfinity; bool any = false;
                    for (int e = 0; e < 3; e++)
                    {
                        Vector3 e0 = e == 0 ? p.a : e == 1 ? p.b : p.c, e1 = e == 0 ? p.b : e == 1 ? p.c : p.a;
                        if (RayCapsule(o, d, e0, e1, R, out float te) && te < t) { t = te; any = true; }
                    }
                    if (!any) return false;
                    var cx = o + d * t;
                    point = ClosestOnTriangle(cx, p.a, p.b, p.c, out _);
                    n = Norm(cx - point, p.n);
                    return true;
                }
            }
        }

        /// <summary>Slab test of a ray against an AABB within [0, tmax].</summary>
        public static bool RayAabb(Vector3 o, Vector3 invD, float tmax, Vector3 min, Vector3 max)
        {
            float t0 = 0f, t1 = tmax;
            float a = (min.x - o.x) * invD.x, b = (max.x - o.x) * invD.x;
            if (float.IsNaN(a) || float.IsNaN(b)) { if (o.x < min.x || o.x > max.x) return false; }
            else { if (a > b) { var tmp = a; a = b; b = tmp; } if (a > t0) t0 = a; if (b < t1) t1 = b; if (t0 > t1) return false; }
            a = (min.y - o.y) * invD.y; b = (max.y - o.y) * invD.y;
            if (float.IsNaN(a) || float.IsNaN(b)) { if (o.y < min.y || o.y > max.y) return false; }
            else { if (a > b) { var tmp = a; a = b; b = tmp; } if (a > t0) t0 = a; if (b < t1) t1 = b; if (t0 > t1) return false; }
            a = (min.z - o.z) * invD.z; b = (max.z - o.z) * invD.z;
            if (float.IsNaN(a) || float.IsNaN(b)) { if (o.z < min.z || o.z > max.z) return false; }
            else { if (a > b) { var tmp = a; a = b; b = tmp; } if (a > t0) t0 = a; if (b < t1) t1 = b; if (t0 > t1) return false; }
            return true;
        }

        public static Vector3 Inverse(Vector3 d) => new Vector3(1f / d.x, 1f / d.y, 1f / d.z);
    }
}
