/*
 * Eases the camera from its pre-teleport rotation to the new facing over 0.18 seconds after an
 * Offensive Shift. Begin records the player, the old camera rotation and the start time in static
 * fields. A Harmony prefix on GameCamera.GetCameraPosition then temporarily blends the eye
 * rotation the camera reads, and its finalizer restores the real eye rotation afterwards. Clear,
 * or any ending condition found in the prefix, stops the blend by dropping the owner.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ElbeTec.Abilities.Shift
{
    internal static class OffensiveShiftFacing
    {
        private static readonly AccessTools.FieldRef<Character, Transform> EyeRef =
            AccessTools.FieldRefAccess<Character, Transform>("m_eye");
        private static readonly Action<Player> UpdateEye = (Action<Player>)Delegate.CreateDelegate(
            typeof(Action<Player>), AccessTools.Method(typeof(Player), "UpdateEyeRotation"));

        private static Player owner;
        private static Quaternion from;
        private static float began;

        internal static Quaternion CameraRotation(Player player)
        {
            Camera camera = Utils.GetMainCamera();
            // Without a main camera, the player's eye transform stands in for it.
            return camera ? camera.transform.rotation : EyeRef(player).rotation;
        }

        internal static void RefreshEye(Player player) => UpdateEye(player); // Existing body pitch; no body jump.

        internal static void Begin(Player player, Quaternion previousCamera)
        {
            owner = player;
            from = previousCamera;
            began = Time.time;
        }

        internal static void Clear() => owner = null;

        [HarmonyPatch(typeof(GameCamera), "GetCameraPosition")]
        private static class CameraPose
        {
            private static void Prefix(out EyeState __state)
            {
                __state = default;
                if (!(bool)owner)
                {
                    return;
                }
                // Normalised progress: 0.09 s after Begin gives t = 0.5, and SmoothStep(0, 1, 0.5)
                // = 0.5 places the eye halfway between the old and current rotations.
                float t = (Time.time - began) / 0.18f;
                if (!Core.PlayerAuthority.IsLocalOwner(owner) || !Core.PlayerAuthority.IsWorldReady
                    || owner.IsDead() || owner.IsTeleporting() || owner.IsAttached() || owner.InCutscene()
                    || t >= 1f)
                {
                    Clear(); // Disconnect, menu/pause/movement cancellation, and completion.
                    return;
                }
                Transform eye = EyeRef(owner);
                if (!eye)
                {
                    Clear();
                    return;
                }
                // The unblended rotation is saved first, so only the camera pose sees the blend.
                __state = new EyeState { Eye = eye, Rotation = eye.rotation };
                eye.rotation = Quaternion.Slerp(from, eye.rotation, Mathf.SmoothStep(0f, 1f, t));
            }

            private static Exception Finalizer(EyeState __state, Exception __exception)
            {
                if (__state.Eye)
                {
                    __state.Eye.rotation = __state.Rotation; // Restore weapon/targeting input.
                }
                return __exception;
            }
        }

        private struct EyeState
        {
            internal Transform Eye;
            internal Quaternion Rotation;
        }
    }
}
