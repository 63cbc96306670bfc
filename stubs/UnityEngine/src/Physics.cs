// Stand-in for the Unity engine: physics queries. Raycasts and box overlaps test the box,
// capsule and mesh colliders that exist (enabled, on active objects, in the layer mask); there is no
// simulation. As in Unity, a ray starting inside a collider does not hit it, and mesh backfaces are skipped.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    [Flags]
    public enum MeshColliderCookingOptions { None = 0, CookForFasterSimulation = 2, EnableMeshCleaning = 4, WeldColocatedVertices = 8, UseFastMidphase = 16 }

    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;

        /// <summary>The transform of the hit rigidbody, else of the hit collider.</summary>
        public Transform transform
        {
            get
            {
                if (m_Collider == null) return null;
                var body = m_Collider.GetComponentInParent<Rigidbody>();
                return body != null ? body.transform : m_Collider.transform;
            }
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
    }

    public class Joint : Component { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        internal Matrix4x4 LocalToWorld => transform.localToWorldMatrix;

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Intersect(ray.origin, ray.direction, maxDistance, out float distance, out var normal)) return false;
            hitInfo = new RaycastHit { m_Collider = this, point = ray.GetPoint(distance), normal = normal, distance = distance };
            return true;
        }

        public Vector3 ClosestPoint(Vector3 position) => Closest(position);

        /// <summary>Entry distance along a unit direction, and the surface normal there.</summary>
        internal virtual bool Intersect(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            return false;
        }

        internal virtual Vector3 Closest(Vector3 position) => position;

        /// <summary>Overlap with a box given in its own frame (the collider is mapped into it).</summary>
        internal virtual bool OverlapsBox(Vector3 center, Vector3 halfExtents, Quaternion orientation) => false;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => Physics.TransformBounds(new Bounds(center, size), LocalToWorld);

        internal override bool Intersect(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            normal = Vector3.zero;
            var toLocal = transform.worldToLocalMatrix;
            var o = toLocal.MultiplyPoint3x4(origin);
            var d = toLocal.MultiplyVector(direction);
            var half = size * 0.5f;
            if (!Physics.Slab(o, d, center - half, center + half, out distance, out int axis, out float sign) || distance < 0f || distance > maxDistance)
                return false;
            var local = Vector3.zero;
            local[axis] = sign;
            normal = Physics.NormalToWorld(toLocal, local);
            return true;
        }

        internal override Vector3 Closest(Vector3 position)
        {
            var half = size * 0.5f;
            var local = transform.worldToLocalMatrix.MultiplyPoint3x4(position);
            return LocalToWorld.MultiplyPoint3x4(Vector3.Max(center - half, Vector3.Min(center + half, local)));
        }

        internal override bool OverlapsBox(Vector3 boxCenter, Vector3 halfExtents, Quaternion orientation)
        {
            var half = size * 0.5f;
            var m = LocalToWorld;
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                var c = center + new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
                corners[i] = Physics.ToBoxFrame(m.MultiplyPoint3x4(c), boxCenter, orientation);
            }
            var inv = Quaternion.Inverse(orientation);
            var axes = new[] { inv * m.MultiplyVector(Vector3.right), inv * m.MultiplyVector(Vector3.up), inv * m.MultiplyVector(Vector3.forward) };
            return Physics.ConvexOverlapsBox(corners, axes, halfExtents);
        }
    }

    /// <summary>direction: 0 = X, 1 = Y, 2 = Z axis.</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        /// <summary>The world segment between the two cap centres and the world radius.</summary>
        internal void Segment(out Vector3 p0, out Vector3 p1, out float r)
        {
            var s = transform.lossyScale;
            float axisScale = Math.Abs(s[direction]);
            float other = Math.Max(Math.Abs(s[(direction + 1) % 3]), Math.Abs(s[(direction + 2) % 3]));
            r = radius * other;
            float halfLength = Math.Max(0f, height * axisScale * 0.5f - r);
            var axis = Vector3.zero;
            axis[direction] = 1f;
            var c = transform.TransformPoint(center);
            var worldAxis = transform.rotation * axis;
            p0 = c - worldAxis * halfLength;
            p1 = c + worldAxis * halfLength;
        }

        public override Bounds bounds
        {
            get
            {
                Segment(out var p0, out var p1, out float r);
                var b = new Bounds(p0, Vector3.one * (2f * r));
                b.Encapsulate(new Bounds(p1, Vector3.one * (2f * r)));
                return b;
            }
        }

        internal override bool Intersect(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            Segment(out var p0, out var p1, out float r);
            distance = float.PositiveInfinity;
            normal = Vector3.zero;
            if ((origin - Physics.ClosestOnSegment(p0, p1, origin)).sqrMagnitude < r * r) return false;
            var ba = p1 - p0;
            var oa = origin - p0;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, direction), baoa = Vector3.Dot(ba, oa);
            float a = baba - bard * bard;
            if (baba > 1e-12f && a > 1e-12f)
            {
                float b = baba * Vector3.Dot(direction, oa) - baoa * bard;
                float c = baba * Vector3.Dot(oa, oa) - baoa * baoa - r * r * baba;
                float h = b * b - a * c;
                if (h >= 0f)
                {
                    float t = (-b - (float)Math.Sqrt(h)) / a;
                    float y = baoa + t * bard;
                    if (t >= 0f && y > 0f && y < baba) distance = t;
                }
            }
            foreach (var cap in new[] { p0, p1 })
                if (Physics.RaySphere(origin, direction, cap, r, out float t) && t < distance) distance = t;
            if (float.IsPositiveInfinity(distance) || distance > maxDistance) return false;
            var hit = origin + direction * distance;
            normal = (hit - Physics.ClosestOnSegment(p0, p1, hit)).normalized;
            return true;
        }

        internal override Vector3 Closest(Vector3 position)
        {
            Segment(out var p0, out var p1, out float r);
            var onAxis = Physics.ClosestOnSegment(p0, p1, position);
            return (position - onAxis).sqrMagnitude <= r * r ? position : onAxis + (position - onAxis).normalized * r;
        }

        internal override bool OverlapsBox(Vector3 boxCenter, Vector3 halfExtents, Quaternion orientation)
        {
            Segment(out var p0, out var p1, out float r);
            var a = Physics.ToBoxFrame(p0, boxCenter, orientation);
            var b = Physics.ToBoxFrame(p1, boxCenter, orientation);
            // Alternating projections between the segment and the box converge on the closest pair.
            var p = (a + b) * 0.5f;
            for (int i = 0; i < 24; i++)
            {
                var q = Vector3.Max(-halfExtents, Vector3.Min(halfExtents, p));
                p = Physics.ClosestOnSegment(a, b, q);
            }
            var closest = Vector3.Max(-halfExtents, Vector3.Min(halfExtents, p));
            return (p - closest).sqrMagnitude <= r * r;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Only stored here: Intersect, Closest and OverlapsBox always work on the mesh's own
        /// triangles, whereas Unity uses the cooked convex hull when convex is set.
        /// </summary>
        public bool convex { get; set; }
        /// <summary>
        /// Only stored here; nothing is cooked. In Unity these flags control how the mesh is cooked
        /// for physics.
        /// </summary>
        public MeshColliderCookingOptions cookingOptions { get; set; } = MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.EnableMeshCleaning | MeshColliderCookingOptions.WeldColocatedVertices | MeshColliderCookingOptions.UseFastMidphase;

        public override Bounds bounds => sharedMesh == null ? base.bounds : Physics.TransformBounds(sharedMesh.bounds, LocalToWorld);

        private IEnumerable<(Vector3 a, Vector3 b, Vector3 c)> Triangles()
        {
            var v = sharedMesh.VerticesNoCopy;
            foreach (var tris in sharedMesh.SubMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                    yield return (v[tris[i]], v[tris[i + 1]], v[tris[i + 2]]);
        }

        internal override bool Intersect(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = float.PositiveInfinity;
            normal = Vector3.zero;
            if (sharedMesh == null) return false;
            var toLocal = transform.worldToLocalMatrix;
            // In local space the direction keeps its world length, so t stays a world distance.
            var o = toLocal.MultiplyPoint3x4(origin);
            var d = toLocal.MultiplyVector(direction);
            var mb = sharedMesh.bounds;
            mb.Expand(1e-3f);
            if (!Physics.Slab(o, d, mb.min, mb.max, out float enter, out _, out _, true) || enter > maxDistance) return false;
            var best = Vector3.zero;
            foreach (var (a, b, c) in Triangles())
            {
                var n = Vector3.Cross(b - a, c - a);
                if (Vector3.Dot(n, d) >= 0f) continue;
                if (Physics.RayTriangle(o, d, a, b, c, out float t) && t < distance && t <= maxDistance)
                {
                    distance = t;
                    best = n;
                }
            }
            if (float.IsPositiveInfinity(distance)) return false;
            normal = Physics.NormalToWorld(toLocal, best);
            return true;
        }

        /// <summary>
        /// Here this always gives the nearest point on the triangles, for any mesh, even when the
        /// position is inside it. Unity's ClosestPoint works on a MeshCollider only when it is
        /// convex, and it returns the position itself when that lies inside.
        /// </summary>
        internal override Vector3 Closest(Vector3 position)
        {
            if (sharedMesh == null) return position;
            var m = LocalToWorld;
            var local = transform.worldToLocalMatrix.MultiplyPoint3x4(position);
            var best = local;
            float bestSqr = float.PositiveInfinity;
            foreach (var (a, b, c) in Triangles())
            {
                var q = Physics.ClosestOnTriangle(local, a, b, c);
                float sqr = (m.MultiplyPoint3x4(q) - position).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = q; }
            }
            return m.MultiplyPoint3x4(best);
        }

        internal override bool OverlapsBox(Vector3 boxCenter, Vector3 halfExtents, Quaternion orientation)
        {
            if (sharedMesh == null) return false;
            var m = LocalToWorld;
            foreach (var (a, b, c) in Triangles())
            {
                var tri = new[] { a, b, c }.Select(p => Physics.ToBoxFrame(m.MultiplyPoint3x4(p), boxCenter, orientation)).ToArray();
                var e0 = tri[1] - tri[0]; var e1 = tri[2] - tri[1]; var e2 = tri[0] - tri[2];
                if (Physics.ConvexOverlapsBox(tri, new[] { Vector3.Cross(e0, e1), e0, e1, e2 }, halfExtents)) return true;
            }
            return false;
        }
    }

    /// <summary>Only a type here: no character is simulated by the engine.</summary>
    public class CharacterController : Collider { }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        private static readonly List<Collider> s_Colliders = new List<Collider>();

        internal static void Register(Collider collider) { lock (s_Colliders) s_Colliders.Add(collider); }

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
        {
            // Triggers are hit unless the query ignores them (Unity's default for UseGlobal).
            bool triggers = query != QueryTriggerInteraction.Ignore;
            Collider[] all;
            lock (s_Colliders)
            {
                s_Colliders.RemoveAll(c => c.m_Destroyed);
                all = s_Colliders.ToArray();
            }
            return all.Where(c => c.enabled && (triggers || !c.isTrigger) && (layerMask & (1 << c.gameObject.layer)) != 0 && c.gameObject.activeInHierarchy);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                var b = c.bounds;
                b.Expand(1e-3f);
                if (!Slab(origin, dir, b.min, b.max, out float enter, out _, out _, true) || enter > maxDistance) continue;
                if (c.Intersect(origin, dir, maxDistance, out float distance, out var normal))
                    hits.Add(new RaycastHit { m_Collider = c, point = origin + dir * distance, normal = normal, distance = distance });
            }
            // Hits come back sorted nearest first, so RaycastNonAlloc fills its array in that
            // order too. Unity gives RaycastAll hits in no set order.
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
            => Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
            => Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Length, results.Length);
            Array.Copy(hits, results, n);
            return n;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var query = new Bounds(center, Vector3.one * (2f * halfExtents.magnitude));
            return Candidates(layerMask, queryTriggerInteraction)
                .Where(c => c.bounds.Intersects(query) && c.OverlapsBox(center, halfExtents, orientation)).ToArray();
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var found = OverlapBox(center, halfExtents, orientation, mask, queryTriggerInteraction);
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        /// <summary>
        /// Empty here because every query reads the transforms directly, so there is nothing to
        /// sync. In Unity this pushes pending transform changes into the physics scene before
        /// queries.
        /// </summary>
        public static void SyncTransforms() { }
        /// <summary>
        /// Ignored here, since nothing is simulated. In Unity this edits the layer collision
        /// matrix, which affects contacts but not raycasts or overlap queries.
        /// </summary>
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore) { }
        /// <summary>
        /// Does nothing here; in Unity it cooks the mesh's collision data ahead of use.
        /// </summary>
        public static void BakeMesh(int meshID, bool convex, MeshColliderCookingOptions cookingOptions) { }

        // ---- geometry helpers ----

        internal static Bounds TransformBounds(Bounds b, Matrix4x4 m)
        {
            var c = m.MultiplyPoint3x4(b.center);
            var e = b.extents;
            var extents = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(c, extents * 2f);
        }

        /// <summary>A local normal to world space (inverse transpose of the local-to-world matrix).</summary>
        internal static Vector3 NormalToWorld(Matrix4x4 worldToLocal, Vector3 n) => new Vector3(
            worldToLocal.m00 * n.x + worldToLocal.m10 * n.y + worldToLocal.m20 * n.z,
            worldToLocal.m01 * n.x + worldToLocal.m11 * n.y + worldToLocal.m21 * n.z,
            worldToLocal.m02 * n.x + worldToLocal.m12 * n.y + worldToLocal.m22 * n.z).normalized;

        internal static Vector3 ToBoxFrame(Vector3 p, Vector3 boxCenter, Quaternion orientation) => Quaternion.Inverse(orientation) * (p - boxCenter);

        /// <summary>Slab test of a ray against an axis-aligned box: entry distance, entry axis and face sign.</summary>
        internal static bool Slab(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float enter, out int axis, out float sign, bool allowInside = false)
        {
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            axis = 0; sign = -1f; enter = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tMin) { tMin = t1; axis = i; sign = s; }
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            if (tMax < 0f) return false;
            if (tMin < 0f && !allowInside) return false;
            enter = Math.Max(tMin, 0f);
            return true;
        }

        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            var oc = o - c;
            float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - r * r;
            if (cc < 0f) return false;
            float h = b * b - cc;
            if (h < 0f) return false;
            t = -b - (float)Math.Sqrt(h);
            return t >= 0f;
        }

        internal static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0f;
            var e1 = b - a; var e2 = c - a;
            var p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Math.Abs(det) < 1e-12f) return false;
            float inv = 1f / det;
            var s = o - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f) return false;
            var q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0f;
        }

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float len = Vector3.Dot(ab, ab);
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            var n = Vector3.Cross(b - a, c - a);
            if (n.sqrMagnitude > 1e-12f)
            {
                var onPlane = p - n * (Vector3.Dot(p - a, n) / n.sqrMagnitude);
                if (RayTriangle(onPlane + n, -n.normalized, a, b, c, out _)) return onPlane;
            }
            var candidates = new[] { ClosestOnSegment(a, b, p), ClosestOnSegment(b, c, p), ClosestOnSegment(c, a, p) };
            return candidates.OrderBy(q => (q - p).sqrMagnitude).First();
        }

        /// <summary>Separating-axis test of a convex point set (with its own face and edge axes) against a centred box.</summary>
        internal static bool ConvexOverlapsBox(Vector3[] points, Vector3[] shapeAxes, Vector3 halfExtents)
        {
            var boxAxes = new[] { Vector3.right, Vector3.up, Vector3.forward };
            var axes = new List<Vector3>(boxAxes);
            axes.AddRange(shapeAxes);
            foreach (var s in shapeAxes) foreach (var b in boxAxes) axes.Add(Vector3.Cross(s, b));
            foreach (var axis in axes)
            {
                if (axis.sqrMagnitude < 1e-12f) continue;
                float r = halfExtents.x * Math.Abs(axis.x) + halfExtents.y * Math.Abs(axis.y) + halfExtents.z * Math.Abs(axis.z);
                float min = float.PositiveInfinity, max = float.NegativeInfinity;
                foreach (var p in points)
                {
                    float proj = Vector3.Dot(p, axis);
                    min = Math.Min(min, proj);
                    max = Math.Max(max, proj);
                }
                if (min > r || max < -r) return false;
            }
            return true;
        }
    }
}
