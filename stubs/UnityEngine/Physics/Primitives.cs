// Stand-in for Unity's built-in primitive meshes and the colliders GameObject.CreatePrimitive gives them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Builds a cached mesh for each PrimitiveType and attaches the renderer and collider
    /// components that Unity's CreatePrimitive would. MeshOf builds the mesh from a private
    /// Builder, which collects vertices, normals, UVs and triangle indices. It stores the result in
    /// a static dictionary and rebuilds it only once the cached mesh has been destroyed, so every
    /// object of a given type shares one mesh. Build sets that shared mesh on the new object and
    /// picks the collider by type: Capsule and Cylinder both get a CapsuleCollider, and Plane and
    /// Quad get a MeshCollider over the same mesh.
    /// </summary>
    internal static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();

        internal static void Build(GameObject go, PrimitiveType t)
        {
            var mesh = MeshOf(t);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (t)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
        }

        internal static Mesh MeshOf(PrimitiveType t)
        {
            if (meshes.TryGetValue(t, out var m) && m) return m;
            var b = new Builder();
            switch (t)
            {
                case PrimitiveType.Cube:
                    b.Quad(new Vector3(0.5f, 0, 0), new Vector3(0, 0, 0.5f), new Vector3(0, 0.5f, 0));
                    b.Quad(new Vector3(-0.5f, 0, 0), new Vector3(0, 0.5f, 0), new Vector3(0, 0, 0.5f));
                    b.Quad(new Vector3(0, 0.5f, 0), new Vector3(0.5f, 0, 0), new Vector3(0, 0, 0.5f));
                    b.Quad(new Vector3(0, -0.5f, 0), new Vector3(0, 0, 0.5f), new Vector3(0.5f, 0, 0));
                    b.Quad(new Vector3(0, 0, 0.5f), new Vector3(0, 0.5f, 0), new Vector3(0.5f, 0, 0));
                    b.Quad(new Vector3(0, 0, -0.5f), new Vector3(0.5f, 0, 0), new Vector3(0, 0.5f, 0));
                    break;
                case PrimitiveType.Sphere: b.Revolve(24, 16, 0.5f, 0f); break;
                case PrimitiveType.Capsule: b.Revolve(24, 16, 0.5f, 0.5f); break;
                case PrimitiveType.Cylinder: b.Cylinder(20, 0.5f, 1f); break;
                case PrimitiveType.Quad: b.Quad(Vector3.zero, new Vector3(0.5f, 0, 0), new Vector3(0, 0.5f, 0)); break;
                default: b.Grid(10, 10f); break;
            }
            m = b.ToMesh(t.ToString());
            meshes[t] = m;
            return m;
        }

        sealed class Builder
        {
            readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            readonly List<Vector2> uv = new List<Vector2>();
            readonly List<int> tri = new List<int>();

            int Add(Vector3 p, Vector3 normal, Vector2 t) { v.Add(p); n.Add(normal); uv.Add(t); return v.Count - 1; }

            /// <summary>Adds a triangle wound so its front (Cross(b-a, c-a)) faces `outward`.</summary>
            void Tri(int a, int b, int c, Vector3 outward)
            {
                if (Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), outward) < 0f) { int x = b; b = c; c = x; }
                tri.Add(a); tri.Add(b); tri.Add(c);
            }

            /// <summary>A rectangle centred at c spanning ±u and ±w, facing Cross(w, u).</summary>
            public void Quad(Vector3 c, Vector3 u, Vector3 w)
            {
                var normal = Geo.Norm(Vector3.Cross(w, u), Vector3.up);
                int i0 = Add(c - u - w, normal, new Vector2(0, 0)), i1 = Add(c + u - w, normal, new Vector2(1, 0));
                int i2 = Add(c - u + w, normal, new Vector2(0, 1)), i3 = Add(c + u + w, normal, new Vector2(1, 1));
                Tri(i0, i2, i1, normal); Tri(i2, i3, i1, normal);
            }

            /// <summary>A sphere of radius r, or a capsule when its hemispheres are pulled apart by ±half along Y.</summary>
            public void Revolve(int seg, int rings, float r, float half)
            {
                int cols = seg + 1;
                int start = v.Count;
                for (int j = 0; j <= rings; j++)
                {
                    float lat = Mathf.PI * j / rings - Mathf.PI * 0.5f;
                    float y = (float)Math.Sin(lat) * r, rr = (float)Math.Cos(lat) * r;
                    float off = j * 2 < rings ? -half : j * 2 > rings ? half : 0f;
                    for (int i = 0; i <= seg; i++)
                    {
                        float lon = 2f * Mathf.PI * i / seg;
                        var dir = new Vector3((float)Math.Cos(lon) * rr, y, (float)Math.Sin(lon) * rr);
                        Add(dir + new Vector3(0, off, 0), Geo.Norm(dir, Vector3.up), new Vector2((float)i / seg, (float)j / rings));
                    }
                    if (half > 0f && j * 2 == rings)
                    {
                        // The equator ring is doubled so the straight middle section of a capsule has its own band.
                        for (int i = 0; i <= seg; i++) { var p = v[start + j * cols + i]; v[start + j * cols + i] = p - new Vector3(0, half, 0); }
                        for (int i = 0; i <= seg; i++) { var p = v[start + j * cols + i]; Add(p + new Vector3(0, 2 * half, 0), n[start + j * cols + i], uv[start + j * cols + i]); }
                    }
                }
                int rows = v.Count - start;
                int total = rows / cols;
                for (int j = 0; j < total - 1; j++)
                    for (int i = 0; i < seg; i++)
                    {
                        int a = start + j * cols + i, b = a + 1, c = a + cols, d = c + 1;
                        var centre = (v[a] + v[b] + v[c] + v[d]) * 0.25f;
                        var outward = centre - new Vector3(0, Mathf.Clamp(centre.y, -half, half), 0);
                        if ((v[a] - v[b]).sqrMagnitude > 1e-12f) Tri(a, c, b, outward);
                        if ((v[c] - v[d]).sqrMagnitude > 1e-12f) Tri(b, c, d, outward);
                    }
            }

            public void Cylinder(int seg, float r, float half)
            {
                int start = v.Count;
                for (int i = 0; i <= seg; i++)
                {
                    float a = 2f * Mathf.PI * i / seg;
                    var dir = new Vector3((float)Math.Cos(a), 0, (float)Math.Sin(a));
                    Add(dir * r + new Vector3(0, -half, 0), dir, new Vector2((float)i / seg, 0));
                    Add(dir * r + new Vector3(0, half, 0), dir, new Vector2((float)i / seg, 1));
                }
                for (int i = 0; i < seg; i++)
                {
                    int a = start + i * 2, b = a + 1, c = a + 2, d = a + 3;
                    var outward = (v[a] + v[c]) * 0.5f; outward.y = 0;
                    Tri(a, b, c, outward); Tri(c, b, d, outward);
                }
                for (int s = -1; s <= 1; s += 2)
                {
                    var normal = new Vector3(0, s, 0);
                    int centre = Add(normal * half, normal, new Vector2(0.5f, 0.5f));
                    int ring = v.Count;
                    for (int i = 0; i <= seg; i++)
                    {
                        float a = 2f * Mathf.PI * i / seg;
                        Add(new Vector3((float)Math.Cos(a) * r, s * half, (float)Math.Sin(a) * r), normal,
                            new Vector2(0.5f + (float)Math.Cos(a) * 0.5f, 0.5f + (float)Math.Sin(a) * 0.5f));
                    }
                    for (int i = 0; i < seg; i++) Tri(centre, ring + i, ring + i + 1, normal);
                }
            }

            /// <summary>A res x res grid of the given size on XZ, facing +Y.</summary>
            public void Grid(int res, float size)
            {
                int start = v.Count;
                for (int z = 0; z <= res; z++)
                    for (int x = 0; x <= res; x++)
                        Add(new Vector3(((float)x / res - 0.5f) * size, 0, ((float)z / res - 0.5f) * size), Vector3.up,
                            new Vector2(1f - (float)x / res, 1f - (float)z / res));
                for (int z = 0; z < res; z++)
                    for (int x = 0; x < res; x++)
                    {
                        int i = start + z * (res + 1) + x;
                        Tri(i, i + res + 1, i + 1, Vector3.up); Tri(i + 1, i + res + 1, i + res + 2, Vector3.up);
                    }
            }

            public Mesh ToMesh(string name)
            {
                var m = new Mesh { name = name, vertices = v.ToArray(), uv = uv.ToArray(), triangles = tri.ToArray() };
                m.normals = n.ToArray();
                return m;
            }
        }
    }
}
