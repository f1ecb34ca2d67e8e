/*
 * Decides which rigidbodies telekinesis may grab, and wraps each one in an adapter that the
 * session, targeting and throw code use. Resolve rejects null bodies and anything under a
 * Character, then checks the registered exclusions, then tries the registered factories in order.
 * As a last step it falls back to transport adapters for ships and carts, or to a plain adapter
 * for item drops and tree logs. The adapter caches the body's network view, sync transform,
 * colliders and item, and answers control, mass, distance and force questions. Subclasses can
 * widen Bodies and change which colliders count as owned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis
{
    public static class TelekinesisTargets
    {
        /// <summary>
        /// Shared static registry. Factories are tried in the order they were registered, and the
        /// first non-null adapter wins.
        /// </summary>
        private static readonly List<Func<Rigidbody, TelekinesisTargetAdapter>> adapters =
            new List<Func<Rigidbody, TelekinesisTargetAdapter>>();
        /// <summary>
        /// Any exclusion that returns true rejects the body before any factory runs.
        /// </summary>
        private static readonly List<Predicate<Rigidbody>> exclusions =
            new List<Predicate<Rigidbody>>();
        public static void RegisterAdapter(
            Func<Rigidbody, TelekinesisTargetAdapter> factory)
        {
            // Nulls are refused at registration, so Resolve can invoke every entry without checks.
            adapters.Add(factory ?? throw new ArgumentNullException(nameof(factory)));
        }
        public static void RegisterExclusion(Predicate<Rigidbody> excluded)
        {
            exclusions.Add(excluded ?? throw new ArgumentNullException(nameof(excluded)));
        }
        /// <summary>
        /// Removes the first entry equal to the given delegate, so a factory registered twice needs
        /// two calls; an unknown delegate is ignored.
        /// </summary>
        public static void UnregisterAdapter(
            Func<Rigidbody, TelekinesisTargetAdapter> factory)
        {
            adapters.Remove(factory);
        }
        public static void UnregisterExclusion(Predicate<Rigidbody> excluded)
        {
            exclusions.Remove(excluded);
        }
        internal static TelekinesisTargetAdapter Resolve(Rigidbody body)
        {
            if (!body || body.GetComponentInParent<Character>())
            {
                return null;
            }
            foreach (Predicate<Rigidbody> excluded in exclusions)
            {
                if (excluded(body))
                {
                    return null;
                }
            }
            foreach (Func<Rigidbody, TelekinesisTargetAdapter> factory in adapters)
            {
                TelekinesisTargetAdapter adapter = factory(body);
                if (adapter != null)
                {
                    return adapter;
                }
            }
            // The built-in fallbacks run only when no factory claims the body, so a registered
            // factory can take over ships and carts.
            Ship ship = body.GetComponentInParent<Ship>();
            if (ship)
            {
                return new TelekinesisTransportAdapter(ship);
            }
            Vagon cart = body.GetComponentInParent<Vagon>();
            if (cart)
            {
                return new TelekinesisTransportAdapter(cart);
            }
            // Only the body itself is checked for an item drop or tree log, not its parents.
            return body.GetComponent<ItemDrop>() || body.GetComponent<TreeLog>()
                ? new TelekinesisTargetAdapter(body)
                : null;
        }
    }
    /// <summary>
    /// Base adapter for a single rigidbody. Bodies holds only Body unless a subclass replaces it.
    /// </summary>
    public class TelekinesisTargetAdapter
    {
        private readonly Collider[] colliders;
        private readonly ZSyncTransform sync;
        private readonly ItemDrop item;
        public Rigidbody Body { get; }
        public ZNetView View { get; }
        public Rigidbody[] Bodies { get; protected set; }
        /// <summary>
        /// Allows quick throws only for single-body targets that are not transport adapters and are
        /// not parented under a ship or cart.
        /// </summary>
        public virtual bool AllowsQuickThrow =>
            this.Bodies.Length == 1 &&
            !(this is TelekinesisTransportAdapter) &&
            !this.Body.GetComponentInParent<Ship>() &&
            !this.Body.GetComponentInParent<Vagon>();
        /// <summary>
        /// Tree logs, ships and carts count as large outright. Any other body counts as large when
        /// the combined bounds of its owned solid colliders, grown from the center of mass, have a
        /// diagonal over 2 units; a 1.5 by 1.5 by 0.5 box has a squared diagonal of 4.75, so it
        /// counts.
        /// </summary>
        public bool IsLargeProjectile
        {
            get
            {
                if (this.Body.GetComponent<TreeLog>() ||
                    this.Body.GetComponent<Ship>() ||
                    this.Body.GetComponent<Vagon>())
                {
                    return true;
                }
                Bounds bounds = new Bounds(this.Body.worldCenterOfMass, Vector3.zero);
                foreach (Collider collider in this.colliders)
                {
                    if (collider && collider.enabled && !collider.isTrigger &&
                        this.OwnsCollider(collider))
                    {
                        bounds.Encapsulate(collider.bounds);
                    }
                }
                return bounds.size.sqrMagnitude > 4f;
            }
        }
        internal Collider[] ShapeColliders => this.colliders;

        public TelekinesisTargetAdapter(Rigidbody body)
        {
            if (!body)
            {
                throw new ArgumentNullException(nameof(body));
            }
            this.Body = body;
            this.Bodies = new[] { this.Body };
            this.View = body.GetComponent<ZNetView>();
            this.sync = body.GetComponent<ZSyncTransform>();
            // Colliders are collected once, here. Colliders on inactive children at this moment,
            // or added later, are never considered.
            this.colliders = body.GetComponentsInChildren<Collider>();
            this.item = body.GetComponent<ItemDrop>();
        }
        public virtual bool CanControl(Player player)
        {
            return this.CanRequest(player) && this.View.IsOwner();
        }
        internal virtual bool CanFollow(Player player) => this.CanControl(player);
        /// <summary>
        /// Requires a non-kinematic, active body with a valid view and an enabled sync transform
        /// that syncs both position and rotation, and nothing under a Character. An item drop also
        /// needs item data with a positive stack, or a zero stack that ChargedZero accepts for this
        /// view, and must not be locked by RecallFlight.
        /// </summary>
        public virtual bool CanRequest(Player player)
        {
            if (!this.Body || this.Body.isKinematic ||
                !this.Body.gameObject.activeInHierarchy || !this.View ||
                !this.View.IsValid() || !this.sync || !this.sync.enabled ||
                !this.sync.m_syncPosition || !this.sync.m_syncRotation ||
                this.Body.GetComponentInParent<Character>())
            {
                return false;
            }
            return !this.item || (
                this.item.m_itemData != null &&
                (this.item.m_itemData.m_stack > 0 ||
                 TelekinesisLaunchCost.ChargedZero(this.View)) &&
                !RecallFlight.Locked(this.item));
        }
        /// <summary>
        /// The base adapter ignores both multipliers. For an item it returns the larger of the body
        /// mass and GetWeight(-1), so a 1 kg body whose item reports 8 yields 8.
        /// </summary>
        public virtual float EffectiveMass(float cargoMultiplier, float passengerMultiplier)
        {
            if (!this.item)
            {
                return this.Body.mass;
            }
            return Mathf.Max(
                this.Body.mass,
                this.item.m_itemData.GetWeight(-1));
        }
        /// <summary>
        /// Acceleration mode ignores mass, and the gravity compensation is added only when the body
        /// uses gravity.
        /// </summary>
        public virtual void ApplyAcceleration(Vector3 acceleration, Vector3 gravityCompensation)
        {
            this.Body.AddForce(
                acceleration + (this.Body.useGravity ? gravityCompensation : Vector3.zero),
                ForceMode.Acceleration);
        }
        /// <summary>
        /// Takes a velocity change and multiplies it by each body's mass, so every body gains the
        /// same velocity; a gain of 3 on a 10 kg body is an impulse of 30.
        /// </summary>
        public virtual void ApplyImpulse(Vector3 velocityGain)
        {
            foreach (Rigidbody body in this.Bodies)
            {
                body.AddForce(velocityGain * body.mass, ForceMode.Impulse);
            }
        }

        /// <summary>
        /// Subclasses override this to count colliders on their other bodies.
        /// </summary>
        protected virtual bool OwnsCollider(Collider collider)
        {
            return collider.attachedRigidbody == this.Body;
        }
        /// <summary>
        /// Takes the smallest closest-point distance over enabled, active, solid, owned colliders
        /// that support closest-point queries. With none, it stays at positive infinity, so every
        /// range check fails.
        /// </summary>
        public float DistanceTo(Vector3 point)
        {
            float squared = float.PositiveInfinity;
            foreach (Collider collider in this.colliders)
            {
                if (collider && collider.enabled && !collider.isTrigger &&
                    collider.gameObject.activeInHierarchy &&
                    this.OwnsCollider(collider) &&
                    TelekinesisGeometry.SupportsClosest(collider))
                {
                    squared = Mathf.Min(squared,
                        (collider.ClosestPoint(point) - point).sqrMagnitude);
                }
            }
            return Mathf.Sqrt(squared);
        }
    }
}
