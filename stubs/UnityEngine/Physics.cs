// Stand-in for the Unity engine's physics: Sphere/Capsule/Box colliders as world shapes taken from their transforms,
// the queries over the live colliders (ray/line/sphere casts, overlaps, ClosestPoint) with layer-mask and trigger
// filtering, and Rigidbody integration (gravity, drag, velocity) in each fixed step. No contacts are resolved.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Every query first filters World.colliders through Live by enabled state, layer mask and
    /// trigger setting. It then calls each collider's Cast or Closest, which turns the collider's
    /// transform into world geometry and passes it to the shared geometry helpers at the end of
    /// Physics.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotation = 112 }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }


    public abstract partial class Collider : Component
    {
        internal bool enabledField = true;
        public bool isTrigger { get; set; }
        internal bool Live => !destroyed && enabledField && go != null && go.live;
        internal static float MaxAbs(Vector3 v) => Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        // Closest point on (or in) the shape; the point itself when inside.
        internal abstract Vector3 Closest(Vector3 p);
        // Ray (unit dir) against the shape grown by r; false when the origin starts inside (dist 0 reported via inside).
        internal abstract bool Cast(Vector3 o, Vector3 d, float r, out float dist, out bool inside);
        public Vector3 ClosestPoint(Vector3 position) => Closest(position);
        internal virtual Vector3 Normal(Vector3 surface, Vector3 from) { var n = from - surface; return n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up; }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal Vector3 C => transform.TransformPoint(center);
        internal float R => radius * MaxAbs(transform.lossyScale);
        internal override Vector3 Closest(Vector3 p) { Vector3 c = C, d = p - c; float r = R; return d.sqrMagnitude <= r * r ? p : c + d.normalized * r; }
        internal override bool Cast(Vector3 o, Vector3 d, float r, out float dist, out bool inside) => Physics.RaySphere(o, d, C, R + r, out dist, out inside);
        internal override Vector3 Normal(Vector3 s, Vector3 from) => (s - C).normalized;
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = Abs(transform.lossyScale), ax = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float sa = s[direction], sr = Math.Max(s[(direction + 1) % 3], s[(direction + 2) % 3]);
            r = radius * sr; float half = Math.Max(0f, height * sa * 0.5f - r);
            Vector3 c = transform.TransformPoint(center), w = transform.rotation * ax;
            a = c - w * half; b = c + w * half;
        }
        internal override Vector3 Closest(Vector3 p)
        {
            Segment(out var a, out var b, out var r); Vector3 q = Physics.ClosestOnSegment(a, b, p), d = p - q;
            return d.sqrMagnitude <= r * r ? p : q + d.normalized * r;
        }
        internal override bool Cast(Vector3 o, Vector3 d, float rr, out float dist, out bool inside)
        {
            Segment(out var a, out var b, out var r); return Physics.RayCapsule(o, d, a, b, r + rr, out dist, out inside);
        }
        internal override Vector3 Normal(Vector3 s, Vector3 from) { Segment(out var a, out var b, out _); return (s - Physics.ClosestOnSegment(a, b, s)).normalized; }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal void Box(out Vector3 c, out Quaternion rot, out Vector3 half) { c = transform.TransformPoint(center); rot = transform.rotation; half = Vector3.Scale(size * 0.5f, Abs(transform.lossyScale)); }
        internal override Vector3 Closest(Vector3 p) { Box(out var c, out var q, out var h); return Physics.ClosestOnBox(c, q, h, p); }
        internal override bool Cast(Vector3 o, Vector3 d, float r, out float dist, out bool inside)
        {
            // SphereCastAll grows the box by the radius on each axis, so the swept sphere meets a
            // box with sharp corners. Unity sweeps a true sphere, which rounds those corners, so
            // near an edge or corner this stub can report a hit earlier than Unity, or where Unity
            // finds none.
            Box(out var c, out var q, out var h); return Physics.RayBox(o, d, c, q, h + Vector3.one * r, out dist, out inside, out _);
        }
        internal override Vector3 Normal(Vector3 s, Vector3 from)
        {
            Box(out var c, out var q, out var h); Vector3 l = Quaternion.Inverse(q) * (s - c); int ax = 0; float best = -1;
            for (int i = 0; i < 3; i++) { float f = h[i] > 0 ? Math.Abs(l[i]) / h[i] : 0; if (f > best) { best = f; ax = i; } }
            var n = Vector3.zero; n[ax] = l[ax] >= 0 ? 1 : -1; return q * n;
        }
    }

    public partial class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float drag { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool freezeRotation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        internal void Integrate(float dt)
        {
            if (isKinematic || destroyed || !go.live) return;
            if (useGravity) velocity += Physics.gravity * dt;
            if (drag > 0) velocity *= 1f / (1f + drag * dt);
            var v = velocity;
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0;
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0;
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0;
            transform.position += v * dt;
            if (!freezeRotation && (constraints & RigidbodyConstraints.FreezeRotation) == 0 && angularVelocity.sqrMagnitude > 1e-12f)
                transform.rotation = Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity) * transform.rotation;
        }
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static bool queriesHitTriggers { get; set; } = true;

        internal static void Simulate(float dt)
        {
            foreach (var g in World.AllGameObjects(false))
                foreach (var c in g.components.ToArray()) if (c is Rigidbody rb) rb.Integrate(dt);
        }

        static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            foreach (var c in World.colliders.ToArray())
                if (c.Live && (mask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger)) yield return c;
        }

        internal static RaycastHit MakeHit(Collider c, Vector3 o, Vector3 d, float t, float r)
        {
            Vector3 at = o + d * t;
            Vector3 p = r > 0 ? c.Closest(at) : at;
            return new RaycastHit { collider = c, distance = t, point = p, normal = r > 0 ? c.Normal(p, at) : c.Normal(p, o) };
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, out hitInfo, maxDistance, layerMask, q);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start; return Raycast(start, d, out hitInfo, d.magnitude, layerMask, q);
        }

        static bool Cast(Vector3 o, Vector3 dir, float r, out RaycastHit hit, float max, int mask, QueryTriggerInteraction q)
        {
            hit = default; bool any = false; Vector3 d = dir.normalized;
            if (d.sqrMagnitude < 1e-12f) return false;
            foreach (var c in Live(mask, q))
                if (c.Cast(o, d, r, out float t, out bool inside) && !inside && t <= max && (!any || t < hit.distance)) { hit = MakeHit(c, o, d, t, r); any = true; }
            return any;
        }
        static RaycastHit[] CastAll(Vector3 o, Vector3 dir, float r, float max, int mask, QueryTriggerInteraction q)
        {
            var l = new List<RaycastHit>(); Vector3 d = dir.normalized;
            if (d.sqrMagnitude < 1e-12f) return l.ToArray();
            foreach (var c in Live(mask, q))
            {
                if (!c.Cast(o, d, r, out float t, out bool inside) || t > max) continue;
                if (inside) { if (r > 0) l.Add(new RaycastHit { collider = c, distance = 0, point = Vector3.zero, normal = -d }); continue; }
                l.Add(MakeHit(c, o, d, t, r));
            }
            return l.ToArray();
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => CastAll(origin, direction, 0f, maxDistance, layerMask, q);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => CastAll(ray.origin, ray.direction, 0f, maxDistance, layerMask, q);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => CastAll(origin, direction, radius, maxDistance, layerMask, q);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var l = new List<Collider>();
            foreach (var c in Live(layerMask, q)) if ((c.Closest(position) - position).sqrMagnitude <= radius * radius) l.Add(c);
            return l.ToArray();
        }
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var l = new List<Collider>();
            foreach (var c in Live(layerMask, q)) if (SegmentDistance(point0, point1, c.Closest) <= radius) l.Add(c);
            return l.ToArray();
        }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.x == 0 && orientation.y == 0 && orientation.z == 0 && orientation.w == 0) orientation = Quaternion.identity;
            var l = new List<Collider>();
            Func<Vector3, Vector3> box = p => ClosestOnBox(center, orientation, halfExtents, p);
            foreach (var c in Live(layerMask, q))
            {
                bool hit;
                if (c is SphereCollider s) { Vector3 sc = s.C; hit = (box(sc) - sc).magnitude <= s.R; }
                else if (c is CapsuleCollider cap) { cap.Segment(out var a, out var b, out var r); hit = SegmentDistance(a, b, box) <= r; }
                else if (c is BoxCollider bc) { bc.Box(out var c2, out var q2, out var h2); hit = BoxesOverlap(center, orientation, halfExtents, c2, q2, h2); }
                else hit = false;
                if (hit) l.Add(c);
            }
            return l.ToArray();
        }

        // --- geometry -----------------------------------------------------------------------------------------------
        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a; float l = ab.sqrMagnitude; if (l < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        internal static Vector3 ClosestOnBox(Vector3 c, Quaternion q, Vector3 h, Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(q) * (p - c);
            l = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return c + q * l;
        }
        // Distance from a segment to a convex shape given by its closest-point function (convex in t: ternary search).
        internal static float SegmentDistance(Vector3 a, Vector3 b, Func<Vector3, Vector3> closest)
        {
            float D(float t) { var p = Vector3.LerpUnclamped(a, b, t); return (closest(p) - p).magnitude; }
            float lo = 0, hi = 1;
            for (int i = 0; i < 40 && hi - lo > 1e-5f; i++) { float m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3; if (D(m1) <= D(m2)) hi = m2; else lo = m1; }
            return Math.Min(D((lo + hi) * 0.5f), Math.Min(D(0), D(1)));
        }
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t, out bool inside)
        {
            Vector3 m = o - c; float b = Vector3.Dot(m, d), cc = m.sqrMagnitude - r * r; t = 0;
            inside = cc <= 0; if (inside) return true;
            if (b > 0) return false;
            float disc = b * b - cc; if (disc < 0) return false;
            t = -b - (float)Math.Sqrt(disc); return true;
        }
        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out bool inside)
        {
            t = 0;
            if ((ClosestOnSegment(a, b, o) - o).sqrMagnitude <= r * r) { inside = true; return true; }
            inside = false; float best = float.PositiveInfinity;
            if (RaySphere(o, d, a, r, out float ta, out _)) best = Math.Min(best, ta);
            if (RaySphere(o, d, b, r, out float tb, out _)) best = Math.Min(best, tb);
            Vector3 ab = b - a; float L = ab.magnitude;
            if (L > 1e-6f)
            {
                Vector3 n = ab / L, mo = o - a;
                Vector3 dp = d - n * Vector3.Dot(d, n), mp = mo - n * Vector3.Dot(mo, n);
                float A = dp.sqrMagnitude, B = 2 * Vector3.Dot(dp, mp), C = mp.sqrMagnitude - r * r;
                if (A > 1e-12f)
                {
                    float disc = B * B - 4 * A * C;
                    if (disc >= 0)
                    {
                        float tc = (-B - (float)Math.Sqrt(disc)) / (2 * A);
                        if (tc >= 0) { float s = Vector3.Dot(mo + d * tc, n); if (s >= 0 && s <= L) best = Math.Min(best, tc); }
                    }
                }
            }
            if (float.IsPositiveInfinity(best)) return false;
            t = best; return true;
        }
        internal static bool RayBox(Vector3 o, Vector3 d, Vector3 c, Quaternion q, Vector3 h, out float t, out bool inside, out int axis)
        {
            var iq = Quaternion.Inverse(q); Vector3 lo = iq * (o - c), ld = iq * d;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; axis = 0; t = 0;
            inside = Math.Abs(lo.x) <= h.x && Math.Abs(lo.y) <= h.y && Math.Abs(lo.z) <= h.z;
            if (inside) return true;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ld[i]) < 1e-9f) { if (Math.Abs(lo[i]) > h[i]) return false; continue; }
                float t1 = (-h[i] - lo[i]) / ld[i], t2 = (h[i] - lo[i]) / ld[i];
                if (t1 > t2) { var x = t1; t1 = t2; t2 = x; }
                if (t1 > tmin) { tmin = t1; axis = i; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (tmin < 0) return false;
            t = tmin; return true;
        }
        static bool BoxesOverlap(Vector3 ca, Quaternion qa, Vector3 ha, Vector3 cb, Quaternion qb, Vector3 hb)
        {
            Vector3[] A = { qa * Vector3.right, qa * Vector3.up, qa * Vector3.forward }, B = { qb * Vector3.right, qb * Vector3.up, qb * Vector3.forward };
            Vector3 T = cb - ca;
            var axes = new List<Vector3>(A); axes.AddRange(B);
            foreach (var a in A) foreach (var b in B) { var x = Vector3.Cross(a, b); if (x.sqrMagnitude > 1e-8f) axes.Add(x.normalized); }
            foreach (var L in axes)
            {
                float ra = 0, rb = 0;
                for (int i = 0; i < 3; i++) { ra += ha[i] * Math.Abs(Vector3.Dot(A[i], L)); rb += hb[i] * Math.Abs(Vector3.Dot(B[i], L)); }
                if (Math.Abs(Vector3.Dot(T, L)) > ra + rb) return false;
            }
            return true;
        }
    }
}
