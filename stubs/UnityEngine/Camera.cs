// Stand-in for UnityEngine's Camera (projection math for rays, render callbacks, no drawing) and the SunShafts image effect.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;
        static readonly List<Camera> cameras = new List<Camera>();
        float? aspectOverride;

        public Camera() { cameras.Add(this); }

        // The first active, enabled camera tagged MainCamera.
        public static Camera main
        {
            get
            {
                cameras.RemoveAll(c => !c);
                foreach (Camera c in cameras) if (c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float aspect { get => aspectOverride ?? (Screen.height > 0 ? (float)Screen.width / Screen.height : 1f); set => aspectOverride = value; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public DepthTextureMode depthTextureMode { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        public void CopyFrom(Camera other)
        {
            if (!other) return;
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane;
            aspectOverride = other.aspectOverride; orthographic = other.orthographic; orthographicSize = other.orthographicSize;
            cullingMask = other.cullingMask; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            depthTextureMode = other.depthTextureMode; useOcclusionCulling = other.useOcclusionCulling; allowMSAA = other.allowMSAA; targetTexture = other.targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        // The engine's draw at the end of a frame: each active, enabled camera renders once, in the order made;
        // a callback's exception is reported and the next camera renders.
        internal static void RenderEnabled()
        {
            cameras.RemoveAll(c => !c);
            for (int i = 0, count = cameras.Count; i < count && i < cameras.Count; i++)
            {
                Camera c = cameras[i];
                if (!c || !c.isActiveAndEnabled) continue;
                try { c.Render(); }
                catch (Exception e) { EngineLoop.Report(e); }
            }
        }

        // Runs the render callbacks; nothing is drawn.
        public void Render()
        {
            // Only these two callbacks fire; Unity's render also raises onPreRender and draws the
            // scene into the target.
            onPreCull?.Invoke(this);
            onPostRender?.Invoke(this);
        }

        // A ray from the near plane through the viewport point (0..1 on both axes).
        public Ray ViewportPointToRay(Vector3 pos)
        {
            float x = pos.x * 2f - 1f, y = pos.y * 2f - 1f;
            Vector3 local, origin;
            if (orthographic)
            {
                local = Vector3.forward;
                origin = transform.TransformPoint(new Vector3(x * orthographicSize * aspect, y * orthographicSize, nearClipPlane));
            }
            else
            {
                float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                local = new Vector3(x * tan * aspect, y * tan, 1f);
                origin = transform.position + transform.rotation * (local * nearClipPlane);
            }
            return new Ray(origin, (transform.rotation * local).normalized);
        }
    }
}

namespace UnityStandardAssets.ImageEffects
{
    using UnityEngine;

    public class SunShafts : MonoBehaviour
    {
        // Draws no shafts: the image passes through unchanged.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            Graphics.Blit(source, destination);
        }
    }
}
