/*
 * Builds and holds, for the whole session, every native model and material an arena floor needs,
 * then hands out copies of the models on request. Prepare runs once: it turns each approved asset
 * into a template with no scripts or physics bodies and checks its colliders against the clearance
 * radius the planner saves. On a dedicated server it stops there. On a client it also loads the
 * ground shader from an embedded bundle, textures it through DreamArenaGroundTextures and copies
 * the Meadows grass. ReleaseResources undoes all of this, and Prepare calls it too when any step
 * throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
namespace ElbeTec.Dreams;

/// <summary>
/// Constructing an instance publishes it as Current; Dispose clears Current only if no newer
/// catalog has replaced it.
/// </summary>
internal sealed class DreamArenaCatalog : IDisposable {
    /// <summary>
    /// Templates keyed by asset id; each sits under the inactive container, so it is never shown
    /// and never simulated.
    /// </summary>
    private readonly Dictionary<string, GameObject> models = new Dictionary<string, GameObject>();
    private GameObject container;
    private AssetBundle groundBundle;
    /// <summary>
    /// Holds only the materials this class creates (Ground and GrassMaterial), so release destroys
    /// those and not the native MarkerMaterial it borrows.
    /// </summary>
    private readonly List<Material> owned = new List<Material>();
    internal static DreamArenaCatalog Current { get; private set; }
    internal DreamArenaCatalog() {
        Current = this;
    }
    internal Material Ground { get; private set; }
    internal Material MarkerMaterial { get; private set; }
    internal Mesh GrassMesh { get; private set; }
    internal Material GrassMaterial { get; private set; }
    internal Vector3 GrassScale { get; private set; }

    /// <summary>
    /// A live container marks a finished Prepare, so later calls return at once. After a failed
    /// Prepare the container is gone, so the next call starts over.
    /// </summary>
    internal void Prepare() {
        if (container) return;
        try {
            container = new GameObject("UtilitySorcery Arena catalog");
            // The container is deactivated before any template is parented to it, so no template
            // becomes active even for a moment; DontDestroyOnLoad keeps it across scene loads.
            container.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(container);
            foreach (var asset in DreamArenaPlanner.Assets) {
                GameObject prefab = PrefabManager.Instance.GetPrefab(asset.id);
                if (!prefab) throw new InvalidOperationException("Missing arena asset: " + asset.id);
                var model = DreamGeometry.Project(prefab.transform, container.transform, false, true, asset.solid, false);
                model.transform.localScale *= asset.modelScale;
                // A template passes only with no MonoBehaviour, no Rigidbody and at least one
                // MeshRenderer anywhere below it, so a copy is pure scenery plus colliders.
                if (model.GetComponentsInChildren<MonoBehaviour>(true).Length != 0
                    || model.GetComponentsInChildren<Rigidbody>(true).Length != 0
                    || model.GetComponentsInChildren<MeshRenderer>(true).Length == 0)
                    throw new InvalidOperationException("Invalid structural arena template: " + asset.id);
                // The footprint is checked after modelScale is applied, so the saved radius is
                // measured against the model as it will be placed at decoration scale 1.
                VerifyFootprint(model, asset); models.Add(asset.id, model);
            }
            // On a dedicated server the materials, shader and grass stay null; DreamArenaGeometry
            // and DreamArenaGrass skip them there.
            if (ZNet.instance && ZNet.instance.IsDedicated()) return;
            GameObject floor = PrefabManager.Instance.GetPrefab("stone_floor_2x2");
            Material[] floorMaterials = floor ? floor.GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials).ToArray() : Array.Empty<Material>();
            Material marker = floorMaterials.FirstOrDefault(m => m && m.name == "stonefloor_2x2");
            if (!marker) throw new InvalidOperationException("Native mesh-compatible stonefloor material unavailable.");
            MarkerMaterial = marker;
            // LoadFromMemory needs a byte array, so the resource stream is first copied whole into
            // a MemoryStream.
            using (var stream = typeof(DreamArenaCatalog).Assembly.GetManifestResourceStream("UtilitySorcery.Dreams.Ground")) using (var buffer = new MemoryStream()) {
                if (stream == null) throw new InvalidOperationException("Arena ground shader bundle unavailable.");
                stream.CopyTo(buffer); groundBundle = AssetBundle.LoadFromMemory(buffer.ToArray());
            }
            Shader groundShader = groundBundle ? groundBundle.LoadAsset<Shader>("Assets/DreamArena/DreamArenaGround.shader") : null;
            if (!groundShader || !groundShader.isSupported) throw new InvalidOperationException("Arena ground shader unsupported.");
            Ground = new Material(groundShader) { name = "Dream arena opaque ground" };
            owned.Add(Ground);
            DreamArenaGroundTextures.Configure(Ground);
            // Searches the live clutter list for the first InstanceRenderer with a mesh and a
            // material named grasscross_meadows. It throws if ClutterSystem is not up yet.
            InstanceRenderer sourceGrass = ClutterSystem.instance ? ClutterSystem.instance.m_clutter.Select(c => c.m_prefab ? c.m_prefab.GetComponent<InstanceRenderer>() : null).FirstOrDefault(c => c && c.m_mesh && c.m_material && c.m_material.name == "grasscross_meadows") : null;
            if (!sourceGrass) throw new InvalidOperationException("Audited native Meadows grass source unavailable.");
            GrassMesh = sourceGrass.m_mesh; GrassScale = sourceGrass.m_scale;
            // A copy with GPU instancing enabled, which DreamArenaGrass needs for
            // Graphics.DrawMeshInstanced; the native clutter material is left untouched.
            GrassMaterial = new Material(sourceGrass.m_material) { name = "Dream meadow grass", enableInstancing = true };
            owned.Add(GrassMaterial);
            Debug.Log($"[DreamArena] Cached script-free native templates; ground shader={Ground.shader.name}; opaque vertex blending, no Heightmap or Piece visibility inputs.");
        } catch { ReleaseResources(); throw; }
    }

    /// <summary>
    /// Fits a local box around each collider, moves its eight corners into container space and
    /// tests them. Any collider type other than mesh, box, sphere or capsule fails.
    /// </summary>
    private void VerifyFootprint(GameObject model, DreamArenaAsset asset) {
        foreach (var collider in model.GetComponentsInChildren<Collider>(true)) {
            Bounds bounds;
            // Sphere bounds are a cube of side 2r. A capsule is 2r wide, and along its axis it is
            // as long as its height, but never shorter than 2r.
            if (collider is MeshCollider mesh) bounds = mesh.sharedMesh.bounds;
            else if (collider is BoxCollider box) bounds = new Bounds(box.center, box.size);
            else if (collider is SphereCollider sphere) bounds = new Bounds(sphere.center, Vector3.one * sphere.radius * 2f);
            else if (collider is CapsuleCollider cap) { Vector3 size = Vector3.one * cap.radius * 2f; size[cap.direction] = Mathf.Max(cap.height, cap.radius * 2f); bounds = new Bounds(cap.center, size); }
            else throw new InvalidOperationException("Unverified arena collider: " + collider.GetType().Name);
            for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2) {
                Vector3 point = container.transform.InverseTransformPoint(collider.transform.TransformPoint(bounds.center + Vector3.Scale(bounds.extents, new Vector3(x, y, z))));
                // Example: Birch1 has radius 4.2, so a corner at x 3, z 3 (distance 4.24) passes
                // within the .01 slack. Any corner above 17 fails, which keeps it under the
                // perimeter ceiling at 18.
                if (new Vector2(point.x, point.z).magnitude > asset.radius + .01f || point.y > 17f) throw new InvalidOperationException("Native collider exceeds saved arena clearance: " + asset.id);
            }
        }
    }
    /// <summary>
    /// Throws KeyNotFoundException for an id that Prepare has not loaded.
    /// </summary>
    internal GameObject Instantiate(string id, Transform parent) { return UnityEngine.Object.Instantiate(models[id], parent, false); }
    public void Dispose() { ReleaseResources(); if (ReferenceEquals(Current, this)) Current = null; }
    /// <summary>
    /// Destroying the container also removes every template. Unload(true) releases the shader
    /// loaded from the bundle as well.
    /// </summary>
    private void ReleaseResources() {
        if (container) UnityEngine.Object.Destroy(container);
        container = null; models.Clear();
        foreach (var material in owned) if (material) UnityEngine.Object.Destroy(material);
        owned.Clear(); Ground = null; GrassMaterial = null; GrassMesh = null; MarkerMaterial = null;
        if (groundBundle) groundBundle.Unload(true); groundBundle = null;
    }
}

/// <summary>
/// Fills the ground material's texture inputs, preferring the game's terrain texture array and
/// otherwise falling back to single terrain textures.
/// </summary>
internal static class DreamArenaGroundTextures {
    internal const int GrassSlice = 0, DirtSlice = 3, RockSlice = 4;
    internal static bool IsTerrainArray(string name, int width, int height, int depth) { return name == "terrain_d_array" && width == 256 && height == 256 && depth == 16; }
    /// <summary>
    /// The game's tile textures count only when grass or dirt_d is 32×32 or rock is 256×256.
    /// </summary>
    internal static bool IsLegacyTile(string name, int width, int height) { return (name == "grass" || name == "dirt_d") && (width == 32 && height == 32) || name == "rock" && width == 256 && height == 256; }
    internal static void Configure(Material ground) {
        // Takes the first loaded Heightmap_basematerial whose _DiffuseArrayTex is a 256×256 array
        // with 16 layers.
        Texture2DArray atlas = Resources.FindObjectsOfTypeAll<Material>()
            .Where(m => m && m.name.StartsWith("Heightmap_basematerial", StringComparison.Ordinal) && m.HasProperty("_DiffuseArrayTex"))
            .Select(m => m.GetTexture("_DiffuseArrayTex") as Texture2DArray)
            .FirstOrDefault(t => t && IsTerrainArray(t.name, t.width, t.height, t.depth));
        if (atlas) {
            ground.SetTexture("_TerrainArray", atlas);
            // Slice numbers go to the shader in x, y and z of _TerrainLayers; w is unused.
            ground.SetVector("_TerrainLayers", new Vector4(GrassSlice, DirtSlice, RockSlice, 0f));
            ground.EnableKeyword("ARENA_TERRAIN_ARRAY");
            ground.SetColor("_GrassTint", Color.white); ground.SetColor("_DirtTint", Color.white);
            ground.SetColor("_RockTint", new Color(.8f, .84f, .83f));
            Debug.Log($"[DreamArena] Ground albedo={atlas.name} slices=0,3,4; no building/model atlas.");
        } else {
            // Each missing tile becomes plain white. Grass then gets a green tint so it stays
            // distinct, while dirt is always tinted.
            ground.DisableKeyword("ARENA_TERRAIN_ARRAY");
            var tiles = Resources.FindObjectsOfTypeAll<Texture2D>().Where(t => t && IsLegacyTile(t.name, t.width, t.height)).ToArray();
            Texture2D Tile(string name) => tiles.FirstOrDefault(t => t.name == name);
            Texture2D grass = Tile("grass"), dirt = Tile("dirt_d"), rock = Tile("rock");
            ground.SetTexture("_GrassTex", grass ? grass : Texture2D.whiteTexture);
            ground.SetTexture("_DirtTex", dirt ? dirt : Texture2D.whiteTexture);
            ground.SetTexture("_RockTex", rock ? rock : Texture2D.whiteTexture);
            ground.SetColor("_GrassTint", grass ? Color.white : new Color(.48f, .59f, .36f));
            ground.SetColor("_DirtTint", new Color(.65f, .52f, .37f));
            ground.SetColor("_RockTint", new Color(.8f, .84f, .83f));
            Debug.Log($"[DreamArena] Ground uses audited legacy terrain tiles; grass={(grass ? grass.name : "tinted white")} dirt={(dirt ? dirt.name : "tinted white")} rock={(rock ? rock.name : "tinted white")}");
        }
    }
}
