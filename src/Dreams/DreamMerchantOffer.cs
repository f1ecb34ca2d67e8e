/*
 * Represents one purchasable merchant slot. Initialize adds a hit collider and a "motion" child
 * that carries the item visual, gets a cell visual from the display, and prepares normal and
 * highlighted property blocks for each renderer. Publish, Tick and Confirm feed it offer data,
 * availability, selection and confirmation, while LateUpdate animates bob, spin, hover lift and
 * the confirm fade every frame. Hover text and Interact share Availability, which re-checks the
 * offer against the current run before a buy request goes to the run manager. The collider is
 * enabled only while the shared state allows interaction.
 */
using System;
using ElbeTec.Localization;
using UnityEngine;

namespace ElbeTec.Dreams;

internal sealed class DreamMerchantOffer: MonoBehaviour, Hoverable, Interactable {
	readonly DreamMerchantOfferState state = new();
	DreamMerchantDisplay display; Transform motion; SphereCollider target; ItemDrop.ItemData prototype;
	SpriteRenderer icon; Renderer[] renderers; MaterialPropertyBlock[] normal, highlighted;
	Mesh ownedMesh; Material ownedMaterial;
	DreamMerchantCellVisual.View cellVisual;
	/// <summary>
	/// hover is a lift between 0 and 0.06 units, and confirmedAt and spawnedAt are real-time
	/// seconds.
	/// </summary>
	int index; bool hovered; float hover, confirmedAt, spawnedAt;
	internal DreamOffer Data { get; private set; }

	internal void Initialize(DreamMerchantDisplay owner, DreamOffer offer, int cell, float size) {
		display = owner; Data = offer; index = cell; spawnedAt = Time.realtimeSinceStartup;
		target = gameObject.AddComponent<SphereCollider>(); target.radius = DreamMerchantPresentation.HitRadius;
		motion = new GameObject("Offer motion").transform; motion.SetParent(transform, false);
		var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(offer.prefab) : null;
		var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
		prototype = drop ? drop.m_itemData : null;
		// The out mesh and material are non-null only for the octahedron fallback, and OnDestroy
		// frees them.
		var item = DreamMerchantItemVisual.Create(prefab, motion, size, offer.prefab, out ownedMesh, out ownedMaterial);
		cellVisual = owner.CreateCell(transform);
		// icon is found only when the returned object itself carries a SpriteRenderer, which is
		// the sprite fallback.
		icon = item.GetComponent<SpriteRenderer>(); renderers = item.GetComponentsInChildren<Renderer>();
		normal = new MaterialPropertyBlock[renderers.Length]; highlighted = new MaterialPropertyBlock[renderers.Length];
		for (var index = 0; index < renderers.Length; ++index) {
			normal[index] = new(); highlighted[index] = new();
			// Both blocks start from the renderer's current overrides, then the highlighted block
			// brightens _Color by 20% and keeps alpha, for example 0.5 grey becomes 0.6. A
			// material without _Color is treated as white.
			renderers[index].GetPropertyBlock(normal[index]);
			renderers[index].GetPropertyBlock(highlighted[index]);
			var material = renderers[index].sharedMaterial;
			var color = material && material.HasProperty("_Color") ? material.GetColor("_Color") : Color.white;
			highlighted[index].SetColor("_Color", new(color.r * 1.2f, color.g * 1.2f, color.b * 1.2f, color.a));
		}
	}

	internal void Publish(DreamOffer offer, int cell) {
		Data = offer; index = cell; state.Publish(offer.sold);
		target.enabled = state.CanInteract;
		// An offer that became sold without a local confirm is hidden at once, with no fade.
		if (state.HideQuietly) gameObject.SetActive(false);
	}
	internal void Tick(bool available, bool selected) {
		// Awaiting clears only when the caller reports content as available.
		state.Release(available); target.enabled = state.CanInteract;
		if (state.HideQuietly) { gameObject.SetActive(false); return; }
		var next = selected && state.CanInteract;
		// Property blocks are swapped only when the highlight state flips.
		if (next == hovered) return;
		hovered = next;
		for (var index = 0; index < renderers.Length; ++index)
			if (renderers[index]) renderers[index].SetPropertyBlock(hovered ? highlighted[index] : normal[index]);
	}
	internal bool Confirm() {
		if (!state.Confirm()) return false;
		// Disabling the collider stops any further interaction during the fade.
		target.enabled = false;
		confirmedAt = Time.realtimeSinceStartup;
		return true;
	}

