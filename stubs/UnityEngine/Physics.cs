// Stand-in for the Unity engine: colliders, raycasts that hit nothing, and trigger overlaps on the board plane (X/Z).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        [field: SerializeField]
        public bool enabled { get; set; } = true;

        [field: SerializeField]
        public bool isTrigger { get; set; }

        // the collider's outline on the board plane (x, z), a convex polygon in world coordinates
        internal virtual Vector2[] Outline() => new Vector2[0];
    }

    public class BoxCollider : Collider
    {
        [field: SerializeField]
        public Vector3 center { get; set; }

        [field: SerializeField]
        public Vector3 size { get; set; } = new Vector3(1, 1, 1);

        internal override Vector2[] Outline()
        {
            var rotation = transform.rotation;
            var middle = transform.position + rotation * center;
            var right = rotation * new Vector3(size.x / 2, 0, 0);
            var forward = rotation * new Vector3(0, 0, size.z / 2);
            return new[]
            {
                Flat(middle + right + forward), Flat(middle + right - forward),
                Flat(middle - right - forward), Flat(middle - right + forward)
            };
        }

        internal static Vector2 Flat(Vector3 v) => new Vector2(v.x, v.z);
    }

    public class MeshCollider : Collider
    {
        [field: SerializeField]
        public Mesh sharedMesh { get; set; }

        [field: SerializeField]
        public bool convex { get; set; }

        internal override Vector2[] Outline()
        {
            if (sharedMesh == null)
            {
                return new Vector2[0];
            }
            var rotation = transform.rotation;
            var position = transform.position;
            return Triggers.ConvexHull(sharedMesh.vertices.Select(v => BoxCollider.Flat(position + rotation * v)).ToList());
        }
    }

    public static class Physics
    {
        /// <summary>
        /// Every ray misses here and hitInfo stays default; Unity casts the ray against the
        /// colliders in the scene.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = new RaycastHit();
            return false;
        }
    }

    // OnTriggerEnter(other) when two trigger colliders start to overlap: sent to the components of each collider's
    // object and of its parents, as Unity does for compound colliders
    internal static class Triggers
    {
        private const float Epsilon = 1E-3f;
        private static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        internal static void Clear() => touching.Clear();

        internal static void Check()
        {
            // Only colliders that are themselves triggers take part here; in Unity a trigger
            // touching a plain collider also raises OnTriggerEnter, and a Rigidbody is needed on
            // one side. OnTriggerStay and OnTriggerExit are never sent.
            var active = Engine.colliders
                .Where(c => !c.destroyed && c.enabled && c.isTrigger && c.gameObject.activeInHierarchy)
                .Select(c => (collider: c, outline: c.Outline()))
                .Where(c => c.outline.Length > 0)
                .Select(c => (c.collider, c.outline, minX: c.outline.Min(p => p.x), maxX: c.outline.Max(p => p.x),
                    minY: c.outline.Min(p => p.y), maxY: c.outline.Max(p => p.y)))
                .OrderBy(c => c.minX)
                .ToArray();
            var now = new HashSet<(Collider, Collider)>();
            var entered = new List<(Collider, Collider)>();
            for (var i = 0; i < active.Length; i++)
            {
                for (var j = i + 1; j < active.Length && active[j].minX < active[i].maxX - Epsilon; j++)
                {
                    var a = active[i];
                    var b = active[j];
                    if (b.minY >= a.maxY - Epsilon || a.minY >= b.maxY - Epsilon || !Overlap(a.outline, b.outline))
                    {
                        continue;
                    }
                    var pair = a.collider.GetHashCode() < b.collider.GetHashCode() ? (a.collider, b.collider) : (b.collider, a.collider);
                    now.Add(pair);
                    if (!touching.Contains(pair))
                    {
                        entered.Add(pair);
                    }
                }
            }
            touching = now;
            foreach (var (a, b) in entered)
            {
                Send(a, b);
                Send(b, a);
            }
        }

        private static void Send(Collider collider, Collider other)
        {
            for (var t = collider.transform; t != null; t = t.parentTransform)
            {
                foreach (var component in t.gameObject.components.OfType<MonoBehaviour>().ToArray())
                {
                    Engine.Call(component, Messages.Find(component.GetType(), "OnTriggerEnter", new[] { typeof(Collider) }), other);
                }
            }
        }

        // separating axis test for two convex polygons; touching edges do not count
        private static bool Overlap(Vector2[] a, Vector2[] b) => !HasSeparatingAxis(a, b) && !HasSeparatingAxis(b, a);

        private static bool HasSeparatingAxis(Vector2[] polygon, Vector2[] other)
        {
            for (var i = 0; i < polygon.Length; i++)
            {
                var edge = polygon[(i + 1) % polygon.Length] - polygon[i];
                var axis = new Vector2(-edge.y, edge.x).normalized;
                if (axis.x == 0 && axis.y == 0)
                {
                    continue;
                }
                Project(polygon, axis, out var minA, out var maxA);
                Project(other, axis, out var minB, out var maxB);
                if (maxA <= minB + Epsilon || maxB <= minA + Epsilon)
                {
                    return true;
                }
            }
            return false;
        }

        private static void Project(Vector2[] polygon, Vector2 axis, out float min, out float max)
        {
            min = float.PositiveInfinity;
            max = float.NegativeInfinity;
            foreach (var p in polygon)
            {
                var d = p.x * axis.x + p.y * axis.y;
                min = Math.Min(min, d);
                max = Math.Max(max, d);
            }
        }

        // Andrew's monotone chain
        internal static Vector2[] ConvexHull(List<Vector2> points)
        {
            var sorted = points.Distinct().OrderBy(p => p.x).ThenBy(p => p.y).ToList();
            if (sorted.Count < 3)
            {
                return sorted.ToArray();
            }
            var hull = new List<Vector2>();
            for (var pass = 0; pass < 2; pass++)
            {
                var start = hull.Count;
                foreach (var p in sorted)
                {
                    while (hull.Count >= start + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0)
                    {
                        hull.RemoveAt(hull.Count - 1);
                    }
                    hull.Add(p);
                }
                hull.RemoveAt(hull.Count - 1);
                sorted.Reverse();
            }
            return hull.ToArray();
        }

        private static float Cross(Vector2 o, Vector2 a, Vector2 b) => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
    }
}
