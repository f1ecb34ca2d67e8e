// Stand-in for UnityEngine's Physics: raycasts, sphere/capsule casts, overlaps, penetration and the rigidbody step over the registered colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Every query here tests each live registered collider whose layer is in the mask against a
    /// probe shape, culling by bounds first. Step integrates the active bodies, then compares the
    /// contact pairs it finds with those of the previous step to send OnCollisionEnter, Stay and
    /// Exit.
    /// </summary>
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = -5;
        internal const int AllLayers = -1;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static float defaultContactOffset { get; set; } = 0.01f;

        static readonly HashSet<(Collider, Collider)> s_ignored = new HashSet<(Collider, Collider)>();
        static readonly bool[,] s_ignoredLayers = new bool[32, 32];

        // The game's layer matrix: characters pass through non-solid pieces (finds, candles, the wake totem).
        static Physics()
        {
            int nonSolid = LayerMask.NameToLayer("piece_nonsolid");
            foreach (string name in new[] { "character", "character_net", "character_ghost", "character_noenv" })
            {
                int layer = LayerMask.NameToLayer(name);
                s_ignoredLayers[nonSolid, layer] = s_ignoredLayers[layer, nonSolid] = true;
            }
        }

        /// <summary>
        /// Empty in this stub, unlike Unity, where this pushes pending Transform changes into the
        /// physics scene; here queries read each collider's WorldShape when they run.
        /// </summary>
        public static void SyncTransforms() { }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { s_ignored.Add((collider1, collider2)); s_ignored.Add((collider2, collider1)); }
            else { s_ignored.Remove((collider1, collider2)); s_ignored.Remove((collider2, collider1)); }
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => s_ignored.Contains((collider1, collider2));
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => s_ignoredLayers[layer1 & 31, layer2 & 31];

        internal static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal;
            foreach (Collider c in EngineLoop.s_colliders.ToArray())
                if (c.Live && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger)) yield return c;
        }

        static List<RaycastHit> CastAll(Shape probe, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, bool reportOverlaps, bool isRay)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return hits;
            if (float.IsInfinity(maxDistance) || maxDistance > 1e6f) maxDistance = 1e6f;
            Bounds swept = probe.Bounds();
            Bounds end = swept; end.center += dir * maxDistance;
            swept.Encapsulate(end);
            foreach (Collider c in Candidates(layerMask, q))
            {
                Shape shape = c.WorldShape;
                if (!swept.Intersects(shape.Bounds())) continue;
                if (!Shape.Cast(probe, dir, maxDistance, shape, out float d, out Vector3 n, out Vector3 p, out bool start)) continue;
                if (start)
                {
                    if (isRay || !reportOverlaps) continue;
                    hits.Add(new RaycastHit(c, Vector3.zero, -dir, 0f));
                }
                else hits.Add(new RaycastHit(c, p, n, d));
            }
            // Cast results are always sorted nearest first here, unlike Unity, which gives
            // RaycastAll, CapsuleCastAll and the NonAlloc casts in no set order.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        static CoreShape Point(Vector3 p) => new CoreShape(p, p, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastAll(Point(origin), direction, maxDistance, layerMask, queryTriggerInteraction, false, true).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(CastAll(Point(origin), direction, maxDistance, layerMask, queryTriggerInteraction, false, true), out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastAll(Point(origin), direction, maxDistance, layerMask, queryTriggerInteraction, false, true).ToArray();
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(CastAll(new CoreShape(origin, origin, radius), direction, maxDistance, layerMask, queryTriggerInteraction, true, false), results);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastAll(new CoreShape(point1, point2, radius), direction, maxDistance, layerMask, queryTriggerInteraction, false, false).Count > 0;
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastAll(new CoreShape(point1, point2, radius), direction, maxDistance, layerMask, queryTriggerInteraction, true, false).ToArray();

        static List<Collider> Overlap(Shape probe, int layerMask, QueryTriggerInteraction q)
        {
            Bounds b = probe.Bounds();
            var found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, q))
            {
                Shape shape = c.WorldShape;
                if (b.Intersects(shape.Bounds()) && Shape.Separation(probe, shape, out _, out _) <= 0f) found.Add(c);
            }
            return found;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(new CoreShape(position, position, radius), layerMask, queryTriggerInteraction).Count > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(new CoreShape(start, end, radius), layerMask, queryTriggerInteraction).Count > 0;
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(new BoxShape(center, orientation, halfExtents), layerMask, queryTriggerInteraction).Count > 0;
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(new CoreShape(position, position, radius), layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(new CoreShape(position, position, radius), layerMask, queryTriggerInteraction), results);
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(new CoreShape(point0, point1, radius), layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(new CoreShape(point0, point1, radius), layerMask, queryTriggerInteraction), results);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(new BoxShape(center, orientation, halfExtents), layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(new BoxShape(center, orientation, halfExtents), layerMask, queryTriggerInteraction), results);

        public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation) =>
            collider.GetShape(position, rotation, collider.transform.lossyScale).Closest(point);

        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            Shape a = colliderA.GetShape(positionA, rotationA, colliderA.transform.lossyScale);
            Shape b = colliderB.GetShape(positionB, rotationB, colliderB.transform.lossyScale);
            float s = Shape.Separation(a, b, out Vector3 n, out _);
            if (s >= 0f || float.IsInfinity(s)) { direction = Vector3.zero; distance = 0f; return false; }
            direction = n; distance = -s;
            return true;
        }

        static Dictionary<(Collider, Collider), Collision[]> s_pairs = new Dictionary<(Collider, Collider), Collision[]>();

        internal static (Collider collider, Rigidbody body, Bounds bounds)[] s_stepColliders = Array.Empty<(Collider, Rigidbody, Bounds)>();

        internal static void Step(float dt)
        {
            Rigidbody[] bodies = EngineLoop.s_bodies.Where(b => !b.m_destroyed && b.gameObject.activeInHierarchy).ToArray();
            // Only the bodies move during the step: the solid colliders, their bodies and the bounds of those without one are gathered once.
            s_stepColliders = Candidates(AllLayers, QueryTriggerInteraction.Ignore).Select(c => c.attachedRigidbody is Rigidbody body && body ? (c, body, default(Bounds)) : (c, null!, c.bounds)).ToArray();
            foreach (Rigidbody body in bodies) body.Integrate(dt);
            var now = new Dictionary<(Collider, Collider), Collision[]>();
            foreach (Rigidbody body in bodies)
                foreach (var (mine, other, contacts, relative, impulse) in body.Contacts())
                {
                    var key = mine.GetInstanceID() < other.GetInstanceID() ? (mine, other) : (other, mine);
                    if (now.ContainsKey(key)) continue;
                    var mirrored = contacts.Select(c => new ContactPoint(c.point, -c.normal, c.otherCollider, c.thisCollider, c.separation)).ToArray();
                    now[key] = new[] { new Collision(other, relative, impulse, contacts), new Collision(mine, -relative, -impulse, mirrored) };
                }
            foreach (var pair in now)
            {
                string message = s_pairs.ContainsKey(pair.Key) ? "OnCollisionStay" : "OnCollisionEnter";
                Deliver(pair.Value[1].collider, message, pair.Value[0]);
                Deliver(pair.Value[0].collider, message, pair.Value[1]);
            }
            foreach (var pair in s_pairs)
                if (!now.ContainsKey(pair.Key))
                {
                    Deliver(pair.Value[1].collider, "OnCollisionExit", new Collision(pair.Value[0].collider, Vector3.zero, Vector3.zero, Array.Empty<ContactPoint>()));
                    Deliver(pair.Value[0].collider, "OnCollisionExit", new Collision(pair.Value[1].collider, Vector3.zero, Vector3.zero, Array.Empty<ContactPoint>()));
                }
            s_pairs = now;
        }

        static void Deliver(Collider self, string message, Collision collision)
        {
            if (!self || !self.gameObject.activeInHierarchy || !collision.collider) return;
            Rigidbody body = self.attachedRigidbody;
            var receivers = new List<GameObject> { self.gameObject };
            if (body && body.gameObject != self.gameObject) receivers.Add(body.gameObject);
            foreach (GameObject go in receivers)
                foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>()) EngineLoop.Send(mb, message, collision);
        }
    }
}
