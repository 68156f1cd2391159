// Stand-in for UnityEngine's colliders and RaycastHit (not Unity's code): shapes in transform-local space.
//
// Collider hook contract (for stand-ins deriving from Collider, e.g. the game's terrain):
//   public virtual Bounds bounds { get; }  world-space AABB; used for overlap queries, ClosestPoint and
//                                           broad checks when the collider has no built-in shape.
//   public virtual bool RaycastStandIn(Ray ray, float maxDistance, out RaycastHit hit)
//       ray.direction is normalized; return true only for a hit at 0 <= distance <= maxDistance and fill
//       hit.point, hit.normal (world, unit length) and hit.distance (along the ray). Physics sets
//       hit.collider afterwards. The default casts against the built-in shape (Box/Sphere/Capsule/Mesh)
//       or, for a plain derived collider, against its bounds.
// Physics.Raycast*/Overlap* consult every enabled collider on an active GameObject whose layer is in the mask.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // Built-in shape as a box in transform-local units; false for colliders without one.
        internal virtual bool LocalBox(out Vector3 center, out Vector3 halfSize) { center = Vector3.zero; halfSize = Vector3.zero; return false; }

        // Ray (o + t*d, d not normalized) against the local shape: entry t >= 0 and the local normal.
        internal virtual bool RaycastLocal(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            LocalBox(out Vector3 c, out Vector3 h);
            return PhysicsMath.RayBox(o - c, d, h, out t, out n);
        }

        internal virtual Vector3 ClosestPointLocal(Vector3 p)
        {
            LocalBox(out Vector3 c, out Vector3 h);
            return c + Vector3.Max(-h, Vector3.Min(h, p - c));
        }

        public virtual Bounds bounds
        {
            get
            {
                if (!LocalBox(out Vector3 c, out Vector3 h)) return new Bounds(transform.position, Vector3.zero);
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 wc = m.MultiplyPoint3x4(c);
                // Extents of the transformed box: sum of |axis| * half size.
                Vector3 e = new Vector3(
                    Mathf.Abs(m.m00) * h.x + Mathf.Abs(m.m01) * h.y + Mathf.Abs(m.m02) * h.z,
                    Mathf.Abs(m.m10) * h.x + Mathf.Abs(m.m11) * h.y + Mathf.Abs(m.m12) * h.z,
                    Mathf.Abs(m.m20) * h.x + Mathf.Abs(m.m21) * h.y + Mathf.Abs(m.m22) * h.z);
                return new Bounds(wc, e * 2f);
            }
        }

        public virtual bool RaycastStandIn(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            if (!LocalBox(out _, out _))
            {
                Bounds b = bounds;
                if (!PhysicsMath.RayBox(ray.origin - b.center, ray.direction, b.extents, out float bt, out Vector3 bn) || bt > maxDistance) return false;
                hit.point = ray.GetPoint(bt); hit.normal = bn; hit.distance = bt;
                return true;
            }
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            // The local direction keeps the world length, so t is the world distance.
            if (!RaycastLocal(toLocal.MultiplyPoint3x4(ray.origin), toLocal.MultiplyVector(ray.direction), out float t, out Vector3 n) || t > maxDistance) return false;
            hit.point = ray.GetPoint(t);
            hit.normal = toLocal.transpose.MultiplyVector(n).normalized;
            hit.distance = t;
            return true;
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            bool ok = RaycastStandIn(ray, maxDistance, out hitInfo);
            if (ok) hitInfo.collider = this;
            return ok;
        }

        public Vector3 ClosestPoint(Vector3 position)
        {
            if (!LocalBox(out _, out _)) return bounds.ClosestPoint(position);
            Matrix4x4 m = transform.localToWorldMatrix;
            return m.MultiplyPoint3x4(ClosestPointLocal(m.inverse.MultiplyPoint3x4(position)));
        }

        // Oriented world box of the shape at a pose (the transform's scale kept); bounds when no shape.
        internal void WorldBoxAt(Vector3 position, Quaternion rotation, out Vector3 center, out Vector3 halfSize, out Quaternion boxRotation)
        {
            if (!LocalBox(out Vector3 c, out Vector3 h))
            {
                Bounds b = bounds;
                center = b.center + (position - transform.position); halfSize = b.extents; boxRotation = Quaternion.identity;
                return;
            }
            Vector3 s = transform.lossyScale;
            center = position + rotation * Vector3.Scale(c, s);
            halfSize = new Vector3(Mathf.Abs(h.x * s.x), Mathf.Abs(h.y * s.y), Mathf.Abs(h.z * s.z));
            boxRotation = rotation;
        }

        internal void WorldBox(out Vector3 center, out Vector3 halfSize, out Quaternion boxRotation) => WorldBoxAt(transform.position, transform.rotation, out center, out halfSize, out boxRotation);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
        internal override bool LocalBox(out Vector3 c, out Vector3 h) { c = center; h = size * 0.5f; return true; }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        internal override bool LocalBox(out Vector3 c, out Vector3 h) { c = center; h = Vector3.one * radius; return true; }
        internal override bool RaycastLocal(Vector3 o, Vector3 d, out float t, out Vector3 n) => PhysicsMath.RaySphere(o, d, center, radius, out t, out n);
        internal override Vector3 ClosestPointLocal(Vector3 p) { Vector3 v = p - center; return v.sqrMagnitude <= radius * radius ? p : center + v.normalized * radius; }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // Axis of the capsule: 0 = X, 1 = Y, 2 = Z.
        public int direction { get; set; } = 1;

        private void Segment(out Vector3 a, out Vector3 b)
        {
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float half = Mathf.Max(0f, height * 0.5f - radius);
            a = center - axis * half; b = center + axis * half;
        }

        internal override bool LocalBox(out Vector3 c, out Vector3 h)
        {
            c = center;
            float along = Mathf.Max(height * 0.5f, radius);
            h = new Vector3(direction == 0 ? along : radius, direction == 1 ? along : radius, direction == 2 ? along : radius);
            return true;
        }

        internal override bool RaycastLocal(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            Segment(out Vector3 a, out Vector3 b);
            return PhysicsMath.RayCapsule(o, d, a, b, radius, out t, out n);
        }

        internal override Vector3 ClosestPointLocal(Vector3 p)
        {
            Segment(out Vector3 a, out Vector3 b);
            Vector3 q = PhysicsMath.ClosestOnSegment(p, a, b), v = p - q;
            return v.sqrMagnitude <= radius * radius ? p : q + v.normalized * radius;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        // The shape is the mesh's bounding box.
        internal override bool LocalBox(out Vector3 c, out Vector3 h)
        {
            if (sharedMesh == null) { c = Vector3.zero; h = Vector3.zero; return false; }
            Bounds b = sharedMesh.bounds;
            c = b.center; h = b.extents;
            return true;
        }
    }

    internal static class PhysicsMath
    {
        // Slab test of o + t*d against the box [-h, h]; t is the entry (>= 0, origin inside is no hit).
        internal static bool RayBox(Vector3 o, Vector3 d, Vector3 h, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1E-12f)
                {
                    if (o[i] < -h[i] || o[i] > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { float tt = t1; t1 = t2; t2 = tt; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f) return false;
            t = tmin;
            n[axis] = sign;
            return true;
        }

        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            Vector3 m = o - c;
            float a = Vector3.Dot(d, d), b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f || a < 1E-12f) return false;
            float disc = b * b - a * cc;
            if (disc < 0f) return false;
            t = (-b - Mathf.Sqrt(disc)) / a;
            if (t < 0f) return false;
            n = (o + d * t - c).normalized;
            return true;
        }

        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 p, Vector3 q, float r, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity; n = Vector3.zero;
            if ((ClosestOnSegment(o, p, q) - o).sqrMagnitude <= r * r) return false;
            bool found = false;
            Vector3 axis = q - p;
            float len = axis.magnitude;
            if (len > 1E-6f)
            {
                // Side of the cylinder: components perpendicular to the axis.
                Vector3 u = axis / len;
                Vector3 dp = d - u * Vector3.Dot(d, u), mp = (o - p) - u * Vector3.Dot(o - p, u);
                float a = Vector3.Dot(dp, dp), b = Vector3.Dot(mp, dp), c = Vector3.Dot(mp, mp) - r * r;
                float disc = b * b - a * c;
                if (a > 1E-12f && disc >= 0f)
                {
                    float tc = (-b - Mathf.Sqrt(disc)) / a;
                    float along = Vector3.Dot(o + d * tc - p, u);
                    if (tc >= 0f && along >= 0f && along <= len) { t = tc; n = (o + d * tc - (p + u * along)).normalized; found = true; }
                }
            }
            if (RaySphere(o, d, p, r, out float ts, out Vector3 ns) && ts < t) { t = ts; n = ns; found = true; }
            if (RaySphere(o, d, q, r, out ts, out ns) && ts < t) { t = ts; n = ns; found = true; }
            if (!found) t = 0f;
            return found;
        }

        internal static Vector3 ClosestOnSegment(Vector3 x, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float l = Vector3.Dot(ab, ab);
            return l < 1E-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(x - a, ab) / l);
        }

        // Separating-axis test of two oriented boxes; on overlap gives the axis (pointing from B to A)
        // and depth of the smallest push that separates them.
        internal static bool BoxBox(Vector3 ca, Vector3 ha, Quaternion ra, Vector3 cb, Vector3 hb, Quaternion rb, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            Vector3[] a = { ra * Vector3.right, ra * Vector3.up, ra * Vector3.forward };
            Vector3[] b = { rb * Vector3.right, rb * Vector3.up, rb * Vector3.forward };
            Vector3 delta = ca - cb;
            float best = float.PositiveInfinity;
            Vector3 bestAxis = Vector3.up;
            for (int k = 0; k < 15; k++)
            {
                Vector3 axis = k < 3 ? a[k] : k < 6 ? b[k - 3] : Vector3.Cross(a[(k - 6) / 3], b[(k - 6) % 3]);
                if (axis.sqrMagnitude < 1E-8f) continue;
                axis = axis.normalized;
                float pa = 0f, pb = 0f;
                for (int i = 0; i < 3; i++) { pa += Mathf.Abs(Vector3.Dot(a[i], axis)) * ha[i]; pb += Mathf.Abs(Vector3.Dot(b[i], axis)) * hb[i]; }
                float dist = Vector3.Dot(delta, axis);
                float overlap = pa + pb - Mathf.Abs(dist);
                if (overlap < 0f) return false;
                if (overlap < best) { best = overlap; bestAxis = dist < 0f ? -axis : axis; }
            }
            direction = bestAxis; distance = best;
            return true;
        }
    }
}
