// Stand-in for UnityEngine's Collider family (Box, Sphere, Capsule, Mesh, Terrain height field), RaycastHit, Collision and ContactPoint.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class PhysicsMaterial : Object { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        public PhysicsMaterial? sharedMaterial { get; set; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        public Bounds bounds => WorldShape.Bounds();

        internal Shape WorldShape { get { Transform t = transform; return GetShape(t.position, t.rotation, t.lossyScale); } }
        internal virtual Shape GetShape(Vector3 pos, Quaternion rot, Vector3 scale) => new CoreShape(pos, pos, 0f);
        internal bool Live => !m_destroyed && enabled && m_gameObject.activeInHierarchy;

        public Vector3 ClosestPoint(Vector3 position) => WorldShape.Closest(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            var probe = new CoreShape(ray.origin, ray.origin, 0f);
            if (!Shape.Cast(probe, ray.direction, maxDistance, WorldShape, out float d, out Vector3 n, out Vector3 p, out bool inside) || inside) return false;
            hitInfo = new RaycastHit(this, ray.GetPoint(d), n, d);
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Shape GetShape(Vector3 pos, Quaternion rot, Vector3 scale) =>
            new BoxShape(pos + rot * Vector3.Scale(center, scale), rot, Vector3.Scale(size, scale) * 0.5f);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Shape GetShape(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            Vector3 c = pos + rot * Vector3.Scale(center, scale);
            return new CoreShape(c, c, radius * Vector3.Abs(scale).MaxComponent);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Shape GetShape(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            Vector3 s = Vector3.Abs(scale), axis = Vector3.zero;
            axis[direction] = 1f;
            float r = radius * (direction == 0 ? MathF.Max(s.y, s.z) : direction == 1 ? MathF.Max(s.x, s.z) : MathF.Max(s.x, s.y));
            float half = MathF.Max(0f, height * s[direction] * 0.5f - r);
            Vector3 c = pos + rot * Vector3.Scale(center, scale), w = rot * axis;
            return new CoreShape(c - w * half, c + w * half, r);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh? sharedMesh { get; set; }
        public bool convex { get; set; }
        (Mesh, Bounds, Vector3, Quaternion, Vector3)? m_key; MeshShape? m_shape;
        internal override Shape GetShape(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            Bounds b = sharedMesh ? sharedMesh!.bounds : new Bounds(Vector3.zero, Vector3.zero);
            // A concave mesh with triangles collides with its triangles (kept while mesh and pose stay); otherwise with its bounds.
            if (!convex && sharedMesh)
            {
                var key = (sharedMesh!, b, pos, rot, scale);
                int[] triangles = Equals(m_key, key) ? Array.Empty<int>() : sharedMesh!.triangles;
                if (!Equals(m_key, key)) { m_key = key; m_shape = triangles.Length < 3 ? null : new MeshShape(Array.ConvertAll(sharedMesh!.vertices, v => pos + rot * Vector3.Scale(v, scale)), triangles); }
                if (m_shape != null) return m_shape;
            }
            // A convex mesh collides as its bounding box here, whereas Unity gives a convex
            // MeshCollider the mesh's convex hull.
            return new BoxShape(pos + rot * Vector3.Scale(b.center, scale), rot, Vector3.Scale(b.extents, scale));
        }
    }

    public class TerrainCollider : Collider
    {
        public Func<float, float, float> Height { get; set; } = (x, z) => 0f;
        /// <summary>
        /// Unity takes terrain heights from the terrain's data; here they come from the Height
        /// function, raised by the collider's y position, and rotation and scale are ignored.
        /// </summary>
        internal override Shape GetShape(Vector3 pos, Quaternion rot, Vector3 scale) => new HeightShape(Height, pos.y);
    }

    public struct RaycastHit
    {
        Collider? m_collider;
        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            m_collider = collider; this.point = point; this.normal = normal; this.distance = distance;
        }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_collider!;
        public Rigidbody rigidbody => m_collider ? m_collider!.attachedRigidbody : null!;
        public Transform transform => m_collider ? m_collider!.transform : null!;
    }

    public struct ContactPoint
    {
        internal ContactPoint(Vector3 point, Vector3 normal, Collider thisCollider, Collider otherCollider, float separation)
        {
            this.point = point; this.normal = normal; this.thisCollider = thisCollider; this.otherCollider = otherCollider; this.separation = separation;
        }
        public Vector3 point { get; }
        public Vector3 normal { get; }
        public Collider thisCollider { get; }
        public Collider otherCollider { get; }
        public float separation { get; }
    }

    public class Collision
    {
        readonly ContactPoint[] m_contacts;
        internal Collision(Collider other, Vector3 relativeVelocity, Vector3 impulse, ContactPoint[] contacts)
        {
            collider = other; this.relativeVelocity = relativeVelocity; this.impulse = impulse; m_contacts = contacts;
        }
        public Collider collider { get; }
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null!;
        public GameObject gameObject => collider.gameObject;
        public Transform transform => collider.transform;
        public Vector3 relativeVelocity { get; }
        public Vector3 impulse { get; }
        public int contactCount => m_contacts.Length;
        public ContactPoint[] contacts => (ContactPoint[])m_contacts.Clone();
        public ContactPoint GetContact(int index) => m_contacts[index];
    }
}
