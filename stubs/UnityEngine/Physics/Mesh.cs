// Stand-in for Unity's Mesh and MeshFilter: vertex data, bounds, normals, and a triangle tree for mesh collider queries.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public class Mesh : Object
    {
        internal Vector3[] V = new Vector3[0];
        internal int[] T = new int[0];
        Vector3[] normalsData = new Vector3[0];
        Vector2[] uvData = new Vector2[0];
        Color[] colorsData = new Color[0];
        MeshBvh bvh;
        internal int version;

        public Rendering.IndexFormat indexFormat { get; set; } = Rendering.IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])V.Clone(); set { V = value == null ? new Vector3[0] : (Vector3[])value.Clone(); Changed(); } }
        /// <summary>
        /// Indices are stored unchecked, even past the vertex count or above 65535 under a UInt16
        /// indexFormat, where Unity reports an error and rejects the array; RecalculateNormals and
        /// MeshBvh skip such triangles instead.
        /// </summary>
        public int[] triangles { get => (int[])T.Clone(); set { T = value == null ? new int[0] : (int[])value.Clone(); Changed(); RecalculateBounds(); } }
        /// <summary>
        /// This setter and the uv and colors setters keep arrays of any length, while Unity reports
        /// an error and ignores one whose length differs from the vertex count.
        /// </summary>
        public Vector3[] normals { get => (Vector3[])normalsData.Clone(); set => normalsData = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvData.Clone(); set => uvData = value == null ? new Vector2[0] : (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])colorsData.Clone(); set => colorsData = value == null ? new Color[0] : (Color[])value.Clone(); }

        void Changed() { version++; bvh = null; }

        public void RecalculateBounds()
        {
            if (V.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 lo = V[0], hi = V[0];
            foreach (var v in V) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        /// <summary>Area-weighted vertex normals from the triangles' front faces.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[V.Length];
            for (int i = 0; i + 2 < T.Length; i += 3)
            {
                int a = T[i], b = T[i + 1], c = T[i + 2];
                if ((uint)a >= (uint)V.Length || (uint)b >= (uint)V.Length || (uint)c >= (uint)V.Length) continue;
                var f = Vector3.Cross(V[b] - V[a], V[c] - V[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = Geo.Norm(n[i], Vector3.up);
            normalsData = n;
        }

        internal MeshBvh Bvh => bvh ??= new MeshBvh(V, T);
    }

    public class MeshFilter : Component
    {
        Mesh shared;

        /// <summary>
        /// Only sharedMesh exists; Unity's mesh property, which hands the filter its own copy of
        /// the mesh on first use, is absent.
        /// </summary>
        public Mesh sharedMesh { get => shared; set => shared = value; }
    }

    /// <summary>Bounding-volume tree over a mesh's triangles, in the mesh's own space.</summary>
    internal sealed class MeshBvh
    {
        internal readonly Vector3[] V;
        internal readonly int[] T;
        readonly int[] order;
        List<float> boxList = new List<float>();
        List<int> nodeList = new List<int>();
        readonly float[] box;  // per node: min xyz, max xyz
        readonly int[] node;   // per node: first child (or -1 for a leaf), start, count
        [ThreadStatic] static int[] stackBuf;
        public readonly int TriangleCount;
        public Vector3 Min, Max;

        public MeshBvh(Vector3[] v, int[] t)
        {
            V = v; T = t;
            var tris = new List<int>();
            for (int i = 0; i + 2 < t.Length; i += 3)
                if ((uint)t[i] < (uint)v.Length && (uint)t[i + 1] < (uint)v.Length && (uint)t[i + 2] < (uint)v.Length) tris.Add(i / 3);
            order = tris.ToArray();
            TriangleCount = order.Length;
            if (order.Length == 0) { Min = Max = Vector3.zero; box = new float[0]; node = new int[0]; return; }
            var cen = new Vector3[t.Length / 3];
            foreach (int tr in order) cen[tr] = (v[t[tr * 3]] + v[t[tr * 3 + 1]] + v[t[tr * 3 + 2]]) / 3f;
            var stack = new Stack<(int node, int start, int count)>();
            stack.Push((NewNode(), 0, order.Length));
            while (stack.Count > 0)
            {
                var (n, s, c) = stack.Pop();
                Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo, clo = lo, chi = hi;
                for (int i = s; i < s + c; i++)
                {
                    int tr = order[i];
                    for (int k = 0; k < 3; k++) { var p = v[t[tr * 3 + k]]; lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
                    clo = Vector3.Min(clo, cen[tr]); chi = Vector3.Max(chi, cen[tr]);
                }
                SetBox(n, lo, hi);
                nodeList[n * 3 + 1] = s; nodeList[n * 3 + 2] = c;
                if (c <= 4) continue;
                var ext = chi - clo;
                int axis = ext.x >= ext.y && ext.x >= ext.z ? 0 : ext.y >= ext.z ? 1 : 2;
                float mid = axis == 0 ? (clo.x + chi.x) * 0.5f : axis == 1 ? (clo.y + chi.y) * 0.5f : (clo.z + chi.z) * 0.5f;
                int j = s;
                for (int i = s; i < s + c; i++)
                {
                    var ce = cen[order[i]];
                    float cv = axis == 0 ? ce.x : axis == 1 ? ce.y : ce.z;
                    if (cv < mid) { int tmp = order[i]; order[i] = order[j]; order[j] = tmp; j++; }
                }
                if (j == s || j == s + c) j = s + c / 2;
                int left = NewNode(); NewNode();
                nodeList[n * 3] = left;
                stack.Push((left, s, j - s));
                stack.Push((left + 1, j, s + c - j));
            }
            box = boxList.ToArray(); node = nodeList.ToArray(); boxList = null; nodeList = null;
            Min = new Vector3(box[0], box[1], box[2]); Max = new Vector3(box[3], box[4], box[5]);
        }

        int NewNode()
        {
            nodeList.Add(-1); nodeList.Add(0); nodeList.Add(0);
            for (int i = 0; i < 6; i++) boxList.Add(0f);
            return nodeList.Count / 3 - 1;
        }

        void SetBox(int n, Vector3 lo, Vector3 hi)
        {
            boxList[n * 6] = lo.x; boxList[n * 6 + 1] = lo.y; boxList[n * 6 + 2] = lo.z;
            boxList[n * 6 + 3] = hi.x; boxList[n * 6 + 4] = hi.y; boxList[n * 6 + 5] = hi.z;
        }

        Vector3 BMin(int n) => new Vector3(box[n * 6], box[n * 6 + 1], box[n * 6 + 2]);
        Vector3 BMax(int n) => new Vector3(box[n * 6 + 3], box[n * 6 + 4], box[n * 6 + 5]);

        public void Triangle(int tr, out Vector3 a, out Vector3 b, out Vector3 c) { a = V[T[tr * 3]]; b = V[T[tr * 3 + 1]]; c = V[T[tr * 3 + 2]]; }

        /// <summary>Triangles whose bounds overlap the box lo-hi.</summary>
        public void Query(Vector3 lo, Vector3 hi, List<int> result)
        {
            if (TriangleCount == 0) return;
            var stack = stackBuf ??= new int[256]; int sp = 0; stack[sp++] = 0;
            while (sp > 0)
            {
                int n = stack[--sp];
                if (box[n * 6] > hi.x || box[n * 6 + 3] < lo.x || box[n * 6 + 1] > hi.y || box[n * 6 + 4] < lo.y
                    || box[n * 6 + 2] > hi.z || box[n * 6 + 5] < lo.z) continue;
                int first = node[n * 3];
                if (first >= 0)
                {
                    if (sp + 2 > stack.Length) { Array.Resize(ref stack, stack.Length * 2); stackBuf = stack; }
                    stack[sp++] = first; stack[sp++] = first + 1; continue;
                }
                for (int i = node[n * 3 + 1], e = i + node[n * 3 + 2]; i < e; i++) result.Add(order[i]);
            }
        }

        /// <summary>Nearest triangle hit by the ray o + d*t (t in [0, tmax]); cull as in Geo.RayTriangle.</summary>
        public bool Raycast(Vector3 o, Vector3 d, float tmax, int cull, out float t, out int tri)
        {
            t = tmax; tri = -1;
            if (TriangleCount == 0) return false;
            var inv = Geo.Inverse(d);
            var stack = stackBuf ??= new int[256]; int sp = 0; stack[sp++] = 0;
            while (sp > 0)
            {
                int n = stack[--sp];
                if (!Geo.RayAabb(o, inv, t, BMin(n), BMax(n))) continue;
                int first = node[n * 3];
                if (first >= 0)
                {
                    if (sp + 2 > stack.Length) { Array.Resize(ref stack, stack.Length * 2); stackBuf = stack; }
                    stack[sp++] = first; stack[sp++] = first + 1; continue;
                }
                for (int i = node[n * 3 + 1], e = i + node[n * 3 + 2]; i < e; i++)
                {
                    int tr = order[i];
                    Triangle(tr, out var a, out var b, out var c);
                    if (Geo.RayTriangle(o, d, a, b, c, cull, t, out float th)) { t = th; tri = tr; }
                }
            }
            return tri >= 0;
        }
    }
}
