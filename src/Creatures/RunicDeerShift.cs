/*
 * Moves its deer instantly to a safe nearby spot when an incoming projectile, a sensed target or a
 * caller's threat calls for it. Only the owning peer does this. TryEvade applies the cooldowns and
 * finds a destination. It then clears Character's private ground and liquid state through
 * reflection, moves the rigidbody and transform, and syncs the transform. On an exception it
 * restores the old motion. After a successful move it sets the cooldowns, alerts the AI and
 * broadcasts the shift RPC handled by RunicDeerPresentation. FixedUpdate scans for projectiles
 * every 0.05 s, and at most every 8 s moves the alerted deer away from a target within 12 m.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine;

namespace ElbeTec.Creatures
{
    [DisallowMultipleComponent]
    internal sealed class RunicDeerShift : MonoBehaviour
    {
        /// <summary>
        /// These accessors read and write private members of Character and AnimalAI, and call
        /// private Character methods, by name through Harmony.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> Altitude =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
        private static readonly AccessTools.FieldRef<Character, float> GroundTouch =
            AccessTools.FieldRefAccess<Character, float>("m_lastGroundTouch");
        private static readonly Action<Character> ResetContact = (Action<Character>)Delegate.CreateDelegate(
            typeof(Action<Character>), AccessTools.Method(typeof(Character), "ResetGroundContact"));
        private static readonly Action<Character> ResetLiquid = (Action<Character>)Delegate.CreateDelegate(
            typeof(Action<Character>), AccessTools.Method(typeof(Character), "InvalidateCachedLiquidDepth"));
        private static readonly AccessTools.FieldRef<AnimalAI, Character> Target =
            AccessTools.FieldRefAccess<AnimalAI, Character>("m_target");
        private static readonly AccessTools.FieldRef<Character, Rigidbody> GroundBody =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_lastGroundBody");
        private static readonly AccessTools.FieldRef<Character, Rigidbody> AttachBody =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_lastAttachBody");
        private static readonly AccessTools.FieldRef<Character, Collider> GroundCollider =
            AccessTools.FieldRefAccess<Character, Collider>("m_lastGroundCollider");
        private Character deer;
        private ZNetView view;
        private AnimalAI ai;
        private Rigidbody body;
        private ZSyncTransform sync;
        private int lastFrame = -1;
        private float nextTechnical;
        private float nextMelee;
        private float nextFlee;
        private float nextProjectileScan;

        private void Awake()
        {
            deer = GetComponent<Character>();
            view = GetComponent<ZNetView>();
            ai = GetComponent<AnimalAI>();
            body = GetComponent<Rigidbody>();
            sync = GetComponent<ZSyncTransform>();
        }

        internal bool TryEvade(Vector3 threat, bool ordinaryPlayerMelee)
        {
            RunicDeerContent content = RunicDeerContent.Current;
            // Refuses non-owners, dead deer, missing components, a second attempt in the same
            // frame and calls within 0.2 s of the last attempt. Ordinary player melee must also
            // wait out the melee cooldown.
            if (content == null || !view || !view.IsValid() || !view.IsOwner() || deer.IsDead()
                || !body || !sync || lastFrame == Time.frameCount || Time.time < nextTechnical
                || ordinaryPlayerMelee && Time.time < nextMelee) return false;
            // Both stamps are set before the search, so a failed destination search still uses the
            // per-frame and 0.2 s limits.
            lastFrame = Time.frameCount;
            nextTechnical = Time.time + 0.2f;
            if (!RunicDeerDestination.Find(deer, transform.position, threat, content.Config.ShiftDistance.Value, out Vector3 destination))
            {
                return false;
            }

            // These values are captured so the catch block can restore the deer's pre-move motion.
            Vector3 original = transform.position;
            Vector3 originalVelocity = body.linearVelocity;
            Vector3 originalAngular = body.angularVelocity;
            float originalAltitude = Altitude(deer);
            try
            {
                // Syncs first, then aborts if ownership was lost or the deer moved more than 0.1 m
                // during that sync.
                sync.SyncNow();
                if (!view.IsOwner() || (transform.position - original).sqrMagnitude > 0.01f) return false;
                // Ground contact, cached liquid depth and the last ground and attach references
                // are cleared, so none of the old ground state carries over to the new spot.
                ResetContact(deer);
                ResetLiquid(deer);
                GroundTouch(deer) = 1f;
                GroundBody(deer) = null;
                AttachBody(deer) = null;
                GroundCollider(deer) = null;
                deer.StopMovement();
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.position = destination;
                transform.position = destination;
                // The maximum air altitude is set to the new height to match the moved position.
                Altitude(deer) = destination.y;
                // Pushes the transform change into physics before the second sync sends the new
                // position.
                Physics.SyncTransforms();
                sync.SyncNow();
                deer.ResetCloth();
            }
            catch (Exception exception)
            {
                // The reset ground references are not restored. Only position, velocities and
                // altitude are.
                content.Log.LogError("Runic Deer Shift failed; reverting movement: " + exception);
                body.position = original;
                transform.position = original;
                body.linearVelocity = originalVelocity;
                body.angularVelocity = originalAngular;
                Altitude(deer) = originalAltitude;
                try { Physics.SyncTransforms(); sync.SyncNow(); }
                catch (Exception clean) { content.Log.LogError("Runic Deer movement rollback sync failed: " + clean); }
                return false;
            }

            // The melee cooldown applies only to ordinary player melee. Any successful shift also
            // pushes the next target-flee check 8 s ahead.
            if (ordinaryPlayerMelee) nextMelee = Time.time + content.Config.MeleeCooldown.Value;
            nextFlee = Time.time + 8f;
            if (ai) ai.Alert();
            try
            {
                // Sent to everybody for effects only. A failure here is logged and does not undo
                // the move.
                view.InvokeRPC(ZNetView.Everybody, "torrorex.utilitysorcery.rpc.runic_deer.shift.v1", original, destination);
            }
            catch (Exception exception)
            {
                content.Log.LogWarning("Runic Deer Shift cosmetic event failed: " + exception.Message);
            }
            return true;
        }

        private void FixedUpdate()
        {
            // Owned, living deer check for projectile threats up to 20 times a second.
            if (view && view.IsValid() && view.IsOwner() && !deer.IsDead() && Time.time >= nextProjectileScan)
            {
                nextProjectileScan = Time.time + 0.05f;
                if (RunicDeerProjectileProbe.Threat(deer, out Vector3 projectileThreat)) TryEvade(projectileThreat, false);
            }
            // Target fleeing needs an alerted AI and an elapsed 8 s timer. The timer restarts even
            // when no target qualifies.
            if (!view || !view.IsValid() || !view.IsOwner() || !ai || !ai.IsAlerted() || Time.time < nextFlee) return;
            nextFlee = Time.time + 8f;
            Character target = Target(ai);
            // Moves only away from a target the AI can sense within 12 m.
            if (target && ai.CanSenseTarget(target) && Vector3.Distance(transform.position, target.transform.position) < 12f)
                TryEvade(target.transform.position, false);
        }
    }
}
