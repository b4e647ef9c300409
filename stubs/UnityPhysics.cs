// Stand-in for the Unity engine's physics (UnityEngine): sphere and axis-aligned box colliders,
// rigidbodies that move by their velocity each fixed step, collision-enter events, layers and the
// scene queries the plug-in calls. No solver: bodies pass through each other.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates UnityEngine physics for the tests: queries filter the enabled colliders by layer
    /// mask and trigger setting, and Simulate moves bodies and raises OnCollisionEnter once for
    /// each newly touching pair. LayerMask.NameToLayer uses a fixed table, where Unity reads layers
    /// from the project's settings. Rigidbody has no mass, so AddForce treats Force as Acceleration
    /// and Impulse as VelocityChange, unlike Unity, where Force and Impulse are divided by mass.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) { return m.value; }
        public static implicit operator LayerMask(int v) { return new LayerMask { value = v }; }

        // The host's layers: the level's floor and walls, and the sosigs' bodies.
        public static int NameToLayer(string layerName)
        {
            switch (layerName)
            {
                case "Default": return 0;
                case "Environment": return 8;
                case "AgentBody": return 18;
                default: return -1;
            }
        }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point, normal;
        public float distance;
    }

    public struct ContactPoint
    {
        public Collider thisCollider, otherCollider;
        public Vector3 point;
    }

    public class Collision
    {
        public ContactPoint[] contacts;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public bool isKinematic;

        public void AddForce(Vector3 force, ForceMode mode)
        {
            velocity += mode == ForceMode.Force || mode == ForceMode.Acceleration ? force * Time.fixedDeltaTime : force;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        // The rigidbody on this collider's object or its nearest parent.
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    var rb = t.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }

        internal abstract bool Overlaps(Vector3 centre, float radius);
        // A sphere of this radius swept from o along the unit direction d: the first touch within max.
        internal abstract bool Sweep(Vector3 o, Vector3 d, float radius, float max, out float dist, out Vector3 normal);
        internal abstract Vector3 Closest(Vector3 p);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal Vector3 Centre { get { return transform.position + transform.rotation * center; } }

        internal override bool Overlaps(Vector3 c, float r) { return (c - Centre).sqrMagnitude <= (r + radius) * (r + radius); }
        internal override Vector3 Closest(Vector3 p) { return Centre + (p - Centre).normalized * radius; }

        internal override bool Sweep(Vector3 o, Vector3 d, float r, float max, out float dist, out Vector3 normal)
        {
            Vector3 m = o - Centre;
            float R = r + radius, b = Vector3.Dot(m, d), c = m.sqrMagnitude - R * R;
            float disc = b * b - c;
            dist = disc < 0f ? -1f : -b - (float)Math.Sqrt(disc);
            normal = (o + d * dist - Centre).normalized;
            return disc >= 0f && c > 0f && dist >= 0f && dist <= max;
        }
    }

    // Axis-aligned: the object's rotation is not applied to the box.
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal Vector3 Min(float grow) { return transform.position + transform.rotation * center - size / 2f - Vector3.one * grow; }
        internal Vector3 Max(float grow) { return transform.position + transform.rotation * center + size / 2f + Vector3.one * grow; }

        internal override bool Overlaps(Vector3 c, float r) { return (Closest(c) - c).sqrMagnitude <= r * r; }

        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 lo = Min(0f), hi = Max(0f);
            return new Vector3(Mathf.Clamp(p.x, lo.x, hi.x), Mathf.Clamp(p.y, lo.y, hi.y), Mathf.Clamp(p.z, lo.z, hi.z));
        }

        // Slab test against the box grown by the radius.
        internal override bool Sweep(Vector3 o, Vector3 d, float r, float max, out float dist, out Vector3 normal)
        {
            Vector3 lo = Min(r), hi = Max(r);
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            normal = Vector3.zero;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, los = { lo.x, lo.y, lo.z }, his = { hi.x, hi.y, hi.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-9f)
                {
                    if (os[i] < los[i] || os[i] > his[i]) { dist = -1f; return false; }
                    continue;
                }
                float t1 = (los[i] - os[i]) / ds[i], t2 = (his[i] - os[i]) / ds[i];
                float near = Math.Min(t1, t2);
                if (near > enter)
                {
                    enter = near;
                    normal = Vector3.zero;
                    if (i == 0) normal.x = -Math.Sign(ds[i]); else if (i == 1) normal.y = -Math.Sign(ds[i]); else normal.z = -Math.Sign(ds[i]);
                }
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            dist = enter;
            return enter <= exit && enter > 0f && enter <= max;
        }
    }

    public static class Physics
    {
        private static readonly HashSet<KeyValuePair<Collider, Collider>> s_touching = new HashSet<KeyValuePair<Collider, Collider>>();

        private static List<Collider> Colliders()
        {
            return new List<Collider>(Object.FindObjectsOfType<Collider>()).FindAll(c => c.enabled);
        }

        private static List<Collider> Query(int mask, QueryTriggerInteraction q)
        {
            return Colliders().FindAll(c => (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q)
        {
            return Query(layerMask, q).FindAll(c => c.Overlaps(position, radius)).ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q)
        {
            Collider[] all = OverlapSphere(position, radius, layerMask, q);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction q)
        {
            Vector3 d = point1 - point0;
            float len = d.magnitude;
            return Query(layerMask, q).FindAll(c => c.Overlaps(point0, radius)
                || len > 0f && c.Sweep(point0, d / len, radius, len, out _, out _)).ToArray();
        }

        // A sphere that starts inside a collider reports it at distance 0 with a zero point.
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Query(layerMask, q))
            {
                if (c.Overlaps(origin, radius))
                    hits.Add(new RaycastHit { collider = c, distance = 0f, point = Vector3.zero, normal = -d });
                else if (c.Sweep(origin, d, radius, maxDistance, out float dist, out Vector3 n))
                    hits.Add(new RaycastHit { collider = c, distance = dist, normal = n, point = c.Closest(origin + d * dist) });
            }
            return hits.ToArray();
        }

        // A ray that starts inside a collider does not hit it, as in Unity.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            Vector3 d = direction.normalized;
            hitInfo = new RaycastHit { distance = float.MaxValue };
            foreach (Collider c in Query(layerMask, q))
                if (!c.Overlaps(origin, 0f) && c.Sweep(origin, d, 0f, maxDistance, out float dist, out Vector3 n) && dist < hitInfo.distance)
                    hitInfo = new RaycastHit { collider = c, distance = dist, normal = n, point = origin + d * dist };
            return hitInfo.collider != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask, q);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        // The fixed step: non-kinematic bodies move by their velocity, then a rigidbody's collider
        // that starts to touch another collider sends OnCollisionEnter to the rigidbody's object.
        internal static void Simulate()
        {
            foreach (Rigidbody rb in Object.FindObjectsOfType<Rigidbody>())
                if (!rb.isKinematic) rb.transform.position += rb.velocity * Time.fixedDeltaTime;
            List<Collider> colliders = Colliders();
            var now = new HashSet<KeyValuePair<Collider, Collider>>();
            foreach (Collider a in colliders)
            {
                // Kinematic bodies get events too, even against colliders without a rigidbody,
                // unlike Unity, where such pairs send no collision messages.
                Rigidbody body = a.isTrigger ? null : a.attachedRigidbody;
                if (body == null) continue;
                foreach (Collider b in colliders)
                {
                    if (b.isTrigger || b.attachedRigidbody == body || !Touch(a, b)) continue;
                    var pair = new KeyValuePair<Collider, Collider>(a, b);
                    now.Add(pair);
                    if (s_touching.Contains(pair)) continue;
                    var hit = new Collision { contacts = new[] { new ContactPoint { thisCollider = a, otherCollider = b, point = b.Closest(a.transform.position) } } };
                    Engine.SendToObject(body.gameObject, "OnCollisionEnter", hit);
                }
            }
            s_touching.Clear();
            s_touching.UnionWith(now);
        }

        private static bool Touch(Collider a, Collider b)
        {
            if (a is SphereCollider s) return b.Overlaps(s.Centre, s.radius);
            if (b is SphereCollider t) return a.Overlaps(t.Centre, t.radius);
            var x = (BoxCollider)a;
            var y = (BoxCollider)b;
            Vector3 l1 = x.Min(0f), h1 = x.Max(0f), l2 = y.Min(0f), h2 = y.Max(0f);
            return l1.x <= h2.x && l2.x <= h1.x && l1.y <= h2.y && l2.y <= h1.y && l1.z <= h2.z && l2.z <= h1.z;
        }
    }
}
