/*
 * Supplies the telekinesis throw math, a target adapter that lets ships and carts be lifted, and a
 * Harmony hook on weapon projectile firing. TelekinesisThrowMath is a set of stateless helpers for
 * contact tests, sweep radii, speed-capped impulses, impact damage and item losses, each returning
 * zero or a fallback on non-finite input. The transport adapter decides when a ship or cart may be
 * requested, controlled or followed, from the state of its containers, network views and
 * rigidbodies, then sums hull, cargo and passenger weight and pushes every body with the same
 * acceleration. WeaponProjectileLaunch reroutes the single native projectile Setup call in
 * Attack.FireProjectileBurst through a static method, which keeps the native setup and then offers
 * each Projectile to the Impulse and Recall services.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using ElbeTec.Core;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis
{
    public static class TelekinesisThrowMath
    {
        /// <summary>
        /// A pair counts as separating when the gap exceeds 1 cm and the normal speed is not
        /// closing faster than 1 cm/s.
        /// </summary>
        public static bool SpeculativeDeparture(float separation, float normalSpeed) =>
            TelekinesisBalance.Finite(separation) && TelekinesisBalance.Finite(normalSpeed) &&
            separation > 0.01f && normalSpeed >= -0.01f;

        /// <summary>
        /// The skin is clamped to 1–5 cm before comparing, so a skin of 0.2 still only needs a
        /// separation above 0.05.
        /// </summary>
        public static bool SpeculativeContact(float separation, float contactSkin) =>
            TelekinesisBalance.Finite(separation) && TelekinesisBalance.Finite(contactSkin) && contactSkin >= 0f &&
            separation > Mathf.Clamp(contactSkin, 0.01f, 0.05f);

        public static bool Finite(Vector3 value) =>
            TelekinesisBalance.Finite(value.x) && TelekinesisBalance.Finite(value.y) && TelekinesisBalance.Finite(value.z);

        public static bool NeedsSweep(bool isItem, bool isLarge) => isItem || !isLarge;

        /// <summary>
        /// Places the contact point hitDistance along the segment from previous to current, clamped
        /// to the segment length; from (0,0,0) to (0,0,2), a hit distance of 0.5 gives (0,0,0.5),
        /// and 5 gives current. Non-finite input or movement under 1 mm returns current.
        /// </summary>
        public static Vector3 ContactCenter(Vector3 previous, Vector3 current, float hitDistance)
        {
            Vector3 delta = current - previous;
            return !Finite(previous) || !Finite(current) || !TelekinesisBalance.Finite(hitDistance) || delta.sqrMagnitude < 0.000001f
                ? current
                : previous + delta.normalized * Mathf.Clamp(hitDistance, 0f, delta.magnitude);
        }

        /// <summary>
        /// Uses the smallest absolute half-extent so the sweep fits the thinnest axis, with a 3 cm
        /// floor; extents (0.5, 0.1, 0.2) give 0.1.
        /// </summary>
        public static float SweepRadius(Vector3 extents) =>
            !Finite(extents) ? 0.03f : Mathf.Max(0.03f, Mathf.Min(Mathf.Abs(extents.x), Mathf.Abs(extents.y), Mathf.Abs(extents.z)));

        /// <summary>
        /// Returns the push along direction that brings the resulting speed to at most limit: it
        /// solves (projection + delta)² + perpendicular² = limit², then clamps delta to 0..power.
        /// With velocity (3,0,0), direction +x, limit 5 and power 10, the discriminant is 9 + 25 −
        /// 9 = 25 and delta is 2; at velocity (6,0,0) delta is −1, which clamps to 0.
        /// </summary>
        public static Vector3 ImpulseVelocity(Vector3 velocity, Vector3 direction, float power, float limit)
        {
            if (!Finite(velocity) || !Finite(direction) || direction.sqrMagnitude < 0.01f ||
                !TelekinesisBalance.Finite(power) || power <= 0f || !TelekinesisBalance.Finite(limit) || limit <= 0f) return Vector3.zero;
            direction = direction.normalized;
            float projection = Vector3.Dot(velocity, direction);
            float discriminant = projection * projection + limit * limit - velocity.sqrMagnitude;
            // A non-positive discriminant means the sideways speed alone already reaches the
            // limit, so no push along direction can help.
            if (!TelekinesisBalance.Finite(discriminant) || discriminant <= 0f) return Vector3.zero;
            float delta = -projection + (float)Math.Sqrt(discriminant);
            return direction * Math.Max(0f, Math.Min(power, delta));
        }

        /// <summary>
        /// Damage grows with mass^exponent and the square of speed, capped; for example multiplier
        /// 0.5, mass 4, exponent 0.5 and speed 10 give 0.5 × 2 × 100 = 100 before the cap. Speeds
        /// below minimumSpeed deal nothing.
        /// </summary>
        public static float Damage(float mass, float speed, float multiplier, float exponent, float minimumSpeed, float cap)
        {
            if (!TelekinesisBalance.Finite(mass) || !TelekinesisBalance.Finite(speed) || mass <= 0f || speed < minimumSpeed) return 0f;
            return (float)Math.Min(cap, multiplier * Math.Pow(mass, exponent) * speed * speed);
        }

        /// <summary>
        /// The lost fraction rises linearly from minimum at zero damage toward maximum as damage
        /// approaches reference, and the count is rounded up to at least one item and at most the
        /// whole stack; 20 items, minimum 0.1, maximum 0.5, reference 100 and damage 50 give
        /// fraction 0.3 and a loss of 6.
        /// </summary>
        public static int StackLoss(int count, float damage, float minimum, float maximum, float reference)
        {
            if (count <= 0 || damage <= 0f || !TelekinesisBalance.Finite(damage)) return 0;
            maximum = Math.Max(minimum, maximum);
            var fraction = (float)Math.Min(maximum, minimum + (maximum - minimum) * damage / reference);
            return (int)Math.Min(count, Math.Max(1, Math.Ceiling(count * fraction)));
        }

        /// <summary>
        /// The percentage starts at minimumPercent, adds percentPerDamage per point of damage and
        /// stops at the larger of the two percents; durability 200, minimum 2, maximum 10, 0.1 per
        /// damage and damage 40 give 6%, so 12 × multiplier, never more than the full durability.
        /// </summary>
        public static float DurabilityLoss(float maximumDurability, float damage, float minimumPercent, float maximumPercent, float percentPerDamage, float multiplier)
        {
            if (damage <= 0f || !TelekinesisBalance.Finite(damage)) return 0f;
            float percent = (float)Math.Min(Math.Max(minimumPercent, maximumPercent), minimumPercent + damage * percentPerDamage);
            return (float)Math.Min(maximumDurability, maximumDurability * percent / 100f * multiplier);
        }
    }

    internal sealed class TelekinesisTransportAdapter : TelekinesisTargetAdapter
    {
        private readonly Ship ship;
        private readonly Vagon cart;
        private readonly Container[] containers;
        private readonly Rigidbody[] bodies;
        private readonly ZNetView[] views;

        /// <summary>
        /// A ship is driven through its own root rigidbody only, while a cart gathers every child
        /// rigidbody.
        /// </summary>
        internal TelekinesisTransportAdapter(Ship ship) : base(ship.GetComponent<Rigidbody>())
        {
            this.ship = ship;
            containers = ship.GetComponentsInChildren<Container>();
            bodies = new[] { Body };
            Bodies = bodies;
            views = ship.GetComponentsInChildren<ZNetView>();
        }

        internal TelekinesisTransportAdapter(Vagon cart) : base(cart.GetComponent<Rigidbody>())
        {
            this.cart = cart;
            containers = cart.GetComponentsInChildren<Container>();
            bodies = cart.GetComponentsInChildren<Rigidbody>();
            Bodies = bodies;
            views = cart.GetComponentsInChildren<ZNetView>();
        }

        public override bool CanRequest(Player player)
        {
            // A request is refused while the cart is in use, while someone holds the ship's
            // controls, or while the ship's sail setting is anything but Stop.
            if (!base.CanRequest(player) || (cart && cart.InUse()) || ship && (ship.m_shipControlls && ship.m_shipControlls.HaveValidUser() || ship.GetSpeedSetting() != Ship.Speed.Stop)) return false;
            foreach (var container in containers)
                if (!container || container.IsInUse()) return false;
            foreach (var view in views)
                if (!view || !view.IsValid()) return false;
            foreach (var body in bodies)
                if (!body || body.isKinematic || !body.gameObject.activeInHierarchy) return false;
            return true;
        }

        /// <summary>
        /// Control also needs local ownership of every network view and container, so forces are
        /// applied only where this client owns the objects.
        /// </summary>
        public override bool CanControl(Player player)
        {
            if (!base.CanControl(player)) return false;
            foreach (var view in views)
                if (!view.IsOwner()) return false;
            foreach (var container in containers)
                if (!container.IsOwner()) return false;
            return true;
        }

        /// <summary>
        /// Following reuses only the base request checks and then demands ownership of every view
        /// and container, usable bodies, a detached cart and a stopped, unmanned ship; unlike
        /// CanRequest it does not test whether a container is open.
        /// </summary>
        internal override bool CanFollow(Player player) =>
            base.CanRequest(player) && View.IsOwner() &&
            (!cart || !cart.IsAttached()) &&
            (!ship || (!ship.m_shipControlls || !ship.m_shipControlls.HaveValidUser()) && ship.GetSpeedSetting() == Ship.Speed.Stop) &&
            views.All(view => view && view.IsValid() && view.IsOwner()) &&
            containers.All(container => container && container.IsOwner()) &&
            bodies.All(body => body && !body.isKinematic && body.gameObject.activeInHierarchy);

        /// <summary>
        /// A collider belongs to the target only when its attached rigidbody is one of the
        /// collected bodies.
        /// </summary>
        protected override bool OwnsCollider(Collider collider)
        {
            foreach (var body in bodies) if (collider.attachedRigidbody == body) return true;
            return false;
        }

        public override float EffectiveMass(float cargoMultiplier, float passengerMultiplier)
        {
            float hull = 0f;
            foreach (var body in bodies) hull += body.mass;

            float cargo = 0f;
            foreach (var container in containers) cargo += container.GetInventory().GetTotalWeight();

            float passengers = 0f;
            foreach (var player in Player.GetAllPlayers())
            {
                if (!player || player.IsDead()) continue;
                Collider ground = player.GetLastGroundCollider();
                Transform attach = player.GetAttachPoint();
                // Ships use their own boarding test; for a cart a player counts as aboard when
                // grounded on a collider whose parent cart is this one, or when their attach point
                // sits under the cart's transform.
                bool aboard = ship ? ship.IsPlayerInBoat(player) : player.IsOnGround() && ground && ground.GetComponentInParent<Vagon>() == cart ||
                                                                     attach && attach.IsChildOf(cart.transform);
                if (!aboard) continue;
                var body = player.GetComponent<Rigidbody>();
                if (body) passengers += body.mass;
                passengers += player.GetInventory().GetTotalWeight();
            }

            // The cart's item-weight factor goes to TransportMass, and ships pass 0 for it.
            return TelekinesisBalance.TransportMass(hull, cargo, cart ? cart.m_itemWeightMassFactor : 0f,
                cargoMultiplier, passengers, passengerMultiplier);
        }

        /// <summary>
        /// ForceMode.Acceleration ignores each body's mass, so every part of a cart moves together;
        /// gravity compensation is added only to bodies that use gravity.
        /// </summary>
        public override void ApplyAcceleration(Vector3 acceleration, Vector3 gravityCompensation)
        {
            foreach (var body in bodies)
                body.AddForce(acceleration + (body.useGravity ? gravityCompensation : Vector3.zero), ForceMode.Acceleration);
        }
    }

    // Transpiler-only weapon-ammo launch integration. Native Attack code keeps ownership
    // of stamina, durability, use, ammo, noise, timing, and projectile creation.
    internal sealed class WeaponProjectileLaunch : IDisposable
    {
        /// <summary>
        /// Set only when the patch applied, and cleared again on failure or disposal.
        /// </summary>
        internal static bool Ready { get; private set; }
        private readonly ManualLogSource log;
        private readonly Harmony patches = new Harmony("torrorex.utilitysorcery.weapon_launch");

        /// <summary>
        /// Any failure while patching is caught, the partial patch is rolled back and an error is
        /// logged, so the plugin keeps loading without this hook.
        /// </summary>
        internal WeaponProjectileLaunch(ManualLogSource log)
        {
            this.log = log;
            try
            {
                patches.Patch(AccessTools.Method(typeof(Attack), "FireProjectileBurst"),
                    transpiler: new HarmonyMethod(typeof(WeaponProjectileLaunch), nameof(Transpiler)));
                Ready = true;
            }
            catch (Exception exception)
            {
                Ready = false;
                try { patches.UnpatchSelf(); } catch (Exception rollback) { log.LogError("Weapon launch hook rollback failed: " + rollback); }
                log.LogError("Weapon launch integration unavailable; Impulse and Recall remain inactive; other abilities continue. " + exception);
            }
        }

        public void Dispose()
        {
            Ready = false;
            try { patches.UnpatchSelf(); } catch (Exception exception) { log.LogError("Weapon launch hook removal failed: " + exception); }
        }

        /// <summary>
        /// Fails unless exactly one Setup call exists, because the rewrite relies on that one call
        /// site; the exception surfaces through the Patch call in the constructor.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList();
            var setup = typeof(IProjectile).GetMethod("Setup");
            var dispatch = typeof(WeaponProjectileLaunch).GetMethod(nameof(SetupWeaponProjectile),
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            if (list.Count(instruction => instruction.Calls(setup)) != 1)
                throw new InvalidOperationException("Weapon launch requires exactly one native weapon projectile Setup call.");
            foreach (var instruction in list)
            {
                if (!instruction.Calls(setup)) { yield return instruction; continue; }
                // Preserve the native Setup argument list and its virtual dispatch.
                instruction.opcode = System.Reflection.Emit.OpCodes.Ldarg_0;
                instruction.operand = null;
                yield return instruction;
                yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, dispatch);
            }
        }

        private static void SetupWeaponProjectile(IProjectile instance, Character owner, Vector3 velocity,
            float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo, Attack source)
        {
            // The scope ends in the finally block even when the native Setup throws, and that
            // exception still propagates.
            var scope = Dreams.DreamSpawnScope.Begin(Dreams.DreamSpawnScope.Source(owner));
            try
            {
                instance.Setup(owner, velocity, hitNoise, hitData, item, ammo);
                Dreams.DreamSpawnScope.TagRoot(instance as Component);
            }
            finally { Dreams.DreamSpawnScope.End(scope); }

            // Only concrete Projectile instances go to the services, each inside its own try, so a
            // failure in Impulse does not stop Recall or the native launch.
            var projectile = instance as Projectile;
            if (projectile == null) return;
            try { ImpulseService.Current?.TryEnhance(projectile, owner, hitData, item, source); }
            catch (Exception exception) { ImpulseService.Current?.Failure(exception); }
            try { RecallService.Current?.Observe(projectile, owner, hitData, item, source); }
            catch (Exception exception) { RecallService.Current?.Log.LogError("Recall could not observe weapon launch: " + exception); }
        }
    }
}
