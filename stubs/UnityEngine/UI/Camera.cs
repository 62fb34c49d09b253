// Stand-in for Unity's Camera: Camera.main, the camera settings, and projection math from the camera's transform, field of view (or orthographic size), clip planes and the screen size.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> cameras = new List<Camera>();
        float? aspectSet;

        /// <summary>The first enabled, active camera tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                for (int i = 0; i < cameras.Count; i++)
                {
                    var c = cameras[i];
                    if (c == null) { cameras.RemoveAt(i--); continue; }
                    if (c.isActiveAndEnabled && c.gameObject.tag == "MainCamera") return c;
                }
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(49f / 255f, 77f / 255f, 121f / 255f, 5f / 255f);
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;

        /// <summary>The target texture's size, else the screen's.</summary>
        internal int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        internal int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        /// <summary>Width over height of the target (texture or screen) unless set.</summary>
        public float aspect
        {
            get => aspectSet ?? (pixelHeight > 0 ? pixelWidth / (float)pixelHeight : 1f);
            set => aspectSet = value;
        }

        internal override void OnStandInAdded() { cameras.Add(this); }
        internal override void OnStandInDestroyed() { cameras.Remove(this); }

        // Half extents of the view at one unit of depth (perspective) or in world units (orthographic).
        void HalfExtents(out float hx, out float hy)
        {
            hy = orthographic ? orthographicSize : (float)Math.Tan(fieldOfView * 0.5 * Math.PI / 180.0);
            hx = hy * aspect;
        }

        /// <summary>Screen pixels; z is the distance in front of the camera along its forward axis.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var t = transform;
            var d = position - t.position;
            float x = Vector3.Dot(d, t.right), y = Vector3.Dot(d, t.up), z = Vector3.Dot(d, t.forward);
            HalfExtents(out float hx, out float hy);
            float w = orthographic ? 1f : z;
            float vx = (x / (w * hx)) * 0.5f + 0.5f, vy = (y / (w * hy)) * 0.5f + 0.5f;
            return new Vector3(vx * pixelWidth, vy * pixelHeight, z);
        }

        /// <summary>A ray from the near plane through the viewport point (0..1 on each axis).</summary>
        public Ray ViewportPointToRay(Vector3 pos)
        {
            var t = transform;
            HalfExtents(out float hx, out float hy);
            float dx = (pos.x * 2f - 1f) * hx, dy = (pos.y * 2f - 1f) * hy;
            float n = nearClipPlane;
            if (orthographic)
                return new Ray(t.position + t.right * dx + t.up * dy + t.forward * n, t.forward);
            var dir = t.right * dx + t.up * dy + t.forward;
            return new Ray(t.position + dir * n, dir.normalized);
        }
    }
}
