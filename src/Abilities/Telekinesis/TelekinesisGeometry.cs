/*
 * Collider helpers for telekinesis: which collider types allow closest-point queries, and which
 * Rigidbody is the nearest one above a collider in the hierarchy.
 */
namespace ElbeTec.Abilities.Telekinesis
{
    public static class TelekinesisGeometry
    {
        /// <summary>
        /// These are the collider types that Unity's closest-point queries accept; a non-convex
        /// MeshCollider and all other collider types are rejected.
        /// </summary>
        public static bool SupportedType(System.Type type, bool convex)
        {
            return type == typeof(UnityEngine.BoxCollider) || type == typeof(UnityEngine.SphereCollider) ||
                type == typeof(UnityEngine.CapsuleCollider) ||
                (type == typeof(UnityEngine.MeshCollider) && convex);
        }

        internal static bool SupportsClosest(UnityEngine.Collider collider)
        {
            return collider && SupportedType(collider.GetType(), collider is UnityEngine.MeshCollider mesh && mesh.convex);
        }

        internal static UnityEngine.Rigidbody PrefabBody(UnityEngine.Collider collider)
        {
            // The walk starts at the collider's own transform and moves up through its parents; it
            // returns null for a null collider or when no ancestor has a Rigidbody.
            for (var t = collider ? collider.transform : null; t; t = t.parent)
            {
                var body = t.GetComponent<UnityEngine.Rigidbody>();
                if (body) return body;
            }
            return null;
        }
    }
}
