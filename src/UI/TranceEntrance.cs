/*
 * Plays the trance entrance dive. A full-screen RawImage shows a private camera's render of the
 * world while that camera moves from the game camera's pose to the player's eye, narrows to
 * AstralFov and fades out. Create builds the UI host and Initialize captures the starting pose,
 * yaw and head bone. LateUpdate then renders every frame until the view has faded, then disables
 * the component, and disabling or destroying releases the texture and camera. The static curve
 * helpers are pure functions of elapsed unscaled seconds, and TranceSlotPages turns page numbers
 * into slot ids.
 */
using System;
using BepInEx.Logging;
using Jotunn.Managers;
using ElbeTec.Core;
using ElbeTec.Progression;
using ElbeTec.Skills;
using UnityEngine;
using UnityEngine.UI;

namespace ElbeTec.UI
{
    internal sealed class TrancePlayerFocus : MonoBehaviour
    {
        /// <summary>
        /// Objects on this layer are left out of the preview camera's culling mask.
        /// </summary>
        internal const int VisualLayer = 30;
        internal const float DiveSeconds = 0.9f;
        internal const float AstralFov = 64f;
        private const int MaxWidth = 1920;
        private const int MaxHeight = 1080;
        private const float DefaultSeatedEyeHeight = 1.28f;
        /// <summary>
        /// Static, so at most one warning is logged across all instances.
        /// </summary>
        private static bool warned;
        private Player owner;
        private ManualLogSource log;
        private Transform headBone;
        private Vector3 fallbackOrigin;
        private Vector3 initialPosition;
        private Quaternion initialRotation;
        private float originalYaw;
        private float initialFov;
        private float enteredAt;
        private RawImage image;
        private Camera previewCamera;
        private GameObject cameraRoot;
        private RenderTexture previewTexture;
        private int width;
        private int height;
        internal float InitialYaw => originalYaw;
        internal Vector3 EyePosition => FindEyePosition();
        /// <summary>
        /// Uses unscaled time, so the dive keeps its pace when the game's time scale changes.
        /// </summary>
        internal float Elapsed => Time.unscaledTime - enteredAt;
        internal bool ReadyForAim => Elapsed >= DiveSeconds;
        internal static TrancePlayerFocus Create(Transform parent, Player player, ManualLogSource logger)
        {
            // Returns null on any failure, and the partly built host is removed.
            if (!parent || !player) return null;
            GameObject host = null;
            try
            {
                host = new GameObject("AstralDive", typeof(RectTransform), typeof(RawImage)) { layer = parent.gameObject.layer };
                RectTransform rect = host.GetComponent<RectTransform>();
                rect.SetParent(parent, false);
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = rect.offsetMax = Vector2.zero;
                TrancePlayerFocus focus = host.AddComponent<TrancePlayerFocus>();
                focus.Initialize(player, logger);
                return focus;
            }
            catch (Exception ex)
            {
                if (host)
                {
                    // Deactivating hides the host at once, since Destroy takes effect only at the
                    // end of the frame.
                    host.SetActive(false);
                    Destroy(host);
                }
                if (!warned)
                {
                    warned = true;
                    logger?.LogWarning("Trance entrance camera unavailable: " + ex);
                }
                return null;
            }
        }
        private void Initialize(Player player, ManualLogSource logger)
        {
            owner = player;
            log = logger;
            fallbackOrigin = owner.transform.position;
            Animator animator = owner.GetComponentInChildren<Animator>();
            if (animator && animator.isHuman) headBone = animator.GetBoneTransform(HumanBodyBones.Head);
            originalYaw = owner.transform.eulerAngles.y;
            enteredAt = Time.unscaledTime;
            image = GetComponent<RawImage>();
            image.raycastTarget = false;
            image.color = Color.white;
            // The image stays hidden until LateUpdate completes its first render.
            image.enabled = false;
            Camera source = GameCamera.instance ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            if (!source) throw new InvalidOperationException("No Valheim camera for the trance dive.");
            initialPosition = source.transform.position;
            initialRotation = source.transform.rotation;
            initialFov = source.fieldOfView;
            // HideAndDontSave keeps this object out of the hierarchy and out of scene unloads, so
            // Cleanup must destroy it explicitly.
            cameraRoot = new GameObject("AstralDiveWorldCamera", typeof(Camera)) { hideFlags = HideFlags.HideAndDontSave };
            previewCamera = cameraRoot.GetComponent<Camera>();
            previewCamera.CopyFrom(source);
            // Disabled so that it renders only when LateUpdate calls Render.
            previewCamera.enabled = false;
            previewCamera.cullingMask = source.cullingMask & ~(1 << VisualLayer);
            previewCamera.useOcclusionCulling = false;
            previewCamera.allowMSAA = false;
            previewCamera.depthTextureMode = DepthTextureMode.None;
            previewCamera.nearClipPlane = 0.03f;
            previewCamera.orthographic = false;
        }
        private Vector3 FindEyePosition()
        {
            // Without an owner it falls back to the entry position raised by the seated eye
            // height. With a head bone it uses that bone nudged 0.055 forward along the player's
            // facing.
            if (!owner) return fallbackOrigin + Vector3.up * DefaultSeatedEyeHeight;
            return headBone
                ? headBone.position + owner.transform.forward * 0.055f
                : owner.transform.position + Vector3.up * DefaultSeatedEyeHeight;
        }
        /// <summary>
        /// For example, elapsed 0.45 gives t = 0.5 and a smoothstep of 0.5. At 0.9 s or later the
        /// progress is 1.
        /// </summary>
        internal static float DiveProgress(float elapsed) =>
            Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / DiveSeconds));
        /// <summary>
        /// Depth is scaled by how far the entry got. Entry 0.45 with exit 0 gives 0.5, falling to 0
        /// once exit reaches DiveSeconds.
        /// </summary>
        internal static float ExitCameraDepth(float entryElapsed, float exitElapsed) =>
            DiveProgress(Mathf.Clamp(entryElapsed, 0f, DiveSeconds)) * (1f - DiveProgress(exitElapsed));
        /// <summary>
        /// Shrinks the entry time by the exit fraction before applying the fade. Entry 0.9 with
        /// exit 0.45 gives 0.45, so raw is 0.375, smoothstep is about 0.316 and opacity is about
        /// 0.684.
        /// </summary>
        internal static float ExitWorldOpacity(float entryElapsed, float exitElapsed) =>
            WorldViewOpacity(Mathf.Clamp(entryElapsed, 0f, DiveSeconds) * (1f - Mathf.Clamp01(exitElapsed / DiveSeconds)));
        internal static float WorldViewOpacity(float elapsed)
        {
            // Fully opaque for the first 0.18 s, then fades over 0.72 s to 0 at 0.9 s.
            float raw = Mathf.Clamp01((elapsed - 0.18f) / (DiveSeconds - 0.18f));
            return 1f - Mathf.SmoothStep(0f, 1f, raw);
        }
        /// <summary>
        /// Shrinks to fit within 1920x1080, keeping the aspect ratio and never enlarging. 3840x2160
        /// gives 1920x1080, and 2560x1080 uses scale 0.75 for 1920x810.
        /// </summary>
        internal static Vector2Int TextureSize(int width, int height)
        {
            if (width < 1 || height < 1) return Vector2Int.zero;
            float scale = Mathf.Min(1f, MaxWidth / (float)width, MaxHeight / (float)height);
            return new Vector2Int(Mathf.Max(1, Mathf.RoundToInt(width * scale)),
                Mathf.Max(1, Mathf.RoundToInt(height * scale)));
        }
        private void LateUpdate()
        {
            if (!owner || !previewCamera) return;
            float elapsed = Elapsed;
            float opacity = WorldViewOpacity(elapsed);
            // Once faded out the component disables itself, and OnDisable frees the camera and
            // texture.
            if (opacity <= 0.0001f)
            {
                StopDive();
                return;
            }
            try
            {
                ResizeTexture();
                if (!previewTexture) return;
                float progress = DiveProgress(elapsed);
                // The eye target is looked up every frame, so the camera follows the head bone as
                // it moves.
                previewCamera.transform.SetPositionAndRotation(
                    Vector3.Lerp(initialPosition, FindEyePosition(), progress),
                    Quaternion.Slerp(initialRotation, Quaternion.Euler(0f, originalYaw, 0f), progress));
                previewCamera.fieldOfView = Mathf.Lerp(initialFov, AstralFov, progress);
                previewCamera.Render();
                image.color = new Color(1f, 1f, 1f, opacity);
                image.enabled = true;
            }
            catch (Exception ex)
            {
                // Any render failure ends the dive instead of retrying every frame.
                if (!warned) { warned = true; log?.LogWarning("Trance dive preview disabled: " + ex); }
                StopDive();
            }
        }
        private void ResizeTexture()
        {
            Vector2Int wanted = TextureSize(Screen.width, Screen.height);
            // Builds a new texture only when none exists or the screen size has changed.
            if (wanted.x <= 0 || wanted.y <= 0 || (previewTexture && width == wanted.x && height == wanted.y)) return;
            ReleaseTexture();
            width = wanted.x; height = wanted.y;
            previewTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
            {
                name = "AstralDiveWorld", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
            };
            previewTexture.Create();
            previewCamera.aspect = width / (float)height;
            previewCamera.targetTexture = previewTexture;
            image.texture = previewTexture;
        }
        private void ReleaseTexture()
        {
            if (previewCamera) previewCamera.targetTexture = null;
            if (image) { image.enabled = false; image.texture = null; }
            if (previewTexture) { previewTexture.Release(); Destroy(previewTexture); previewTexture = null; }
        }
        /// <summary>
        /// OnDisable clears previewCamera, so re-enabling makes LateUpdate return early rather than
        /// render again.
        /// </summary>
        internal void StopDive() { if (enabled) enabled = false; }
        private void Cleanup()
        {
            ReleaseTexture();
            if (cameraRoot) { Destroy(cameraRoot); cameraRoot = null; }
            previewCamera = null;
        }
        private void OnDisable() => Cleanup();
        private void OnDestroy() { Cleanup(); headBone = null; }
    }

    internal static class TranceSlotPages
    {
        /// <summary>
        /// A negative page -n selects the nth slot and returns its id, for example -1 gives
        /// slots[0].id. A positive page stays only if some slot has that id, and otherwise gives
        /// null. Null, 0 and negatives beyond the slot count come back unchanged.
        /// </summary>
        internal static int? Resolve(PlayerSorceryData data, int? page)
        {
            if (page < 0 && page >= -data.slots.Count) return data.slots[-page.Value - 1].id;
            return page > 0 && !data.slots.Exists(slot => slot.id == page) ? null : page;
        }
    }
}
