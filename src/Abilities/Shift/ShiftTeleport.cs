/*
 * Moves the local player to a resolved destination, reaching private Character fields and methods
 * through Harmony field references and delegates bound when the instance is built. Execute first
 * rechecks authority and readiness and confirms the player still stands exactly at the preflight
 * origin. It snapshots ground contact, fall altitude, velocities, rotation and look state, then
 * clears contacts and writes the new position and optional facing. If any step throws, it restores
 * the snapshot and rethrows, or throws an AggregateException if the rollback itself fails.
 */
using System;
using ElbeTec.Dreams;
using ElbeTec.Core;
using HarmonyLib;
using UnityEngine;

namespace ElbeTec.Abilities.Shift
{
    internal sealed class ShiftTeleport
    {
        /// <summary>
        /// Each FieldRef returns the named private field by reference, so an assignment such as
        /// groundBody(player) = null writes straight into the character.
        /// </summary>
        private readonly AccessTools.FieldRef<Character, float> maxAltitude =
            AccessTools.FieldRefAccess<Character, float>(
                "m_maxAirAltitude");
        private readonly AccessTools.FieldRef<Character, float> lastGroundTouch =
                    AccessTools.FieldRefAccess<Character, float>(
                        "m_lastGroundTouch");
        private readonly AccessTools.FieldRef<Character, Rigidbody> groundBody =
                    AccessTools.FieldRefAccess<Character, Rigidbody>(
                        "m_lastGroundBody");
        private readonly AccessTools.FieldRef<Character, Rigidbody> attachBody =
                    AccessTools.FieldRefAccess<Character, Rigidbody>(
                        "m_lastAttachBody");
        private readonly AccessTools.FieldRef<Character, Collider> groundCollider =
                    AccessTools.FieldRefAccess<Character, Collider>(
                        "m_lastGroundCollider");
        /// <summary>
        /// Open-instance delegates: the Character passed as the argument becomes the instance the
        /// private method runs on.
        /// </summary>
        private readonly Action<Character> resetContacts =
            (Action<Character>)Delegate.CreateDelegate(typeof(Action<Character>),
                AccessTools.Method(typeof(Character), "ResetGroundContact"));
        private readonly Action<Character> resetLiquid =
            (Action<Character>)Delegate.CreateDelegate(typeof(Action<Character>),
                AccessTools.Method(typeof(Character),
                    "InvalidateCachedLiquidDepth"));

        private readonly AccessTools.FieldRef<Character, Vector3> moveDirection =
                    AccessTools.FieldRefAccess<Character, Vector3>(
                        "m_moveDir");
        private readonly AccessTools.FieldRef<Character, Quaternion> lookYaw =
                    AccessTools.FieldRefAccess<Character, Quaternion>(
                        "m_lookYaw");
        private readonly AccessTools.FieldRef<Character, Vector3> lookDirection =
                    AccessTools.FieldRefAccess<Character, Vector3>(
                        "m_lookDir");
        private readonly AccessTools.FieldRef<Character, float> lookTransition =
                    AccessTools.FieldRefAccess<Character, float>(
                        "m_lookTransitionTime");


