/*
 * Builds the 3D visual for a merchant item by projecting the prefab's "attach" child, or the
 * prefab root when there is none, under the parent. It then checks that the projection has usable
 * renderers and finite, non-empty bounds, fits it to the given size and centres its combined
 * bounds on the parent. If any step throws, the parent's children are deactivated and destroyed
 * and a fallback is built instead. The fallback is the item's first present icon as a sprite, or
 * else a pale octahedron whose mesh and material are handed back through the out parameters for
 * the caller to destroy.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ElbeTec.Dreams;

internal static class DreamMerchantItemVisual {
	internal static GameObject Create(GameObject prefab, Transform parent, float size, string name, out Mesh ownedMesh, out Material ownedMaterial) {
		ownedMesh = null;
		ownedMaterial = null;
		try {
			if (!prefab) throw new InvalidOperationException("Item prefab is unavailable.");
			var attach = prefab.transform.Find("attach");

			var projected = DreamContentVisual.Project(attach ? attach : prefab.transform, parent, copyAnimator: false);
			var renderers = projected.GetComponentsInChildren<Renderer>();
			// Rejects a projection when any skinned mesh lacks its shared mesh, has no bones, or
			// references a destroyed bone.
			if (renderers.Length == 0 || projected.GetComponentsInChildren<SkinnedMeshRenderer>()
					.Any(s => !s.sharedMesh || s.bones.Length == 0 || s.bones.Any(b => !b)))
				throw new InvalidOperationException("Item has no usable projected rig/renderers.");
			var initial = Bounds(renderers);
			// A squared size under 1e-6 means the bounds measure under about 0.001 overall.
			if (!((DreamPoint)initial.size).Finite || !((DreamPoint)initial.center).Finite || initial.size.sqrMagnitude < 0.000001f)
				throw new InvalidOperationException("Item has empty/nonfinite bounds.");

			DreamContentVisual.Fit(projected, size);
			var moved = projected.transform;
			// Bounds are measured again after Fit because scaling changes them, so the combined
			// centre lands exactly on the parent's position.
			moved.position += parent.position - Bounds(renderers).center;
			return projected;
		} catch (Exception exception) {
			// Deactivates before destroying because Destroy is deferred to the end of the frame.
			// This clears every child of the parent, not only the projection.
			foreach (Transform child in parent) { child.gameObject.SetActive(false); UnityEngine.Object.Destroy(child.gameObject); }
			Debug.LogWarning("[DreamMerchant] Using fallback for " + name + ": " + exception);
		}

		var fallback = new GameObject("Item fallback"); fallback.transform.SetParent(parent, false);
		var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
		var sprites = item ? item.m_itemData?.m_shared?.m_icons : null;
		var sprite = sprites?.FirstOrDefault(value => value);
		if (sprite && sprite.bounds.size.x > 0 && sprite.bounds.size.y > 0) {
			fallback.AddComponent<SpriteRenderer>().sprite = sprite;
			// The longer sprite side becomes the target size, for example a 2×1 sprite with size
			// 0.42 gets scale 0.21.
			var scale = size / Mathf.Max(sprite.bounds.size.x, sprite.bounds.size.y);
			fallback.transform.localScale = Vector3.one * scale;
			// Shifts by the scaled sprite centre so the sprite is centred on the parent.
			fallback.transform.localPosition = -sprite.bounds.center * scale;
		} else {
			// Vertices sit at ±0.35·size on each axis, for example ±0.147 for size 0.42, giving
			// eight triangles around the origin.
			ownedMesh = new Mesh { name = "Dream merchant fallback" }; var half = size * 0.35f;
			ownedMesh.vertices = new[] { Vector3.up * half, Vector3.down * half, Vector3.right * half, Vector3.forward * half, Vector3.left * half, Vector3.back * half };
			ownedMesh.triangles = new[] { 0, 3, 2, 0, 4, 3, 0, 5, 4, 0, 2, 5, 1, 2, 3, 1, 3, 4, 1, 4, 5, 1, 5, 2 };
			ownedMesh.RecalculateNormals(); ownedMesh.RecalculateBounds();
			ownedMaterial = new Material(Shader.Find("Unlit/Color") ?? Shader.Find("Standard")) { color = new(0.75f, 0.8f, 0.9f) };
			fallback.AddComponent<MeshFilter>().sharedMesh = ownedMesh;
			fallback.AddComponent<MeshRenderer>().sharedMaterial = ownedMaterial;
		}
		return fallback;
	}
	/// <summary>
	/// Unions world-space renderer bounds and needs at least one renderer, which the caller checks
	/// before the first call.
	/// </summary>
	static Bounds Bounds(Renderer[] renderers) {
		var result = renderers[0].bounds;
		for (var index = 1; index < renderers.Length; ++index) result.Encapsulate(renderers[index].bounds);
		return result;
	}
}
