// Stand-in for Unity's CharacterController: an upright capsule that collides and slides, climbs steps and tracks grounding.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class CharacterController : Collider
    {
        Vector3 c;
        float r = 0.5f, h = 2f;

        public Vector3 center { get => c; set { c = value; Invalidate(); } }
        public float radius { get => r; set { r = value; Invalidate(); } }
        public float height { get => h; set { h = value; Invalidate(); } }
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;
        public bool isGrounded { get; private set; }

        internal override void UpdateShape()
        {
            float sx = Math.Abs(pose.s.x), sy = Math.Abs(pose.s.y), sz = Math.Abs(pose.s.z);
            SetCapsule(pose.Point(c), Vector3.up, r * Math.Max(sx, sz), h * sy);
        }

        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || !gameObject.activeInHierarchy) return CollisionFlags.None;
            // Unity's minMoveDistance: shorter moves are ignored.
            if (motion.sqrMagnitude < 0.001f * 0.001f) return CollisionFlags.None;
            var t = transform;
            var start = t.position;
            var end = CharacterMotor.Move(this, start, motion, out var flags, out bool grounded);
            t.position = end;
            isGrounded = grounded;
            return flags;
        }
    }

    /// <summary>The CharacterController's movement. It ignores its own GameObject's colliders and those below it, and
    /// triggers. The motion is split into an up pass (plus the step offset when
    /// grounded), a sideways pass and a down pass (taking the step offset back), each moved in short substeps that are
    /// pushed out of every overlapping shape. Walkable contacts push straight up, so the capsule neither slides down
    /// walkable slopes nor climbs steep ones.</summary>
    internal static class CharacterMotor
    {
        enum Pass { Up, Side, Down }

        [ThreadStatic] static List<Prim> prims;

        struct Ctx
        {
            public Vector3 offA, offB;  // capsule segment ends relative to the transform position
            public float re;            // radius plus skin: the distance kept from other shapes
            public float cosSlope;
            public CollisionFlags flags;
        }

        public static Vector3 Move(CharacterController cc, Vector3 start, Vector3 motion, out CollisionFlags flags, out bool grounded)
        {
            cc.Sync();
            var shape = cc.shape;
            var ctx = new Ctx
            {
                offA = shape.a - start, offB = (shape.kind == PrimKind.Capsule ? shape.b : shape.a) - start,
                re = shape.r + Math.Max(cc.skinWidth, 0f),
                cosSlope = (float)Math.Cos(Mathf.Clamp(cc.slopeLimit, 0f, 90f) * Mathf.Deg2Rad),
            };
            float lift = cc.isGrounded && motion.y <= 1e-6f && (motion.x * motion.x + motion.z * motion.z) > 1e-12f ? Math.Max(cc.stepOffset, 0f) : 0f;

            var list = prims ??= new List<Prim>();
            list.Clear();
            float reach = motion.magnitude + lift + ctx.re * 2f + 0.25f;
            var pad = new Vector3(reach, reach, reach);
            Vector3 a0 = start + ctx.offA, b0 = start + ctx.offB;
            Vector3 lo = Vector3.Min(a0, b0), hi = Vector3.Max(a0, b0);
            Physics.CollectPrims(lo - pad, hi + pad, cc.gameObject, list);

            var pos = start;
            Resolve(ref ctx, list, ref pos, pos, Pass.Side, 8);
            var from = pos;
            var end = Run(ref ctx, list, from, motion, lift);
            grounded = Grounded(ref ctx, list, end);
            if (lift > 0f && end.y > from.y + 1e-3f && !grounded)
            {
                // Stepping up onto something that is not walkable ground is not allowed: move again without the step.
                ctx.flags = CollisionFlags.None;
                end = Run(ref ctx, list, from, motion, 0f);
                grounded = Grounded(ref ctx, list, end);
            }
            if (grounded) ctx.flags |= CollisionFlags.Below;
            flags = ctx.flags;
            return end;
        }

        static Vector3 Run(ref Ctx ctx, List<Prim> list, Vector3 pos, Vector3 motion, float lift)
        {
            float up = Math.Max(motion.y, 0f), down = Math.Max(-motion.y, 0f);
            var y0 = pos.y;
            if (up + lift > 0f) Sweep(ref ctx, list, ref pos, new Vector3(0f, up + lift, 0f), Pass.Up);
            float lifted = Math.Max(0f, Math.Min(lift, pos.y - y0 - up));
            var side = new Vector3(motion.x, 0f, motion.z);
            if (side.sqrMagnitude > 0f) Sweep(ref ctx, list, ref pos, side, Pass.Side);
            if (down + lifted > 0f) Sweep(ref ctx, list, ref pos, new Vector3(0f, -(down + lifted), 0f), Pass.Down);
            return pos;
        }

        static void Sweep(ref Ctx ctx, List<Prim> list, ref Vector3 pos, Vector3 disp, Pass pass)
        {
            float len = disp.magnitude;
            float maxStep = Math.Max(ctx.re * 0.45f, 0.02f);
            int n = Math.Min(Math.Max(1, (int)Math.Ceiling(len / maxStep)), 400);
            var step = disp / n;
            for (int i = 0; i < n; i++)
            {
                var prev = pos;
                pos += step;
                if (!Resolve(ref ctx, list, ref pos, prev, pass, 6)) { pos = prev; break; }
            }
        }

        /// <summary>Pushes the capsule out of every shape it overlaps; false when it stays stuck.</summary>
        static bool Resolve(ref Ctx ctx, List<Prim> list, ref Vector3 pos, Vector3 prev, Pass pass, int iterations)
        {
            float worst = 0f;
            for (int it = 0; it < iterations; it++)
            {
                worst = 0f;
                var refPt = prev + (ctx.offA + ctx.offB) * 0.5f;
                for (int i = 0; i < list.Count; i++)
                {
                    float d = Geo.Contact(list[i], pos + ctx.offA, pos + ctx.offB, refPt, out var onSeg, out var onShape, out var n, out var ns, out bool face);
                    float pen = ctx.re - d;
                    if (pen <= 1e-5f) continue;
                    worst = Math.Max(worst, pen);
                    pos += Push(ref ctx, pass, pen, d, onSeg, onShape, n, ns, face);
                }
                if (worst <= 1e-5f) return true;
            }
            return worst < 0.05f;
        }

        static Vector3 Push(ref Ctx ctx, Pass pass, float pen, float d, Vector3 onSeg, Vector3 onShape, Vector3 n, Vector3 ns, bool face)
        {
            pen += 1e-5f;
            if (n.y <= -0.5f) ctx.flags |= CollisionFlags.Above;
            else if (n.y < 0.5f) ctx.flags |= CollisionFlags.Sides;
            // Sideways only a walkable contact normal lifts the capsule (slopes, crests); going down, resting on the
            // edge of walkable ground is enough, so a capsule that stepped up part way over a ledge stays on it.
            bool walkable = ns.y >= ctx.cosSlope - 1e-4f && n.y > 0.05f && (pass == Pass.Down || n.y >= ctx.cosSlope - 1e-4f);
            if (walkable && pass != Pass.Up)
            {
                float dy;
                if (face || d <= 0f) dy = pen / n.y;
                else
                {
                    // Resting on an edge or corner: lift until that point is re away.
                    float dx = onSeg.x - onShape.x, dz = onSeg.z - onShape.z, hz2 = dx * dx + dz * dz;
                    dy = hz2 < ctx.re * ctx.re ? onShape.y - onSeg.y + (float)Math.Sqrt(ctx.re * ctx.re - hz2) : pen / n.y;
                }
                return new Vector3(0f, Mathf.Clamp(dy, 0f, ctx.re * 2f), 0f);
            }
            if (pass == Pass.Side && n.y > 0f)
            {
                // Too steep to walk up: it blocks like a wall.
                float hl = (float)Math.Sqrt(n.x * n.x + n.z * n.z);
                if (hl > 0.2f) return new Vector3(n.x, 0f, n.z) / hl * Math.Min(pen / hl, ctx.re * 2f);
            }
            return n * pen;
        }

        /// <summary>Whether the capsule rests, within a small probe, on ground no steeper than the slope limit.</summary>
        static bool Grounded(ref Ctx ctx, List<Prim> list, Vector3 pos)
        {
            const float probe = 0.02f;
            var refPt = pos + (ctx.offA + ctx.offB) * 0.5f;
            for (int i = 0; i < list.Count; i++)
            {
                float d = Geo.Contact(list[i], pos + ctx.offA, pos + ctx.offB, refPt, out _, out _, out var n, out var ns, out _);
                if (d <= ctx.re + probe && n.y > 0.05f && ns.y >= ctx.cosSlope - 1e-4f) return true;
            }
            return false;
        }
    }
}
