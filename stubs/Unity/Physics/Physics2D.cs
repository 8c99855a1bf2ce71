// Stand-in for the engine's 2D physics (UnityEngine.Physics2D, RaycastHit2D): plain, enough to play a match.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Vector2 point { get; internal set; }
        public Vector2 normal { get; internal set; }
        public float distance { get; internal set; }

        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public static class Physics2D
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        const float Skin = 0.01f, BounceThreshold = 1f, SleepSpeed = 0.01f, TimeToSleep = 0.5f;

        static HashSet<(Collider2D, Collider2D)> touching = new(), triggers = new();
        static readonly Dictionary<Collider2D, Rigidbody2D> bodyOf = new();

        [RuntimeInitializeOnLoadMethod]
        static void Init()
        {
            Engine.AfterFixedUpdate -= Step;
            Engine.AfterFixedUpdate += Step;
            touching.Clear();
            triggers.Clear();
        }

        public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask)
        {
            var hits = LinecastAll(start, end, layerMask);
            return hits.Length > 0 ? hits[0] : default;
        }

        public static RaycastHit2D[] LinecastAll(Vector2 start, Vector2 end, int layerMask = DefaultRaycastLayers)
            => Cast(start, 0f, end - start, (end - start).magnitude, layerMask);

        public static RaycastHit2D[] CircleCastAll(Vector2 origin, float radius, Vector2 direction, float distance, int layerMask = DefaultRaycastLayers)
            => Cast(origin, radius, direction, distance, layerMask);

        static List<Collider2D> Colliders()
        {
            var list = new List<Collider2D>();
            foreach (var c in Object.FindObjectsOfType<Collider2D>())
                if (c != null && c.enabled) list.Add(c);
            return list;
        }

        // ---- queries ----

        static RaycastHit2D[] Cast(Vector2 o, float r, Vector2 dir, float maxDist, int mask)
        {
            Vector2 d = dir.sqrMagnitude > 1e-12f ? dir.normalized : Vector2.right;
            if (dir.sqrMagnitude <= 1e-12f) maxDist = 0f;
            var hits = new List<RaycastHit2D>();
            foreach (var c in Colliders())
            {
                if ((mask & (1 << c.gameObject.layer)) == 0) continue;
                if (CastOne(c, o, r, d, maxDist, out var hit)) hits.Add(hit);
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        static bool CastOne(Collider2D c, Vector2 o, float r, Vector2 d, float maxDist, out RaycastHit2D hit)
        {
            hit = default;
            float t;
            Vector2 point, normal;
            if (c is CircleCollider2D circle)
            {
                Vector2 center = c.Center;
                float cr = circle.WorldRadius;
                t = RayCircle(o, d, center, cr + r);
                if (t > maxDist) return false;
                Vector2 at = o + d * t;
                normal = (at - center).sqrMagnitude > 1e-12f ? (at - center).normalized : -d;
                point = t == 0f && r == 0f ? o : center + normal * cr;
                if (t == 0f && r == 0f) normal = -d;
            }
            else if (c is BoxCollider2D box)
            {
                Vector2 center = c.Center, h = box.HalfSize, min = center - h, max = center + h;
                Vector2 q0 = Clamp(o, min, max);
                if ((o - q0).sqrMagnitude <= r * r)
                {
                    t = 0f;
                    point = r == 0f ? o : q0;
                    normal = (o - q0).sqrMagnitude > 1e-12f ? (o - q0).normalized : -d;
                }
                else
                {
                    var rx = new Vector2(r, 0); var ry = new Vector2(0, r);
                    t = Mathf.Min(RayBox(o, d, min - rx, max + rx), RayBox(o, d, min - ry, max + ry));
                    if (r > 0f)
                        foreach (var corner in new[] { min, max, new Vector2(min.x, max.y), new Vector2(max.x, min.y) })
                            t = Mathf.Min(t, RayCircle(o, d, corner, r));
                    if (t > maxDist) return false;
                    Vector2 at = o + d * t;
                    point = Clamp(at, min, max);
                    normal = r > 0f && (at - point).sqrMagnitude > 1e-12f ? (at - point).normalized : FaceNormal(point, min, max);
                }
            }
            else return false;
            hit = new RaycastHit2D { collider = c, point = point, normal = normal, distance = t };
            return true;
        }

        static Vector2 Clamp(Vector2 p, Vector2 min, Vector2 max)
            => new Vector2(Mathf.Clamp(p.x, min.x, max.x), Mathf.Clamp(p.y, min.y, max.y));

        static Vector2 FaceNormal(Vector2 p, Vector2 min, Vector2 max)
        {
            float l = Math.Abs(p.x - min.x), rt = Math.Abs(max.x - p.x), b = Math.Abs(p.y - min.y), tp = Math.Abs(max.y - p.y);
            float m = Math.Min(Math.Min(l, rt), Math.Min(b, tp));
            return m == l ? Vector2.left : m == rt ? Vector2.right : m == b ? Vector2.down : Vector2.up;
        }

        // Entry distance of a ray into a circle (0 when starting inside), +inf when missed.
        static float RayCircle(Vector2 o, Vector2 d, Vector2 c, float r)
        {
            Vector2 m = o - c;
            float b = Vector2.Dot(m, d), k = Vector2.Dot(m, m) - r * r;
            if (k <= 0f) return 0f;
            if (b > 0f) return float.PositiveInfinity;
            float disc = b * b - k;
            return disc < 0f ? float.PositiveInfinity : -b - Mathf.Sqrt(disc);
        }

        // Entry distance of a ray into an axis-aligned box (0 when starting inside), +inf when missed.
        static float RayBox(Vector2 o, Vector2 d, Vector2 min, Vector2 max)
        {
            float tmin = 0f, tmax = float.PositiveInfinity;
            for (int i = 0; i < 2; i++)
            {
                float oi = i == 0 ? o.x : o.y, di = i == 0 ? d.x : d.y, lo = i == 0 ? min.x : min.y, hi = i == 0 ? max.x : max.y;
                if (Math.Abs(di) < 1e-9f) { if (oi < lo || oi > hi) return float.PositiveInfinity; continue; }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                tmin = Math.Max(tmin, t1); tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return float.PositiveInfinity;
            }
            return tmin;
        }

        // ---- simulation ----

        static (Collider2D, Collider2D) Key(Collider2D a, Collider2D b) => a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a);

        // Normal from a (a circle) toward b and penetration depth (negative when apart).
        static bool Contact(Collider2D a, Collider2D b, out Vector2 n, out float pen)
        {
            n = Vector2.up; pen = float.NegativeInfinity;
            if (a is not CircleCollider2D ca) return false;
            Vector2 c = a.Center; float r = ca.WorldRadius;
            if (b is CircleCollider2D cb)
            {
                Vector2 delta = b.Center - c; float dist = delta.magnitude;
                n = dist > 1e-6f ? delta / dist : Vector2.up;
                pen = r + cb.WorldRadius - dist;
                return true;
            }
            if (b is BoxCollider2D box)
            {
                Vector2 h = box.HalfSize, min = b.Center - h, max = b.Center + h, q = Clamp(c, min, max);
                if ((q - c).sqrMagnitude > 1e-12f)
                {
                    float dist = (q - c).magnitude;
                    n = (q - c) / dist; pen = r - dist;
                }
                else
                {
                    Vector2 f = FaceNormal(c, min, max);
                    float faceDist = f.x < 0 ? c.x - min.x : f.x > 0 ? max.x - c.x : f.y < 0 ? c.y - min.y : max.y - c.y;
                    n = -f; pen = r + faceDist;
                }
                return true;
            }
            return false;
        }

        static bool Overlap(Collider2D a, Collider2D b)
        {
            if (a is BoxCollider2D ba && b is BoxCollider2D bb)
            {
                Vector2 d = b.Center - a.Center, h = ba.HalfSize + bb.HalfSize;
                return Math.Abs(d.x) < h.x && Math.Abs(d.y) < h.y;
            }
            if (a is BoxCollider2D) (a, b) = (b, a);
            return Contact(a, b, out _, out float pen) && pen > 0f;
        }

        static void Move(Rigidbody2D body, Vector2 delta)
        {
            if (delta.sqrMagnitude == 0f) return;
            Vector3 p = body.transform.position;
            body.transform.position = new Vector3(p.x + delta.x, p.y + delta.y, p.z);
        }

        /// <summary>
        /// Velocities only receive damping here and never gravity, unlike Unity, which adds gravity
        /// times each body's gravity scale every physics step.
        /// </summary>
        static void Step(float dt)
        {
            var cols = Colliders();
            var bodies = new List<Rigidbody2D>();
            float minRadius = float.PositiveInfinity, maxMove = 0f;
            bodyOf.Clear();
            foreach (var c in cols)
            {
                var b = c.Body;
                bodyOf[c] = b;
                if (b == null) continue;
                if (c is CircleCollider2D cc) minRadius = Mathf.Min(minRadius, cc.WorldRadius);
                if (bodies.Contains(b)) continue;
                bodies.Add(b);
                b.linearVelocity *= 1f / (1f + b.linearDamping * dt);
                b.sleepTime = b.linearVelocity.magnitude < SleepSpeed ? b.sleepTime + dt : 0f;
                if (b.sleepTime >= TimeToSleep) b.linearVelocity = Vector2.zero;
                maxMove = Mathf.Max(maxMove, b.linearVelocity.magnitude * dt);
            }

            var newTouching = new HashSet<(Collider2D, Collider2D)>();
            var enters = new List<(Collider2D, Collider2D, Vector2)>();
            int steps = Math.Clamp((int)Math.Ceiling(maxMove / (0.25f * Math.Min(minRadius, 1f))), 1, 32);
            float h = dt / steps;
            for (int s = 0; s < steps; s++)
            {
                foreach (var b in bodies) Move(b, b.linearVelocity * h);
                for (int iter = 0; iter < 4; iter++)
                    for (int i = 0; i < cols.Count; i++)
                        for (int j = i + 1; j < cols.Count; j++)
                            Resolve(cols[i], cols[j], newTouching, enters);
            }

            var newTriggers = new HashSet<(Collider2D, Collider2D)>();
            for (int i = 0; i < cols.Count; i++)
                for (int j = i + 1; j < cols.Count; j++)
                {
                    Collider2D a = cols[i], b = cols[j];
                    if (!a.isTrigger && !b.isTrigger) continue;
                    Rigidbody2D ra = bodyOf[a], rb = bodyOf[b];
                    if ((object)ra == rb) continue;
                    if (Overlap(a, b)) newTriggers.Add(Key(a, b));
                }

            var exits = new List<(Collider2D, Collider2D)>();
            foreach (var p in triggers) if (!newTriggers.Contains(p)) exits.Add(p);
            var triggerEnters = new List<(Collider2D, Collider2D)>();
            foreach (var p in newTriggers) if (!triggers.Contains(p)) triggerEnters.Add(p);
            touching = newTouching;
            triggers = newTriggers;

            // Only OnCollisionEnter2D is sent for contacts in this stub, unlike Unity, which also
            // sends OnCollisionStay2D while touching and OnCollisionExit2D on separation.
            foreach (var (a, b, rel) in enters)
            {
                if (a != null && b != null) Engine.SendMessage(a.gameObject, "OnCollisionEnter2D", new Collision2D(b, rel));
                if (a != null && b != null) Engine.SendMessage(b.gameObject, "OnCollisionEnter2D", new Collision2D(a, -rel));
            }
            foreach (var (a, b) in triggerEnters) SendPair(a, b, "OnTriggerEnter2D");
            foreach (var (a, b) in exits) SendPair(a, b, "OnTriggerExit2D");
        }

        static void SendPair(Collider2D a, Collider2D b, string message)
        {
            if (a != null && b != null) Engine.SendMessage(a.gameObject, message, b);
            if (a != null && b != null) Engine.SendMessage(b.gameObject, message, a);
        }

        static void Resolve(Collider2D a, Collider2D b, HashSet<(Collider2D, Collider2D)> newTouching, List<(Collider2D, Collider2D, Vector2)> enters)
        {
            if (a.isTrigger || b.isTrigger) return;
            Rigidbody2D ra = bodyOf[a], rb = bodyOf[b];
            if ((object)ra == rb) return;
            if (ra == null || a is not CircleCollider2D) { (a, b) = (b, a); (ra, rb) = (rb, ra); }
            if (ra == null || a is not CircleCollider2D) return;
            // A pair with no circle on a body, such as box against box, never collides or reports
            // contact here, and neither does a moving circle against a moving box, unlike Unity,
            // which resolves every collider pair.
            if (rb != null && b is not CircleCollider2D) return;
            if (!Contact(a, b, out Vector2 n, out float pen) || pen < -Skin) return;

            Vector2 va = ra.linearVelocity, vb = rb != null ? rb.linearVelocity : Vector2.zero;
            var key = Key(a, b);
            if (newTouching.Add(key) && !touching.Contains(key)) enters.Add((a, b, vb - va));
            if (pen <= 0f) return;

            float ia = 1f / Mathf.Max(ra.mass, 0.0001f), ib = rb != null ? 1f / Mathf.Max(rb.mass, 0.0001f) : 0f;
            Move(ra, -n * (pen * ia / (ia + ib)));
            if (rb != null) Move(rb, n * (pen * ib / (ia + ib)));

            float vn = Vector2.Dot(vb - va, n);
            if (vn >= 0f) return;
            float e = -vn < BounceThreshold ? 0f : Mathf.Max(a.Bounce, b.Bounce);
            float j = -(1f + e) * vn / (ia + ib);
            ra.linearVelocity = va - n * (j * ia);
            ra.sleepTime = 0f;
            if (rb != null) { rb.linearVelocity = vb + n * (j * ib); rb.sleepTime = 0f; }
        }
    }
}
