// Stand-in for UnityEngine's Rigidbody: velocity, forces and gravity integrated each fixed step, swept against colliders, with collision contacts and friction.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126,
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Friction is a fixed 0.6 here, whatever physic materials the colliders carry, and there
        /// is no bounciness, whereas Unity combines the friction and bounce of both colliders'
        /// materials.
        /// </summary>
        const float Skin = 0.002f, Friction = 0.6f;
        public float mass { get => m_mass; set => m_mass = Math.Max(1e-7f, value); }
        float m_mass = 1f;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public float maxLinearVelocity { get; set; } = 1e16f;
        public RigidbodyConstraints constraints { get; set; }
        /// <summary>
        /// The stub stores this mode but never reads it: Integrate sweeps the body on every step
        /// whatever the mode, whereas Unity uses it to choose between discrete and continuous
        /// detection.
        /// </summary>
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        [NonSerialized] Vector3 m_force, m_impulse;
        [NonSerialized] Vector3? m_movePosition;
        [NonSerialized] Quaternion? m_moveRotation;
        [NonSerialized] Dictionary<Collider, ContactPoint[]> m_touching = new Dictionary<Collider, ContactPoint[]>();
        [NonSerialized] Vector3 m_impactVelocity;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Here this is the centre of the box enclosing the body's colliders, or the transform
        /// position when it has none, whereas Unity derives it from the colliders' shapes as a mass
        /// distribution (or from a set centerOfMass), so the two differ for uneven shapes.
        /// </summary>
        public Vector3 worldCenterOfMass
        {
            get
            {
                Collider[] own = OwnColliders().ToArray();
                if (own.Length == 0) return transform.position;
                Bounds b = own[0].bounds;
                foreach (Collider c in own) b.Encapsulate(c.bounds);
                return b.center;
            }
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: m_force += force; break;
                case ForceMode.Acceleration: m_force += force * mass; break;
                case ForceMode.Impulse: m_impulse += force; break;
                case ForceMode.VelocityChange: m_impulse += force * mass; break;
            }
        }

        public void MovePosition(Vector3 position) => m_movePosition = position;
        public void MoveRotation(Quaternion rot) => m_moveRotation = rot;
        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);
        /// <summary>
        /// Does nothing in this stub, which keeps no sleep state, whereas Unity wakes a sleeping
        /// body.
        /// </summary>
        public void WakeUp() { }

        public RaycastHit[] SweepTestAll(Vector3 direction, float maxDistance = float.PositiveInfinity, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            foreach (Collider own in OwnColliders())
                foreach (Collider other in Physics.Candidates(Physics.AllLayers, queryTriggerInteraction))
                {
                    if (other.attachedRigidbody == this) continue;
                    if (Shape.Cast(own.WorldShape, dir, maxDistance, other.WorldShape, out float d, out Vector3 n, out Vector3 p, out bool start) && !start)
                        hits.Add(new RaycastHit(other, p, n, d));
                }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        IEnumerable<Collider> OwnColliders() =>
            gameObject.GetComponentsInChildren<Collider>(true).Where(c => c.Live && !c.isTrigger && c.attachedRigidbody == this);

        IEnumerable<(Collider, Bounds)> Obstacles()
        {
            foreach (var (other, body, bounds) in Physics.s_stepColliders)
            {
                if (body == this || (body && !body.detectCollisions)) continue;
                yield return (other, body ? other.bounds : bounds);
            }
        }

        bool Blocked(Collider own, Collider other) =>
            Physics.GetIgnoreCollision(own, other) || Physics.GetIgnoreLayerCollision(own.gameObject.layer, other.gameObject.layer);

        internal void Integrate(float dt)
        {
            m_touching = new Dictionary<Collider, ContactPoint[]>();
            if (m_movePosition is Vector3 mp) { transform.position = mp; m_movePosition = null; }
            if (m_moveRotation is Quaternion mr) { transform.rotation = mr; m_moveRotation = null; }
            if (isKinematic) { m_force = m_impulse = Vector3.zero; return; }

            Vector3 v = linearVelocity + (m_force / mass) * dt + m_impulse / mass;
            if (useGravity) v += Physics.gravity * dt;
            m_force = m_impulse = Vector3.zero;
            Vector3 w = angularVelocity * (1f / (1f + 0.05f * dt));
            RigidbodyConstraints k = constraints;
            if ((k & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((k & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((k & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            if ((k & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
            if ((k & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
            if ((k & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
            v = Vector3.ClampMagnitude(v, maxLinearVelocity);
            m_impactVelocity = v;

            Collider[] own = detectCollisions ? OwnColliders().ToArray() : Array.Empty<Collider>();
            // The other colliders stay where they are while this body moves, so they and their bounds are gathered once.
            var obstacles = own.Length == 0 ? Array.Empty<(Collider, Bounds)>() : Obstacles().ToArray();
            Vector3 delta = v * dt;
            float time = dt;
            for (int pass = 0; pass < 3 && delta.sqrMagnitude > 1e-12f; pass++)
            {
                float length = delta.magnitude, travel = length;
                Vector3 dir = delta / length, normal = Vector3.zero;
                var reached = new List<(Collider mine, Collider other, Vector3 point, Vector3 normal, float distance)>();
                foreach (Collider mine in own)
                {
                    Bounds reach = mine.bounds; reach.Encapsulate(new Bounds(reach.center + delta, reach.size)); reach.Expand(Skin * 2f);
                    foreach (var (other, bounds) in obstacles)
                    {
                        if (Blocked(mine, other)) continue;
                        if (!reach.Intersects(bounds)) continue;
                        if (!Shape.Cast(mine.WorldShape, dir, travel + Skin, other.WorldShape, out float d, out Vector3 n, out Vector3 p, out bool start) || start) continue;
                        if (Vector3.Dot(n, dir) >= 0f) continue;
                        travel = Math.Max(0f, d - Skin);
                        normal = n;
                        reached.Add((mine, other, p, n, d));
                    }
                }
                transform.position += dir * travel;
                // Each contact's separation is the gap left after this step's move.
                foreach (var hit in reached) Touch(hit.mine, hit.other, hit.point, hit.normal, hit.distance - travel);
                if (normal == Vector3.zero) break;
                Stop(ref v, ref w, normal, own);
                // The rest of the step goes on at the speed the surface left.
                time *= 1f - travel / length;
                delta = v * time;
            }

            foreach (Collider mine in own)
            {
                Bounds near = mine.bounds; near.Expand(0.1f);
                foreach (var (other, bounds) in obstacles)
                {
                    if (Blocked(mine, other) || m_touching.ContainsKey(other)) continue;
                    if (!near.Intersects(bounds)) continue;
                    float s = Shape.Separation(mine.WorldShape, other.WorldShape, out Vector3 n, out Vector3 p);
                    if (s > mine.contactOffset + other.contactOffset) continue;
                    if (s < 0f)
                    {
                        transform.position += n * -s;
                        near = mine.bounds; near.Expand(0.1f);
                        Stop(ref v, ref w, n, own);
                    }
                    Touch(mine, other, p, n, s);
                }
            }

            linearVelocity = v;
            angularVelocity = w;
            if (w.sqrMagnitude > 1e-12f)
                transform.rotation = Quaternion.AngleAxis(w.magnitude * (180f / MathF.PI) * dt, w) * transform.rotation;
        }

        // A surface takes away the speed into it. Ground (a surface facing more up than sideways) also takes, by its friction
        // (the engine's default 0.6), up to 0.6 times that from the sliding speed and, at the body's size, from the spin: a
        // body on the ground slows and comes to rest, while one pressed along a wall slides on.
        static void Stop(ref Vector3 v, ref Vector3 w, Vector3 normal, Collider[] own)
        {
            float into = Vector3.Dot(v, normal);
            if (into >= 0f) return;
            v -= normal * into;
            if (normal.y < 0.7f) return;
            float grip = Friction * -into;
            v -= Vector3.ClampMagnitude(Vector3.ProjectOnPlane(v, normal), grip);
            // Contacts here only ever take spin away, on ground, and never add it, whereas Unity's
            // solver turns an off-centre impact into angular velocity.
            w = Vector3.MoveTowards(w, Vector3.zero, grip / Math.Max(0.05f, own[0].bounds.extents.magnitude));
        }

        void Touch(Collider mine, Collider other, Vector3 point, Vector3 normal, float separation)
        {
            var contact = new ContactPoint(point, normal, mine, other, separation);
            m_touching[other] = m_touching.TryGetValue(other, out ContactPoint[]? list) ? list.Append(contact).ToArray() : new[] { contact };
        }

        internal IEnumerable<(Collider mine, Collider other, ContactPoint[] contacts, Vector3 relative, Vector3 impulse)> Contacts()
        {
            foreach (var pair in m_touching)
            {
                ContactPoint[] contacts = pair.Value;
                Rigidbody otherBody = pair.Key.attachedRigidbody;
                Vector3 relative = m_impactVelocity - (otherBody ? otherBody.linearVelocity : Vector3.zero);
                Vector3 impulse = contacts[0].normal * (Math.Abs(Vector3.Dot(relative, contacts[0].normal)) * mass);
                yield return (contacts[0].thisCollider, pair.Key, contacts, relative, impulse);
            }
        }

    }
}
