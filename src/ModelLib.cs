using System.Collections.Generic;
using UnityEngine;

namespace Talsaro
{
    /// <summary>ModelLib — finds models packaged under Assets/Resources/Models/&lt;key&gt; and instances
    /// them, falling back to primitives when a model is absent. Drop an FBX at
    /// Assets/Resources/Models/Skitter.fbx and the matching creature gets a real body next run.</summary>
    public static class ModelLib
    {
        /// <summary>
        /// Missing models are also cached, as null, so Has on an absent key asks Resources only
        /// once.
        /// </summary>
        static readonly Dictionary<string, GameObject> cache = new Dictionary<string, GameObject>();
        static readonly Dictionary<string, AnimationClip[]> clipCache = new Dictionary<string, AnimationClip[]>();

        public static bool Has(string key) { return !string.IsNullOrEmpty(key) && Load(key) != null; }

        static GameObject Load(string key)
        {
            if (cache.TryGetValue(key, out var g)) return g;
            g = Resources.Load<GameObject>("Models/" + key);
            cache[key] = g;
            return g;
        }

        /// <summary>Animation clips for a model: clips stored as sub-assets of its own FBX first, then
        /// any standalone .fbx under Models/&lt;key&gt;@&lt;anim&gt; (the Mixamo pack pattern — animation-only FBX).</summary>
        public static AnimationClip[] Clips(string key)
        {
            if (clipCache.TryGetValue(key, out var c)) return c;
            var list = new List<AnimationClip>();
            foreach (var cl in Resources.LoadAll<AnimationClip>("Models/" + key))
                if (!cl.name.StartsWith("__preview__")) list.Add(cl);
            // Loads every asset under Models to find names of the form "key@". The result is
            // cached per key even when empty, so this scan runs once.
            foreach (var g in Resources.LoadAll<GameObject>("Models"))
                if (g.name.StartsWith(key + "@"))
                    foreach (var cl in Resources.LoadAll<AnimationClip>("Models/" + g.name))
                        if (!cl.name.StartsWith("__preview__")) list.Add(cl);
            return clipCache[key] = list.ToArray();
        }

        /// <summary>Instance a model under parent, normalized: feet at parent.y,
        /// scaled so its height equals targetHeight (when &gt; 0).</summary>
        public static GameObject Spawn(string key, Transform parent, float targetHeight = 0, bool shadows = true)
        {
            var prefab = string.IsNullOrEmpty(key) ? null : Load(key);
            if (prefab == null) return null;
            var go = Object.Instantiate(prefab, parent, false);
            go.name = key;
            // The pose is reset before measuring, so the Front marker and the bounds are read
            // relative to the parent.
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            var rends = go.GetComponentsInChildren<Renderer>();
            // unified per-asset material (the models bring their own but it can't be edited). A "@clip" key re-uses the base material.
            var mat = Resources.Load<Material>("Models/Materials/" + key.Split('@')[0]);
            if (mat != null) foreach (var r in rends) { var mm = r.sharedMaterials; for (int i = 0; i < mm.Length; i++) mm[i] = mat; r.sharedMaterials = mm; }
            // if the model carries a Front marker, turn it to face the parent's +z
            var front = FindChild(go.transform, "Front");
            // The marker offset is flattened so that only yaw changes. A marker within 0.01 units
            // of the pivot is ignored.
            if (front != null) { var fl = go.transform.InverseTransformPoint(front.position); fl.y = 0; if (fl.sqrMagnitude > 1e-4f) go.transform.localRotation = Quaternion.FromToRotation(fl.normalized, Vector3.forward); }
            if (rends.Length > 0 && targetHeight > 0)
            {
                var b = Bounds(go);
                float h = b.size.y;
                if (h > 0.001f)
                {
                    // A model 4 units tall with targetHeight 2 gets s = 0.5, which multiplies the
                    // prefab's own scale.
                    float s = targetHeight / h;
                    go.transform.localScale *= s;
                    // Scaling about the pivot moves the bottom, so the bounds are measured again.
                    // The feet are then moved to the parent's y, or to 0 without a parent.
                    b = Bounds(go);
                    go.transform.position += Vector3.up * ((parent ? parent.position.y : 0) - b.min.y);
                }
            }
            foreach (var r in rends)
            {
                r.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
                if (r is SkinnedMeshRenderer smr) smr.updateWhenOffscreen = false;
            }
            return go;
        }

