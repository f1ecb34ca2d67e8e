/*
 * Restyles the world prefabs of four early progression items with colours from the sorcery effect
 * registry. Apply skips runs without rendering and swaps the Runic Claw mesh for the vanilla
 * WolfClaw. It then replaces every renderer material with an emissive copy tinted by the ability's
 * primary colour and adds a faint point light. For the Dream Potion, the surface texture is first
 * converted to grayscale so the tint shows evenly. Every created material and texture is tracked
 * for Dispose, and failures are logged as warnings, leaving any changes already made in place.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Managers;
using ElbeTec.Effects;
using UnityEngine;
using UnityEngine.Rendering;

namespace ElbeTec.Items;

internal sealed class EarlyProgressionItemVisuals : IDisposable
{
    private const string ClawModelPrefab = "WolfClaw";

    private readonly ManualLogSource log;
    private readonly SorceryEffectRegistry effects;
    private readonly List<UnityEngine.Object> resources = [];
    private readonly Dictionary<UnityEngine.Texture, Texture2D> neutralTextures = [];

    internal EarlyProgressionItemVisuals(ManualLogSource log, SorceryEffectRegistry effects)
    {
        this.log = log;
        this.effects = effects;
    }

    internal void Apply(GameObject prefab, string itemId)
    {
        // Nothing is done without a graphics device or on a dedicated server, where nothing is
        // rendered.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || ZNet.instance && ZNet.instance.IsDedicated())
            return;
        // The antler, neck tail and potion use the shift palette, and only the claw uses
        // telekinesis. Any other id returns unchanged.
        bool usesShiftPalette = itemId is "TorrorexUS_RunicAntler" or "TorrorexUS_TremblingNeckTail" or "TorrorexUS_DreamPotion";
        bool potion = itemId == "TorrorexUS_DreamPotion";
        if (!usesShiftPalette && itemId != "TorrorexUS_RunicClaw")
            return;
        try
        {
            var ability = effects.Resolve(usesShiftPalette ? "shift" : "telekinesis")
                ?? throw new InvalidOperationException("Item visual palette is unavailable.");
            if (itemId == "TorrorexUS_RunicClaw") ReplaceClawMesh(prefab);
            foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Copies go into a new array assigned in one step, so the source materials
                // themselves are not modified.
                Material[] sources = renderer.sharedMaterials, next = new Material[sources.Length];
                for (int i = 0; i < sources.Length; i++)
                {
                    Material source = sources[i];
                    // A slot without emission support aborts the rest of Apply through the catch,
                    // so earlier renderers may already be restyled.
                    if (!source || !source.HasProperty("_EmissionColor") || !source.HasProperty("_EmissionMap"))
                        throw new InvalidOperationException("Native item material does not support emission.");
                    Material copy = new(source) { name = itemId + "RunicMaterial" };
                    resources.Add(copy);
                    copy.EnableKeyword("_EMISSION");
                    // Other items emit through a plain white map, giving uniform glow, while the
                    // potion's glow follows its grayscale surface.
                    Texture2D neutral = potion ? NeutralTexture(source.mainTexture) : Texture2D.whiteTexture;
                    if (potion) copy.mainTexture = neutral;
                    copy.SetTexture("_EmissionMap", neutral);
                    copy.SetColor("_EmissionColor", ability.Primary * (potion ? 0.18f : 0.22f));
                    // The base colour is pulled toward the palette fully for the potion, whose
                    // surface is now gray, and only 12% for the others.
                    if (copy.HasProperty("_Color")) copy.SetColor("_Color",
                        copy.GetColor("_Color") * Color.Lerp(Color.white, ability.Primary, potion ? 1 : 0.12f));
                    next[i] = copy;
                }
                renderer.sharedMaterials = next;
            }
            AddGlow(prefab, ability.Primary);
        }
        catch (Exception failure)
        { log.LogWarning($"World item visual could not be fully applied to {itemId}; gameplay is unaffected: {failure}"); }
    }

    internal static Color32 NeutralPixel(Color32 pixel)
    {
        // Integer luma with weights summing to 256, so shifting by 8 divides by 256. For example,
        // white 255,255,255 gives 65280 >> 8 = 255, and alpha is kept.
        byte lum = (byte)((pixel.r * 77 + pixel.g * 150 + pixel.b * 29) >> 8);
        return new Color32(lum, lum, lum, pixel.a);
    }

    private Texture2D NeutralTexture(Texture source)
    {
        if (!source) throw new InvalidOperationException("Native potion surface texture is unavailable.");
        // Results are cached per source, so materials sharing one texture reuse a single converted
        // copy.
        if (neutralTextures.TryGetValue(source, out Texture2D cached)) return cached;
        RenderTexture previous = RenderTexture.active;
        // The source is blitted to a temporary render target and read back from there, so pixels
        // come from the GPU copy rather than the source asset.
        RenderTexture work = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
        Texture2D result = new(source.width, source.height, TextureFormat.RGBA32, false)
        { name = "DreamPotionNeutralSurface", filterMode = source.filterMode, wrapMode = source.wrapMode };
        // Tracked before the read-back, so Dispose destroys it even if conversion throws.
        resources.Add(result);
        try
        {
            Graphics.Blit(source, work);
            RenderTexture.active = work;
            result.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
            Color32[] pixels = result.GetPixels32();
            for (int i = 0; i < pixels.Length; i++) pixels[i] = NeutralPixel(pixels[i]);
            result.SetPixels32(pixels);
            // Uploads without mipmaps and marks the texture no longer readable, dropping its
            // CPU-side pixel copy.
            result.Apply(false, true);
        }
        finally { RenderTexture.active = previous; RenderTexture.ReleaseTemporary(work); }
        neutralTextures.Add(source, result);
        return result;
    }

    private static void ReplaceClawMesh(GameObject prefab)
    {
        GameObject model = PrefabManager.Instance.GetPrefab(ClawModelPrefab);
        MeshFilter source = model ? model.GetComponentInChildren<MeshFilter>(true) : null;
        MeshFilter target = prefab.GetComponentInChildren<MeshFilter>(true);
        MeshRenderer sourceRenderer = source ? source.GetComponent<MeshRenderer>() : null;
        MeshRenderer targetRenderer = target ? target.GetComponent<MeshRenderer>() : null;
        if (!source || !source.sharedMesh || !target || !target.sharedMesh || !sourceRenderer || !targetRenderer)
            throw new InvalidOperationException("Verified vanilla WolfClaw mesh is unavailable.");
        Bounds targetBounds = target.sharedMesh.bounds, sourceBounds = source.sharedMesh.bounds;
        // Scale is the ratio of bounding-box diagonals. For example, a target diagonal of 0.6 over
        // a source diagonal of 1.2 gives 0.5.
        float uniformScale = targetBounds.size.magnitude / sourceBounds.size.magnitude;
        // This offset puts the scaled source's centre on the old mesh's centre. It is rotated and
        // scaled into the transform's parent space before shifting localPosition.
        Vector3 alignedCenter = targetBounds.center - sourceBounds.center * uniformScale;
        target.transform.localPosition += target.transform.localRotation
            * Vector3.Scale(alignedCenter, target.transform.localScale);
        target.transform.localScale *= uniformScale;
        target.sharedMesh = source.sharedMesh;
        // WolfClaw's materials are taken too; Apply then replaces them with emissive copies.
        targetRenderer.sharedMaterials = sourceRenderer.sharedMaterials;
    }

    private static void AddGlow(GameObject prefab, Color color)
    {
        MeshRenderer renderer = prefab.GetComponentInChildren<MeshRenderer>(true);
        if (!renderer) return;
        GameObject child = new("RunicMaterialGlow");
        child.transform.SetParent(prefab.transform, false);
        // The light sits at the world-space centre of the first renderer found, converted into the
        // prefab's local space.
        child.transform.localPosition = prefab.transform.InverseTransformPoint(renderer.bounds.center);
        Light light = child.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = color;
        light.range = 0.65f;
        light.intensity = 0.25f;
        light.shadows = LightShadows.None;
        light.renderMode = LightRenderMode.Auto;
    }

    public void Dispose()
    {
        // Clearing the cache as well means later potion conversions create fresh textures.
        foreach (UnityEngine.Object resource in resources) if (resource) UnityEngine.Object.Destroy(resource);
        resources.Clear();
        neutralTextures.Clear();
    }
}
