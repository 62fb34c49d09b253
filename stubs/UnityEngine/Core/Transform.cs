// Stand-in for Unity's Transform: the parent-child hierarchy and local-to-world maths.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        Transform parentTransform;
        internal List<Transform> Children = new List<Transform>();
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;

        static int changes;
        int version = ++changes;

        /// <summary>Grows whenever this transform or any of its parents moves or is reparented, so a cached world pose can tell it is stale.</summary>
        internal int WorldVersion
        {
            get
            {
                int v = version;
                for (var p = parentTransform; p != null; p = p.parentTransform) if (p.version > v) v = p.version;
                return v;
            }
        }

        public Vector3 localPosition { get => localPos; set { localPos = value; version = ++changes; } }
        public Quaternion localRotation { get => localRot; set { localRot = value; version = ++changes; } }
        public Vector3 localScale { get => localScl; set { localScl = value; version = ++changes; } }

        public Vector3 position
        {
            get => parentTransform == null ? localPos : parentTransform.TransformPoint(localPos);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRot : parentTransform.rotation * localRot;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        internal Vector3 lossyScale => parentTransform == null ? localScl : Vector3.Scale(parentTransform.lossyScale, localScl);
        /// <summary>
        /// This is read-only here, while Unity's Transform.eulerAngles can also be set.
        /// </summary>
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        internal Vector3 up => rotation * Vector3.up;

        /// <summary>
        /// This is read-only here, while in Unity assigning Transform.parent reparents the
        /// transform as SetParent does.
        /// </summary>
        public Transform parent => parentTransform;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

        public Transform Find(string n)
        {
            Transform at = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in at.Children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                at = next;
            }
            return at;
        }

        public void SetAsLastSibling()
        {
            if (parentTransform == null) return;
            parentTransform.Children.Remove(this);
            parentTransform.Children.Add(this);
        }

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentTransform) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            parentTransform?.Children.Remove(this);
            parentTransform = parent;
            parent?.Children.Add(this);
            version = ++changes;
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                localScale = parent == null ? scale : Divide(scale, parent.lossyScale);
            }
            if (wasActive != gameObject.activeInHierarchy) Loop.ActivationChanged(gameObject, !wasActive);
        }

        /// <summary>Moves this transform's place in the hierarchy and its pose to the component that replaces it.</summary>
        internal void HandOver(Transform to)
        {
            to.localPos = localPos; to.localRot = localRot; to.localScl = localScl;
            to.parentTransform = parentTransform;
            to.version = ++changes;
            if (parentTransform != null) parentTransform.Children[parentTransform.Children.IndexOf(this)] = to;
            to.Children = Children;
            foreach (var c in Children) c.parentTransform = to;
            Children = new List<Transform>();
            parentTransform = null;
        }
        internal void Detach()
        {
            parentTransform?.Children.Remove(this);
            parentTransform = null;
            version = ++changes;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            var p = localPos + localRot * Vector3.Scale(localScl, position);
            return parentTransform == null ? p : parentTransform.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            var p = parentTransform == null ? position : parentTransform.InverseTransformPoint(position);
            return Divide(Quaternion.Inverse(localRot) * (p - localPos), localScl);
        }
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(xAngle, yAngle, zAngle, Space.Self);
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            var q = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.Self) localRotation = localRot * q;
            else rotation = q * rotation;
        }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(Div(a.x, b.x), Div(a.y, b.y), Div(a.z, b.z));
    }
}
