/*
 * Turns a saved arena layout into scene objects over several frames: terrain mesh and collider,
 * perimeter walls, decorations, client-side grass and the exit and wake props. The terrain mesh is
 * owned by the component and freed on destroy; the grass matrices are built once and drawn every
 * frame.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace ElbeTec.Dreams;

internal sealed class DreamArenaGeometry : MonoBehaviour {
    private Mesh surfaceMesh;
    internal DreamArenaTerrain Terrain { get; private set; }
    internal MeshCollider Surface { get; private set; }
    internal readonly List<BoxCollider> Barriers = new List<BoxCollider>();
    /// <summary>
    /// Coroutine: each yield return null hands control back for a frame, so building the terrain,
    /// the colliders and the decorations does not all fall in one frame. Catalog.Prepare must
    /// succeed first, since every later step reads its templates and materials.
    /// </summary>
    internal IEnumerator Build(DreamRoom room, DreamArenaCatalog catalog, DreamRoomCatalog rooms, DreamPreparationProfile profile) {
        var layout = room.Layout;
        using (profile.Measure(DreamStage.ArenaCatalog)) catalog.Prepare();
        using (profile.Measure(DreamStage.Terrain)) {
            Terrain = DreamArenaTerrain.Build(layout);
            surfaceMesh = new Mesh { name = "Dream arena terrain" };
            surfaceMesh.vertices = Terrain.vertices.Select(v => (Vector3)v).ToArray();
            // UVs come from local x and z at .25, so the ground texture repeats every 4 units
            // whatever the mesh resolution.
            surfaceMesh.uv = Terrain.vertices.Select(v => new Vector2(v.x * .25f, v.z * .25f)).ToArray();
            // The three surface weights for each vertex go into red, green and blue for the ground
            // shader to blend with; alpha is always 1.
            surfaceMesh.colors = Terrain.vertices.Select(v => {
                DreamPoint w = DreamArenaSurface.Weights(layout.seed, v.x, v.z);
                return new Color(w.x, w.y, w.z, 1f);
            }).ToArray();
            surfaceMesh.triangles = Terrain.triangles;
            surfaceMesh.RecalculateNormals(); surfaceMesh.RecalculateTangents(); surfaceMesh.RecalculateBounds();
            // The terrain and every boundary wall go on the piece layer.
            gameObject.layer = LayerMask.NameToLayer("piece");
            gameObject.AddComponent<MeshFilter>().sharedMesh = surfaceMesh;
            // The renderer is added only on clients, because catalog.Ground stays null on a
            // dedicated server.
            if (!ZNet.instance.IsDedicated()) gameObject.AddComponent<MeshRenderer>().sharedMaterial = catalog.Ground;
        }
        yield return null;
        using (profile.Measure(DreamStage.Colliders)) {
            Surface = gameObject.AddComponent<MeshCollider>();
            Surface.sharedMesh = surfaceMesh;
            // Each saved volume becomes an invisible box: a wall from x -56 to -54 gives center
            // -55 and size 2.
            foreach (var perimeter in layout.arena.perimeter) {
                var wall = new GameObject("Dream arena invisible boundary") { layer = LayerMask.NameToLayer("piece") };
                wall.transform.SetParent(transform, false);
                var collider = wall.AddComponent<BoxCollider>();
                collider.center = ((Vector3)perimeter.min + (Vector3)perimeter.max) / 2f;
                collider.size = (Vector3)perimeter.max - (Vector3)perimeter.min;
                Barriers.Add(collider);
            }
        }
        yield return null;
        for (int i = 0; i < layout.arena.decorations.Count; i++) {
            using (profile.Measure(DreamStage.Decorations)) {
                var item = layout.arena.decorations[i];
                GameObject instance = catalog.Instantiate(item.prefab, transform);
                instance.transform.localPosition = (Vector3)item.position; instance.transform.localRotation = Quaternion.Euler(0f, item.yaw, 0f); instance.transform.localScale *= item.scale;
            }
            // Yields after decorations 12, 24 and so on (i = 11, 23, …), so at most twelve copies
            // are made per frame.
            if (i % 12 == 11) yield return null;
        }
        using (profile.Measure(DreamStage.Decorations))
            if (!ZNet.instance.IsDedicated())
                gameObject.AddComponent<DreamArenaGrass>().Prepare(layout, Terrain, catalog);
        using (profile.Measure(DreamStage.Exits)) {
            // A planned exit prop faces 180°, and only candles get a pedestal at the terrain
            // height. With no prop, a Vegvisir copy carrying DreamNextFloor serves as the exit.
            if (layout.nextProp != null) {
                GameObject nextProp = DreamExitPresentation.Prop(layout.nextProp, transform, layout.next, 180f, true); if (DreamExitPropCatalog.IsCandle(layout.nextProp)) DreamArenaPedestal.Mount(nextProp, Terrain.Height(layout.next.x, layout.next.z));
            } else {
                var door = Instantiate(rooms.Vegvisir, transform, false);
                door.name = "Dream arena next floor";
                door.transform.localPosition = (Vector3)layout.next;
                door.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                door.AddComponent<DreamNextFloor>();
            }
            // The wake totem appears only on floors that DreamProgression marks as milestones.
            if (DreamProgression.Milestone(layout.floor)) DreamArenaPedestal.Mount(DreamWakeTotem.Create(transform, layout.wake, layout.wakeYaw), Terrain.Height(layout.wake.x, layout.wake.z));
        }
    }
    /// <summary>
    /// The mesh is detached from the collider and the filter before it is destroyed.
    /// </summary>
    internal void ReleaseResources() {
        if (Surface) Surface.sharedMesh = null;
        var filter = GetComponent<MeshFilter>(); if (filter) filter.sharedMesh = null;
        if (surfaceMesh) Destroy(surfaceMesh);
        surfaceMesh = null; Terrain = null; Barriers.Clear();
    }
    private void OnDestroy() => ReleaseResources();
}

internal sealed class DreamArenaGrass : MonoBehaviour {
    private Matrix4x4[] instances; private Mesh mesh; private Material material;
    internal void Prepare(DreamFloorLayout layout, DreamArenaTerrain terrain, DreamArenaCatalog catalog) {
        mesh = catalog.GrassMesh; material = catalog.GrassMaterial;
        // Seed and floor are mixed into one 64-bit state, so each floor gets its own grass
        // pattern, and the same save always gives the same one.
        var random = new DreamRandom((uint)layout.seed ^ ((ulong)(uint)layout.floor << 32) ^ 0xCA65C0A2UL);
        var matrices = new List<Matrix4x4>();
        // At most 900 tries and 600 blades, so the count can stay under 600 when many spots fall
        // in the corridor or near markers.
        for (int i = 0; i < 900 && matrices.Count < 600; i++) {
            float x = random.Next(10000) / 100f - 50f, z = random.Next(10000) / 100f - 50f;
            // Keeps the |x| < 3 strip clear of grass, as well as a ring 1 unit wider than each
            // marker.
            if (System.Math.Abs(x) < 3f || layout.arena.markers.Any(m => DreamArenaPlanner.Distance(m.position, DreamFloorPlanner.P(x, 0f, z)) < m.radius + 1f)) continue;
            // Matrices are turned into world space once, here, because DrawMeshInstanced takes
            // world matrices; moving the arena later leaves the grass where it was.
            Vector3 position = transform.TransformPoint(new Vector3(x, terrain.Height(x, z), z));
            matrices.Add(Matrix4x4.TRS(position, Quaternion.Euler(0f, random.Next(360), 0f), catalog.GrassScale * (.7f + random.Next(60) / 100f)));
        }
        instances = matrices.ToArray();
    }
    /// <summary>
    /// Draws every frame for the main camera only. The blades cast no shadows but do receive them.
    /// 600 instances stay under Unity's 1023 limit for one call.
    /// </summary>
    private void LateUpdate() { if (instances != null && instances.Length > 0 && mesh && material) Graphics.DrawMeshInstanced(mesh, 0, material, instances, instances.Length, null, UnityEngine.Rendering.ShadowCastingMode.Off, true, gameObject.layer, Utils.GetMainCamera()); }
}