        public static Bounds Bounds(GameObject go)
        {
            var rs = go.GetComponentsInChildren<Renderer>();
            // With no renderers, callers get a unit box at the object's position, so the size is 1
            // rather than 0.
            if (rs.Length == 0) return new Bounds(go.transform.position, Vector3.one);
            // Starts from the first renderer's bounds so that the world origin is not pulled into
            // the box.
            var b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            return b;
        }

        public static Transform FindChild(Transform root, string name)
        {
            // Includes inactive children and the root itself. The first match in hierarchy order
            // wins.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        /// <summary>Orient a rifle model that carries "Grip" and "Muzzle" marker empties: scales it to
        /// 'length', rotates so muzzle-grip runs along +z, and returns the muzzle position in holder
        /// space. Without markers falls back to a uniform fit-to-length scale.</summary>
        public static Vector3 OrientWeapon(GameObject model, Transform holder, float length)
        {
            var muzzle = FindChild(model.transform, "Muzzle");
            var grip = FindChild(model.transform, "Grip");
            // Rotation is cleared first so the measurements below start from the model's rest
            // pose.
            model.transform.localRotation = Quaternion.identity;
            if (muzzle == null || grip == null)
            {
                var b = Bounds(model);
                // The longest horizontal extent is fitted to length. The 0.01 floor avoids
                // dividing by zero on a flat model. The muzzle is then taken to be at +z length.
                float s = length / Mathf.Max(b.size.x, b.size.z, 0.01f);
                model.transform.localScale *= s;
                return new Vector3(0, 0, length);
            }
            var dir = holder.InverseTransformDirection(muzzle.position - grip.position);
            model.transform.localRotation = Quaternion.FromToRotation(dir.normalized, Vector3.forward);
            float d = Vector3.Distance(muzzle.position, grip.position);
            if (d > 1e-4f) model.transform.localScale *= length / d;
            // Runs after the rotation and scale, since both of them move the grip.
            model.transform.localPosition -= holder.InverseTransformPoint(grip.position); // grip at holder origin
            return holder.InverseTransformPoint(muzzle.position);
        }

        /// <summary>Find a descendant by partial name (case-insensitive) — the rigs here follow
        /// Mixamo-style bone naming ("mixamorig:LeftHand") or the generator's plain names.</summary>
        public static Transform FindBone(Transform root, params string[] names)
        {
            // Inactive bones are not searched.
            var all = root.GetComponentsInChildren<Transform>();
            foreach (var t in all)
            {
                // "mixamorig:Left_Hand" normalizes to "lefthand". Exact matches across all bones
                // win before any substring match, so "hand" does not grab "LeftHandIndex1" when a
                // plain "Hand" exists.
                var n = t.name.ToLowerInvariant().Replace("mixamorig:", "").Replace("_", "").Replace(" ", "");
                foreach (var want in names)
                    if (n == want.ToLowerInvariant()) return t;
            }
            foreach (var t in all)
            {
                var n = t.name.ToLowerInvariant();
                foreach (var want in names)
                    if (n.Contains(want.ToLowerInvariant())) return t;
            }
            return null;
        }

        /// <summary>Primitive fallback piece (collider stripped unless collider=true).</summary>
        public static GameObject Prim(PrimitiveType t, Transform parent, Vector3 pos, Vector3 scale, Material m,
            Quaternion? rot = null, bool collider = true)
        {
            var go = GameObject.CreatePrimitive(t);
            // Destroy is deferred, so the collider still exists until the end of this frame.
            if (!collider) Object.Destroy(go.GetComponent<Collider>());
            else if (t == PrimitiveType.Cylinder) // a cylinder's default capsule collider has rounded ends — convex mesh cage instead
            {
                Object.DestroyImmediate(go.GetComponent<Collider>());
                // Convex is required for a mesh collider used on a non-kinematic rigidbody or as a
                // trigger.
                var mc = go.AddComponent<MeshCollider>(); mc.sharedMesh = go.GetComponent<MeshFilter>().sharedMesh; mc.convex = true;
            }
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            go.transform.localRotation = rot ?? Quaternion.identity;
            go.GetComponent<Renderer>().sharedMaterial = m;
            return go;
        }
    }
}