	void LateUpdate() {
		if (!motion) return;
		var now = Time.realtimeSinceStartup;
		// Rising at 0.4 units per second, the full 0.06 lift takes 0.15 s.
		hover = Mathf.MoveTowards(hover, hovered ? 0.06f : 0f, Time.unscaledDeltaTime * 0.4f);
		var fade = state.Confirmed ? DreamMerchantPresentation.Fade(now - confirmedAt) : 0f;
		cellVisual?.Apply(display.ViewCamera, hover / 0.06f, fade);
		// During the fade the item rises by up to 0.12 while its scale shrinks to zero.
		motion.localPosition = Vector3.up * (DreamMerchantPresentation.Bob(now - spawnedAt, index) + hover + fade * 0.12f);
		motion.localRotation = Quaternion.Euler(0f, DreamMerchantPresentation.Angle(now - spawnedAt, index), 0f);
		motion.localScale = Vector3.one * (1f - fade);
		// Billboards the sprite toward the camera, then offsets by its world-space centre so the
		// sprite centre sits on the motion point.
		if (icon && display.ViewCamera) {
			icon.transform.rotation = display.ViewCamera.transform.rotation;
			icon.transform.position = motion.position - icon.transform.TransformVector(icon.sprite.bounds.center);
		}
		if (state.Confirmed && fade >= 1f) gameObject.SetActive(false);
	}

	/// <summary>
	/// Returns null when buying is allowed, otherwise a message key. The order of checks decides
	/// which message wins. action becomes the buy, upgrade or repair key.
	/// </summary>
	string Availability(out DreamRunManager manager, out string action) {
		manager = null; action = "$reddequs_dream_merchant_buy";
		if (!isActiveAndEnabled) return "$reddequs_dream_merchant_unavailable";
		if (state.Sold) return "$reddequs_dream_merchant_sold";
		if (!state.CanInteract) return "$reddequs_dream_merchant_busy";
		if (!display || !display.Context(out manager, out var run, out var inventory) || (object)prototype?.m_shared == null)
			return "$reddequs_dream_merchant_unavailable";
		var current = run.content.encounter.offers.Find(o => o.id == Data.id);
		// A missing current offer fails SameOffer, so current.sold is read only when current
		// exists.
		if (!DreamMerchantPresentation.SameOffer(Data, current) || current.sold) return "$reddequs_dream_merchant_unavailable";
		var equipped = DreamContentTransactions.Duplicate(inventory, Data.prefab);
		// A duplicate that cannot be maintained in this run is ignored, and the purchase counts as
		// a new item.
		if (!DreamUpgradeRules.Maintainable(equipped, run.id)) equipped = null;
		if (equipped != null) {
			// Below max quality the action is an upgrade, otherwise a repair.
			action = equipped.m_quality < equipped.m_shared.m_maxQuality ? "$reddequs_dream_upgrade_find" : "$reddequs_dream_repair_find";
			if (!DreamContentTransactions.CanImproveDuplicate(equipped, run.id)) return "$reddequs_dream_merchant_no_change";
		}
		if (DreamContentTransactions.Coins(inventory) < Data.price) return "$reddequs_dream_merchant_no_coins";
		// Free space is checked only for new items, because improving a duplicate adds nothing to
		// the inventory.
		if (equipped == null && !inventory.CanAddItem(prototype, Data.amount)) return "$reddequs_dream_merchant_full";
		return null;
	}
	public float GetHoverOffset() => 0f;
	public string GetHoverName() => global::Localization.instance.Localize(prototype?.m_shared?.m_name ?? Data.prefab);
	public string GetHoverText() {
		var label = GetHoverName() + " x" + Data.amount + "\n" + SorceryLocalization.Format("$reddequs_dream_merchant_price", Data.price);
		var message = Availability(out var manager, out var action);
		return label + "\n" + (message == null ? DreamInteractionPrompt.Action(action) : global::Localization.instance.Localize(message));
	}
	public bool Interact(Humanoid user, bool hold, bool alt) {
		// Hold presses and users other than the local player are refused, and Begin marks the
		// offer as awaiting.
		if (hold || user != Player.m_localPlayer || Availability(out var manager, out _) != null || !state.Begin()) return false;
		target.enabled = false;
		try { manager.UseContent("buy", Data.id); }
		catch (Exception exception) { Debug.LogError("[DreamMerchant] Purchase request failed: " + exception); }
		finally { if (manager && manager.CanUseContent) state.Release(true); }
		return true;
	}
	public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
	void OnDestroy() { if (ownedMesh) UnityEngine.Object.Destroy(ownedMesh); if (ownedMaterial) UnityEngine.Object.Destroy(ownedMaterial); }
}
