// Stand-in for the Unity engine's physics: layers (LayerMask), colliders (Box, Sphere, Capsule,
// Mesh) answering ray and overlap queries exactly from their transforms, Physics queries over
// every live, enabled collider, and a Rigidbody that holds its state (no simulation runs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public partial struct LayerMask
    {
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator LayerMask(int v) => new LayerMask { m_Mask = v };

        static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            s_names[0] = "Default"; s_names[1] = "TransparentFX"; s_names[2] = "Ignore Raycast"; s_names[4] = "Water"; s_names[5] = "UI";
        }
        /// <summary>Names a user layer (the game's project settings do this in the engine).</summary>
        public static void SetLayerName(int layer, string name) => s_names[layer] = name;
        public static int NameToLayer(string name) => Array.IndexOf(s_names, name);
        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (var n in names) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public partial class Collider : Component
    {
        bool _enabled = true;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger { get; set; }

        // Local shape, tested in the collider's own space (the transform's matrix carries scale).
        internal virtual bool LocalRaycast(Vector3 o, Vector3 d, out float t, out Vector3 n) { t = 0f; n = Vector3.zero; return false; }
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);

        public Bounds bounds
        {
            get
            {
                Bounds lb = LocalBounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }

        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            Matrix4x4 w2l = transform.worldToLocalMatrix, l2w = transform.localToWorldMatrix;
            Vector3 o = w2l.MultiplyPoint3x4(ray.origin), d = w2l.MultiplyVector(ray.direction);
            if (!LocalRaycast(o, d, out float t, out Vector3 n) || t < 0f) return false;
            Vector3 p = l2w.MultiplyPoint3x4(o + d * t);
            float dist = Vector3.Distance(ray.origin, p);
            if (dist > maxDistance) return false;
            // Normals go through the inverse transpose so scaled shapes keep them perpendicular.
            Vector3 wn = new Vector3(w2l.m00 * n.x + w2l.m10 * n.y + w2l.m20 * n.z, w2l.m01 * n.x + w2l.m11 * n.y + w2l.m21 * n.z, w2l.m02 * n.x + w2l.m12 * n.y + w2l.m22 * n.z).normalized;
            hit = new RaycastHit { point = p, normal = wn, distance = dist, collider = this };
            return true;
        }

        // The corners of the collider's local box in world space, for box overlap tests.
        internal Vector3[] WorldBoxAxes(out Vector3 center, out Vector3 half)
        {
            Bounds lb = LocalBounds;
            Matrix4x4 m = transform.localToWorldMatrix;
            center = m.MultiplyPoint3x4(lb.center);
            Vector3 ax = m.MultiplyVector(Vector3.right), ay = m.MultiplyVector(Vector3.up), az = m.MultiplyVector(Vector3.forward);
            half = new Vector3(lb.extents.x * ax.magnitude, lb.extents.y * ay.magnitude, lb.extents.z * az.magnitude);
            return new[] { ax.normalized, ay.normalized, az.normalized };
        }
        /// <summary>
        /// Sphere, capsule and mesh colliders use this default, which tests their local bounds box
        /// rather than their real shape. A box can therefore overlap them where only that bounding
        /// box reaches. Unity tests the actual collider shape.
        /// </summary>
        internal virtual bool OverlapsBox(Vector3 c, Vector3 h, Quaternion r) =>
            Physics.BoxesOverlap(c, h, new[] { r * Vector3.right, r * Vector3.up, r * Vector3.forward }, this);

        internal override void DestroyNow() { base.DestroyNow(); }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
        internal override bool LocalRaycast(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            Bounds b = LocalBounds;
            n = Vector3.zero;
            // An origin inside the box counts as a hit at distance zero, with the normal pointing
            // back along the ray. Unity's raycasts do not detect a collider that contains the
            // ray's origin. The sphere and capsule tests in this stub behave the same way as this
            // box test.
            if (b.Contains(o)) { t = 0f; n = -d.normalized; return true; }
            if (!b.IntersectRay(new Ray(o, d), out float dist)) { t = 0f; return false; }
            t = dist / d.magnitude;
            Vector3 p = o + d * t, q = p - b.center;
            int axis = 0; float best = -1f;
            for (int i = 0; i < 3; i++) { float f = b.extents[i] > 0f ? Mathf.Abs(q[i]) / b.extents[i] : 1f; if (f > best) { best = f; axis = i; } }
            n[axis] = Mathf.Sign(q[axis]);
            return true;
        }
        internal override bool OverlapsBox(Vector3 c, Vector3 h, Quaternion r)
        {
            Vector3[] axes = WorldBoxAxes(out Vector3 center, out Vector3 half);
            return Physics.SatOverlap(c, h, new[] { r * Vector3.right, r * Vector3.up, r * Vector3.forward }, center, half, axes);
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * (radius * 2f));
        internal override bool LocalRaycast(Vector3 o, Vector3 d, out float t, out Vector3 n) =>
            Physics.RaySphere(o, d, center, radius, out t, out n);
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;
        Vector3 Axis { get { var a = Vector3.zero; a[direction] = 1f; return a; } }
        float HalfSegment => Mathf.Max(0f, height * 0.5f - radius);
        internal override Bounds LocalBounds { get { var s = Vector3.one * (radius * 2f); s[direction] = Mathf.Max(height, radius * 2f); return new Bounds(center, s); } }
        Vector3 SegmentPoint(Vector3 p) => center + Axis * Mathf.Clamp(Vector3.Dot(p - center, Axis), -HalfSegment, HalfSegment);
        internal override bool LocalRaycast(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            // The nearest of the two end spheres and the side cylinder.
            t = float.MaxValue; n = Vector3.zero;
            Vector3 a = Axis, dn = d;
            foreach (float end in new[] { -HalfSegment, HalfSegment })
                if (Physics.RaySphere(o, d, center + a * end, radius, out float ts, out Vector3 ns) && ts < t) { t = ts; n = ns; }
            Vector3 oc = o - center;
            Vector3 dp = dn - a * Vector3.Dot(dn, a), op = oc - a * Vector3.Dot(oc, a);
            float qa = Vector3.Dot(dp, dp), qb = 2f * Vector3.Dot(dp, op), qc = Vector3.Dot(op, op) - radius * radius;
            float disc = qb * qb - 4f * qa * qc;
            if (qa > 1e-12f && disc >= 0f)
            {
                float tc = (-qb - Mathf.Sqrt(disc)) / (2f * qa);
                if (qc <= 0f) tc = 0f;
                if (tc >= 0f && tc < t && Mathf.Abs(Vector3.Dot(oc + dn * tc, a)) <= HalfSegment)
                {
                    t = tc;
                    Vector3 p = o + dn * tc;
                    n = (p - SegmentPoint(p)).normalized;
                }
            }
            return t < float.MaxValue;
        }
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        internal override bool LocalRaycast(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            t = float.MaxValue; n = Vector3.zero;
            if (sharedMesh == null) return false;
            Vector3[] v = sharedMesh.vertices; int[] tri = sharedMesh.triangles;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                // Moller-Trumbore, both faces.
                Vector3 a = v[tri[i]], e1 = v[tri[i + 1]] - a, e2 = v[tri[i + 2]] - a;
                Vector3 p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                if (Mathf.Abs(det) < 1e-12f) continue;
                float inv = 1f / det;
                Vector3 s = o - a;
                float u = Vector3.Dot(s, p) * inv;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(d, q) * inv;
                if (w < 0f || u + w > 1f) continue;
                float tt = Vector3.Dot(e2, q) * inv;
                if (tt >= 0f && tt < t)
                {
                    t = tt;
                    n = Vector3.Cross(e1, e2).normalized;
                    // The normal is flipped to face the ray, so back faces report hits too.
                    // Unity's mesh colliders report no back-face hits unless
                    // Physics.queriesHitBackfaces is turned on, which it is not by default.
                    if (Vector3.Dot(n, d) > 0f) n = -n;
                }
            }
            return t < float.MaxValue;
        }
    }

    public partial class Rigidbody : Component
    {
        /// <summary>
        /// Setting this writes the transform at once. In Unity, setting Rigidbody.position updates
        /// the transform only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 velocity { get; set; }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 angularVelocity { get; set; }
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static bool queriesHitTriggers { get; set; } = true;

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var go in SceneObjects.All.ToArray())
            {
                if (!Object.IsAlive(go) || !go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (var c in go.m_components.ToArray())
                    if (c is Collider col && Object.IsAlive(col) && col.enabled && (triggers || !col.isTrigger)) yield return col;
            }
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, q))
                if (c.Raycast(ray, out RaycastHit h, maxDistance)) hits.Add(h);
            return hits.ToArray();
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(new Ray(origin, direction), maxDistance, layerMask, q);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool any = false;
            foreach (var h in RaycastAll(ray, maxDistance, layerMask, q))
                if (!any || h.distance < hitInfo.distance) { hitInfo = h; any = true; }
            return any;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, q);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, q).Where(c => c.OverlapsBox(center, halfExtents, orientation)).ToArray();
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapBox(center, halfExtents, orientation, mask, q), results);
        /// <summary>Transforms are read live, so there is nothing to sync.</summary>
        public static void SyncTransforms() { }

        static int Fill<T>(T[] found, T[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t, out Vector3 n)
        {
            Vector3 oc = o - c;
            float a = Vector3.Dot(d, d), b = 2f * Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - r * r;
            float disc = b * b - 4f * a * cc;
            t = 0f; n = Vector3.zero;
            if (disc < 0f || a < 1e-12f) return false;
            if (cc <= 0f) { n = -d.normalized; return true; }
            t = (-b - Mathf.Sqrt(disc)) / (2f * a);
            if (t < 0f) return false;
            n = (o + d * t - c).normalized;
            return true;
        }

        // A collider's local box (its bounds shape in its own space) against a world box.
        internal static bool BoxesOverlap(Vector3 c, Vector3 h, Vector3[] axes, Collider col)
        {
            Vector3[] other = col.WorldBoxAxes(out Vector3 oc, out Vector3 oh);
            return SatOverlap(c, h, axes, oc, oh, other);
        }

        // Separating axis test for two oriented boxes.
        internal static bool SatOverlap(Vector3 ca, Vector3 ha, Vector3[] a, Vector3 cb, Vector3 hb, Vector3[] b)
        {
            var tests = new List<Vector3>(a.Concat(b));
            foreach (var x in a) foreach (var y in b) { var c = Vector3.Cross(x, y); if (c.sqrMagnitude > 1e-8f) tests.Add(c.normalized); }
            Vector3 d = cb - ca;
            foreach (var axis in tests)
            {
                float ra = Mathf.Abs(Vector3.Dot(a[0], axis)) * ha.x + Mathf.Abs(Vector3.Dot(a[1], axis)) * ha.y + Mathf.Abs(Vector3.Dot(a[2], axis)) * ha.z;
                float rb = Mathf.Abs(Vector3.Dot(b[0], axis)) * hb.x + Mathf.Abs(Vector3.Dot(b[1], axis)) * hb.y + Mathf.Abs(Vector3.Dot(b[2], axis)) * hb.z;
                if (Mathf.Abs(Vector3.Dot(d, axis)) > ra + rb) return false;
            }
            return true;
        }

    }
}
