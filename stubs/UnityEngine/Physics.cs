// Stand-in for the Unity engine's physics (UnityEngine.PhysicsModule), plainly: colliders have world
// bounds, rays hit the nearest enabled collider in the mask, overlapping pairs with a Rigidbody get
// OnTriggerStay / OnCollisionStay each fixed step, and non-kinematic bodies with gravity fall until
// they rest on a solid collider. There is no solver.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Enums keep only the members the game uses, at Unity's values. Every shape is tested as its
    /// local box: rays hit that box, and contacts compare padded world boxes, each fixed step.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }
    public enum ForceMode { Acceleration = 5 }
    public enum RigidbodyInterpolation { Interpolate = 1 }
    public enum CollisionDetectionMode { Continuous = 1 }
    public enum PhysicsMaterialCombine { Minimum = 2 }

    [System.Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotationY = 32,
        FreezePosition = 14, FreezeRotation = 112
    }

    public struct LayerMask
    {
        private static readonly string[] Names = new string[32];
        public int value;
        public static implicit operator int(LayerMask m) { return m.value; }
        public static implicit operator LayerMask(int v) { return new LayerMask { value = v }; }

        public static int NameToLayer(string name)
        {
            for (int i = 0; i < Names.Length; i++)
                if (Names[i] == name) return i;
            return -1;
        }

        internal static void Name(int layer, string name) { Names[layer] = name; }

        static LayerMask()
        {
            Names[0] = "Default";
            Names[1] = "TransparentFX";
            Names[2] = "Ignore Raycast";
            Names[4] = "Water";
            Names[5] = "UI";
        }
    }

    public sealed class PhysicsMaterial : Object
    {
        public float dynamicFriction = 0.6f;
        public float staticFriction = 0.6f;
        public float bounciness;
        public PhysicsMaterialCombine frictionCombine;
        public PhysicsMaterialCombine bounceCombine;
        public PhysicsMaterial(string name) { this.name = name; }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
    }

    public class Collider : Component
    {
        private bool _enabled = true;
        public bool enabled { get { return _enabled; } set { _enabled = value; } }
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.one);

        /// <summary>The world bounds of the local box, through the transform.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds lb = LocalBox;
                Transform t = transform;
                var b = new Bounds(t.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = lb.center + new Vector3((i & 1) == 0 ? -lb.extents.x : lb.extents.x,
                        (i & 2) == 0 ? -lb.extents.y : lb.extents.y, (i & 4) == 0 ? -lb.extents.z : lb.extents.z);
                    b.Encapsulate(t.TransformPoint(c));
                }
                return b;
            }
        }

        /// <summary>
        /// Gives the nearest point on the world bounds box rather than on the collider's own shape
        /// as in Unity, so points near a sphere's corners come out wrong.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 p) { return bounds.ClosestPoint(p); }

        internal bool Live => _enabled && !_destroyed && gameObject != null && gameObject.activeInHierarchy;

        /// <summary>The ray against the local box, in the collider's own space.</summary>
        internal virtual bool Cast(Vector3 origin, Vector3 dir, float max, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Transform t = transform;
            Vector3 o = t.InverseTransformPoint(origin);
            Vector3 d = t.InverseTransformPoint(origin + dir) - o;
            Bounds b = LocalBox;
            Vector3 lo = b.min, hi = b.max;
            float tmin = 0f, tmax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1E-9f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (tmin > max || axis < 0) return false;
            Vector3 n = Vector3.zero;
            n[axis] = sign;
            hit.point = origin + dir * tmin;
            hit.normal = t.TransformDirection(n).normalized;
            hit.distance = tmin;
            hit.collider = this;
            return true;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        /// <summary>
        /// Rays and contacts treat the sphere as its bounding cube, so a ray can hit a corner
        /// Unity's true sphere would miss.
        /// </summary>
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * radius * 2f);
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        /// <summary>
        /// The capsule likewise acts as a box, with its height at least its diameter.
        /// </summary>
        internal override Bounds LocalBox => new Bounds(center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f));
    }

    public sealed class MeshCollider : Collider
    {
        /// <summary>
        /// Has no setter here, so it stays null and the box is empty; Unity's sharedMesh can be
        /// set, and it tests the triangles.
        /// </summary>
        public Mesh sharedMesh { get; }
        internal override Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        internal bool HasMove;
        internal Vector3 MoveTo;
        internal bool HasTurn;
        internal Quaternion TurnTo;

        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

        public void MovePosition(Vector3 p) { HasMove = true; MoveTo = p; }
        public void MoveRotation(Quaternion r) { HasTurn = true; TurnTo = r; }
        /// <summary>
        /// Does nothing, as bodies never sleep in this stub.
        /// </summary>
        public void WakeUp() { }

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Acceleration: linearVelocity += force * Time.fixedDeltaTime; break;
            }
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        /// <summary>
        /// Empty because queries read transforms directly; Unity's call pushes pending transform
        /// changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            RaycastHit[] all = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hitInfo = default(RaycastHit);
            if (all.Length == 0) return false;
            hitInfo = all[0];
            for (int i = 1; i < all.Length; i++)
                if (all[i].distance < hitInfo.distance) hitInfo = all[i];
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            return Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            foreach (Object o in Engine.Live(typeof(Collider), false))
            {
                var c = (Collider)o;
                if (!c.Live || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                if (c.Cast(origin, dir, maxDistance, out RaycastHit h)) hits.Add(h);
            }
            return hits.ToArray();
        }

        /// <summary>One fixed step: kinematic moves, gravity and resting, then the stay messages.</summary>
        internal static void Step(float dt)
        {
            var bodies = new List<Rigidbody>();
            foreach (Object o in Engine.Live(typeof(Rigidbody), false)) bodies.Add((Rigidbody)o);
            foreach (Rigidbody rb in bodies)
            {
                if (rb.HasMove) { rb.transform.position = rb.MoveTo; rb.HasMove = false; }
                if (rb.HasTurn) { rb.transform.rotation = rb.TurnTo; rb.HasTurn = false; }
                // Only position is integrated: angularVelocity and the rotation constraints are
                // never applied here, unlike Unity.
                if (rb.isKinematic) continue;
                Vector3 v = rb.linearVelocity;
                if (rb.useGravity) v += gravity * dt;
                v *= 1f / (1f + dt * rb.linearDamping);
                if ((rb.constraints & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
                if ((rb.constraints & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
                if ((rb.constraints & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
                Vector3 step = v * dt;
                if (step.y < 0f && Rest(rb, -step.y, out float drop))
                {
                    step.y = -drop;
                    v.y = 0f;
                }
                rb.transform.position += step;
                rb.linearVelocity = v;
            }
            Contacts(bodies);
        }

        /// <summary>A falling body stops on the first solid collider beneath its own colliders. The ray
        /// starts a little inside the body, so a body that has sunk slightly into a surface (crossing
        /// a narrow gap) stays on it rather than dropping through.</summary>
        private static bool Rest(Rigidbody rb, float fall, out float drop)
        {
            drop = fall;
            bool hit = false;
            Collider[] own = rb.GetComponentsInChildren<Collider>();
            foreach (Collider c in own)
            {
                if (!c.Live || c.isTrigger) continue;
                Bounds b = c.bounds;
                float skin = Mathf.Clamp(b.extents.y, 0.01f, 0.25f);
                Vector3 from = new Vector3(b.center.x, b.min.y + skin, b.center.z);
                foreach (RaycastHit h in RaycastAll(from, Vector3.down, fall + skin, DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                {
                    if (h.collider.transform.IsChildOf(rb.transform)) continue;
                    float d = Mathf.Max(0f, h.distance - skin);
                    if (d < drop) { drop = d; hit = true; }
                }
            }
            return hit;
        }

        private static void Contacts(List<Rigidbody> bodies)
        {
            var all = new List<Collider>();
            foreach (Object o in Engine.Live(typeof(Collider), false))
                if (((Collider)o).Live) all.Add((Collider)o);
            var done = new HashSet<long>();
            foreach (Rigidbody rb in bodies)
            {
                foreach (Collider mine in rb.GetComponentsInChildren<Collider>())
                {
                    if (!mine.Live) continue;
                    Bounds mb = mine.bounds;
                    // Widening each side by 0.02 lets resting or touching boxes count as
                    // overlapping, since no solver keeps them apart.
                    mb.extents += Vector3.one * 0.02f;
                    foreach (Collider other in all)
                    {
                        if (other == mine || other.attachedRigidbody == rb) continue;
                        // The pair key joins both ids, smaller first, so each pair is told once
                        // per step even when both have bodies.
                        long key = mine._id < other._id ? ((long)mine._id << 32) | (uint)other._id : ((long)other._id << 32) | (uint)mine._id;
                        if (!done.Add(key) || !mb.Intersects(other.bounds)) continue;
                        // Only Stay messages are sent; Unity also sends Enter and Exit, and sends
                        // no collision messages between a kinematic body and a static collider.
                        if (mine.isTrigger || other.isTrigger)
                        {
                            Tell(mine, "OnTriggerStay", other);
                            Tell(other, "OnTriggerStay", mine);
                        }
                        else
                        {
                            Tell(mine, "OnCollisionStay", new Collision { collider = other });
                            Tell(other, "OnCollisionStay", new Collision { collider = mine });
                        }
                    }
                }
            }
        }

        /// <summary>The message goes to the scripts on the collider's object and on its body's object.</summary>
        private static void Tell(Collider c, string message, object arg)
        {
            var targets = new List<MonoBehaviour>(c.GetComponents<MonoBehaviour>());
            Rigidbody rb = c.attachedRigidbody;
            if (rb != null && rb.gameObject != c.gameObject) targets.AddRange(rb.GetComponents<MonoBehaviour>());
            foreach (MonoBehaviour m in targets)
                if (m.isActiveAndEnabled) Engine.Send(m, message, arg);
        }
    }
}
