// Stand-in for the Unity engine's 2D physics queries (Physics2D, colliders, RaycastHit2D,
// LayerMask) and Camera so the mod runs here. Queries test rays and boxes against the enabled box
// and circle colliders on active objects, axis-aligned.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode2D { Force = 0, Impulse = 1 }

    public class Collider2D : Behaviour
    {
        public bool isTrigger;
        internal Vector2 Center => transform.position;
        internal virtual bool Raycast(Vector2 o, Vector2 d, out float dist, out Vector2 normal) { dist = 0f; normal = default; return false; }
        internal virtual bool OverlapsBox(Vector2 center, Vector2 half) => false;
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = new Vector2(1f, 1f);

        internal Vector2 Half
        {
            get { Vector3 s = transform.lossyScale; return new Vector2(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y)) * 0.5f; }
        }

        internal override bool Raycast(Vector2 o, Vector2 d, out float dist, out Vector2 normal)
        {
            Vector2 c = Center, h = Half;
            Vector2 min = c - h, max = c + h;
            dist = 0f; normal = -d;
            if (o.x >= min.x && o.x <= max.x && o.y >= min.y && o.y <= max.y) return true;
            float tEnter = float.NegativeInfinity, tExit = float.PositiveInfinity;
            Vector2 n = Vector2.zero;
            if (!Slab(o.x, d.x, min.x, max.x, ref tEnter, ref tExit, ref n, new Vector2(1f, 0f))) return false;
            if (!Slab(o.y, d.y, min.y, max.y, ref tEnter, ref tExit, ref n, new Vector2(0f, 1f))) return false;
            if (tEnter < 0f || tEnter > tExit) return false;
            dist = tEnter; normal = n;
            return true;
        }

        private static bool Slab(float o, float d, float min, float max, ref float tEnter, ref float tExit, ref Vector2 n, Vector2 axis)
        {
            if (Math.Abs(d) < 1e-8f) return o >= min && o <= max;
            float t1 = (min - o) / d, t2 = (max - o) / d;
            Vector2 n1 = -axis;
            if (t1 > t2) { (t1, t2) = (t2, t1); n1 = axis; }
            if (t1 > tEnter) { tEnter = t1; n = n1; }
            if (t2 < tExit) tExit = t2;
            return true;
        }

        internal override bool OverlapsBox(Vector2 center, Vector2 half)
        {
            Vector2 c = Center, h = Half;
            return Math.Abs(c.x - center.x) <= h.x + half.x && Math.Abs(c.y - center.y) <= h.y + half.y;
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius = 0.5f;

        internal float WorldRadius
        {
            get { Vector3 s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Abs(s.y)); }
        }

        internal override bool Raycast(Vector2 o, Vector2 d, out float dist, out Vector2 normal)
        {
            Vector2 c = Center; float r = WorldRadius;
            Vector2 oc = o - c;
            dist = 0f; normal = -d;
            if (oc.sqrMagnitude <= r * r) return true;
            float b = Vector2.Dot(oc, d), cc = oc.sqrMagnitude - r * r;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            float t = -b - (float)Math.Sqrt(disc);
            if (t < 0f) return false;
            dist = t;
            normal = (o + d * t - c).normalized;
            return true;
        }

        internal override bool OverlapsBox(Vector2 center, Vector2 half)
        {
            Vector2 c = Center; float r = WorldRadius;
            float dx = Math.Max(Math.Abs(c.x - center.x) - half.x, 0f), dy = Math.Max(Math.Abs(c.y - center.y) - half.y, 0f);
            return dx * dx + dy * dy <= r * r;
        }
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Vector2 point { get; internal set; }
        public Vector2 normal { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public static class Physics2D
    {
        private static IEnumerable<Collider2D> Colliders()
            => Object.FindObjectsOfType<Collider2D>().Where(c => c.enabled);

        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity)
        {
            Vector2 d = direction.normalized;
            var hits = new List<RaycastHit2D>();
            foreach (Collider2D c in Colliders())
                if (c.Raycast(origin, d, out float dist, out Vector2 n) && dist <= distance)
                    hits.Add(new RaycastHit2D { collider = c, point = origin + d * dist, normal = n, distance = dist });
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity)
            => RaycastAll(origin, direction, distance).FirstOrDefault();

        /// <summary>
        /// The angle argument is ignored and the box is always axis-aligned here, unlike Unity,
        /// which rotates it by angle degrees.
        /// </summary>
        public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle)
            => Colliders().Where(c => c.OverlapsBox(point, new Vector2(Math.Abs(size.x), Math.Abs(size.y)) * 0.5f)).ToArray();
    }

    public static class LayerMask
    {
        /// <summary>
        /// Only Default resolves here and any other name gives -1, while Unity also resolves its
        /// other built-in layers such as UI.
        /// </summary>
        public static int NameToLayer(string layerName) => layerName == "Default" ? 0 : -1;
    }

    public sealed class Camera : Behaviour
    {
        public float orthographicSize = 5f;
        public float aspect = 16f / 9f;
        /// <summary>
        /// Any camera on an active object qualifies here, while Unity returns the first enabled
        /// camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault();
    }
}
