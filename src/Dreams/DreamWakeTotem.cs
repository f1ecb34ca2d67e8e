/*
 * Creates the wake totem: a root on the nonsolid piece layer with a capsule collider and a
 * DreamExit component. On clients it also adds a model instantiated from a prefab that is loaded
 * once from an embedded asset bundle and then cached statically. Spin turns only that model, so on
 * a dedicated server, which has no model, it does nothing.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace ElbeTec.Dreams
{
    /// <summary>Wake totem that spins in place and carries the dream exit.</summary>
    internal sealed class DreamWakeTotem : MonoBehaviour
    {
        private static GameObject prefab;
        private Transform visual;

        internal static GameObject Create(Transform parent, DreamPoint position, float yaw)
        {
            // When there is no ZNet instance, the game counts as a client.
            bool client = !ZNet.instance || !ZNet.instance.IsDedicated();
            if (client && !prefab)
            {
                using (Stream stream = typeof(DreamWakeTotem).Assembly.GetManifestResourceStream("UtilitySorcery.Dreams.WakeTotem"))
                {
                    if (stream == null) throw new InvalidOperationException("Dream wake totem bundle missing.");
                    AssetBundle bundle = AssetBundle.LoadFromStream(stream);
                    if (!bundle) throw new InvalidOperationException("Dream wake totem bundle could not load.");
                    try
                    {
                        prefab = bundle.LoadAsset<GameObject>("Assets/DreamWakeTotem/DreamWakeTotem.prefab");
                        if (!prefab) throw new InvalidOperationException("Dream wake totem prefab missing.");
                    }
                    finally { bundle.Unload(false); }
                }
            }
            GameObject root = new GameObject("Dream wake totem");
            root.layer = LayerMask.NameToLayer("piece_nonsolid");
            root.transform.SetParent(parent, false); root.transform.localPosition = position; root.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            DreamWakeTotem totem = root.AddComponent<DreamWakeTotem>();
            if (client) { GameObject model = Instantiate(prefab, root.transform, false); totem.visual = model.transform; }
            // The collider spans from the root up to 1.1 units above it.
            CapsuleCollider collider = root.AddComponent<CapsuleCollider>(); collider.radius = 0.4f; collider.height = 1.1f; collider.center = Vector3.up * 0.55f;
            root.AddComponent<DreamExit>();
            return root;
        }
        internal void Spin(float elapsed) { if (visual) visual.localRotation = Quaternion.Euler(0f, DreamWakeSequence.Angle(elapsed), 0f); }
    }
}