        /// <summary>
        /// With preserveFallState set, the current motion is kept and fall altitude goes through
        /// VerticalShiftRules.FallAltitude. Facing, when given, also rewrites rotation, look and
        /// move direction.
        /// </summary>
        public AbilityResult Execute(
            Player player,
            Vector3 origin,
            Vector3 destination,
            Quaternion? facing = null,
            bool preserveFallState = false)
        {
            if (!PlayerAuthority.IsLocalOwner(player)
                || !PlayerAuthority.IsWorldReady)
            {
                return AbilityResult.Failed(AbilityFailure.PlayerUnavailable);
            }

            Rigidbody body = player.GetComponent<Rigidbody>();
            ZSyncTransform sync = player.GetComponent<ZSyncTransform>();
            ZNetView view = player.GetComponent<ZNetView>();
            if (!body || !sync || !view || !view.IsValid()
                || player.IsDead() || player.IsTeleporting()
                || player.IsAttached() || player.InCutscene()
                || ZNetScene.instance == null
                || !ZNetScene.instance.IsAreaReady(destination))
            {
                return AbilityResult.Failed(AbilityFailure.PlayerUnavailable);
            }

            // Execute only the validated preflight position.
            sync.SyncNow();
            if (!player.transform.position.Equals(origin))
            {
                return AbilityResult.Failed(AbilityFailure.PlayerUnavailable);
            }

            // Everything the try block may change is captured here so the catch block can put it
            // back.
            float height = maxAltitude(player);
            float ground = lastGroundTouch(player);
            Rigidbody groundRigidbody = groundBody(player);
            Rigidbody attachment = attachBody(player);
            Collider supportCollider = groundCollider(player);
            Vector3 velocity = body.linearVelocity;
            Vector3 angularVelocity = body.angularVelocity;
            Quaternion rotation = player.transform.rotation;
            Quaternion bodyRotation = body.rotation;
            Quaternion yaw = player.GetLookYaw();
            Vector3 direction = player.GetLookDir();
            Vector3 movement = moveDirection(player);
            float transitionTime = lookTransition(player);
            // The camera rotation is captured only when a facing is requested; it is later handed
            // to OffensiveShiftFacing.Begin.
            Quaternion previousFacing = facing == null
                ? default
                : OffensiveShiftFacing.CameraRotation(player);

            try
            {
                // Clears every remembered ground contact and support body so nothing carries over
                // from the old position.
                resetContacts(player);
                groundBody(player) = null;
                attachBody(player) = null;
                groundCollider(player) = null;
                lastGroundTouch(player) = 1f;
                resetLiquid(player);
                if (!preserveFallState)
                {
                    player.StopMovement();
                }
                body.angularVelocity = Vector3.zero;
                // Body and transform are both written so that the physics state and the transform
                // agree immediately.
                body.position = destination;
                player.transform.position = destination;
                if (facing != null)
                {
                    body.rotation = facing.Value;
                    player.transform.rotation = facing.Value;
                    // Move direction follows the new facing only while auto-run is on; otherwise
                    // it is zeroed.
                    moveDirection(player) = player.m_autoRun
                        ? facing.Value * Vector3.forward : Vector3.zero;
                    lookTransition(player) = 0f;
                    player.SetLookDir(facing.Value * Vector3.forward, 0f);
                    OffensiveShiftFacing.RefreshEye(player);
                }
                // Example with preserveFallState: previous altitude 30 and destination y 50 give
                // 50, while destination y 20 keeps 30, so the fall is measured from the higher
                // point. Without it, the altitude resets to the destination height.
                maxAltitude(player) = preserveFallState
                    ? VerticalShiftRules.FallAltitude(height, destination.y)
                    : destination.y;
                body.WakeUp();
                // Pushes the transform changes into the physics scene before the network sync
                // reads the position.
                Physics.SyncTransforms();
                sync.SyncNow();
                player.ResetCloth();
                if (facing != null)
                {
                    OffensiveShiftFacing.Begin(player, previousFacing);
                }
                DreamRunManager.Current?.InvalidateNavigation();
                return AbilityResult.Succeeded();
            }
            catch (Exception error)
            {
                // Facing-related fields are restored only when they were changed, matching the
                // writes made in the try block.
                try
                {
                    body.position = origin;
                    player.transform.position = origin;
                    body.linearVelocity = velocity;
                    body.angularVelocity = angularVelocity;
                    if (facing != null)
                    {
                        body.rotation = bodyRotation;
                        player.transform.rotation = rotation;
                        lookYaw(player) = yaw;
                        lookDirection(player) = direction;
                        moveDirection(player) = movement;
                        lookTransition(player) = transitionTime;
                        OffensiveShiftFacing.RefreshEye(player);
                    }
                    maxAltitude(player) = height;
                    lastGroundTouch(player) = ground;
                    groundBody(player) = groundRigidbody;
                    attachBody(player) = attachment;
                    groundCollider(player) = supportCollider;
                    Physics.SyncTransforms();
                    sync.SyncNow();
                }
                catch (Exception rollbackError)
                {
                    // Carries both the original failure and the rollback failure, so neither is
                    // lost.
                    throw new AggregateException(
                        "Shift execution and movement rollback failed.",
                        error,
                        rollbackError);
                }
                // Rethrows the original exception with its stack intact once the rollback has
                // succeeded.
                throw;
            }
        }

    }
}
