/*
 * Supplies the merchant's pure layout, motion and comparison helpers. These place nine cells in a
 * 3×3 grid beside a body, give each index its own bob phase and spin speed, clamp the fade, and
 * check field by field that offers and receipts match.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ElbeTec.Dreams;

/// <summary>No Unity presentation state: spacing/float, bounded easing, and exact result matching.</summary>
internal static class DreamMerchantPresentation {
	internal const float FadeSeconds = 0.25f, HitRadius = 0.26f;
	internal static float Spacing(bool compact) => compact ? 0.58f : 0.65f;
	internal static float Size(bool compact) => compact ? 0.38f : 0.42f;

	/// <summary>
	/// Row is index/3 and column is index%3. For example, with non-compact, bodyRadius 0.5 and side
	/// 1, lateral is 0.5+0.65+0.21+0.12=1.48. Index 4 then gives (1.48, 1.5, 0.1) and index 0 gives
	/// (0.83, 2.15, 0.1).
	/// </summary>
	internal static DreamPoint Cell(int index, int side, bool compact, float bodyRadius) {
		if (index is < 0 or >= 9 || side is not (-1 or 1) || !DreamPoint.FiniteValue(bodyRadius) || bodyRadius <= 0)
			throw new ArgumentOutOfRangeException(nameof(index));
		var spacing = Spacing(compact);
		var lateral = bodyRadius + spacing + Size(compact) / 2 + 0.12f;
		return DreamFloorPlanner.P(side * (lateral + ((index % 3) - 1) * spacing),
			(compact ? 1.35f : 1.5f) + (1 - index / 3) * spacing, 0.1f);
	}
	/// <summary>
	/// The amplitude is 0.055, the period is 2.6, 2.7 or 2.8 s by column, and the phase shifts with
	/// index so that neighbouring items do not bob together.
	/// </summary>
	internal static float Bob(double time, int index) => (float)(0.055 * Math.Sin(time * Math.PI * 2 / (2.6 + 0.1 * (index % 3)) + index * 2.399963));
	/// <summary>
	/// Spins at 14 + 0.5·index degrees per second, wrapped to below 360.
	/// </summary>
	internal static float Angle(double time, int index) => (float)(time * (14 + index * 0.5) % 360);
	/// <summary>
	/// Clamps to 0..1, for example 0.1 s gives 0.4.
	/// </summary>
	internal static float Fade(float elapsed) => Math.Max(0, Math.Min(1, elapsed / FadeSeconds));
	internal static bool SameOffer(DreamOffer a, DreamOffer b) => a != null && b != null && a.id == b.id &&
		a.prefab == b.prefab && a.price == b.price && a.amount == b.amount && a.tier == b.tier;
	internal static bool SameEncounter(DreamEncounter a, DreamEncounter b) => ReferenceEquals(a, b) || a != null && b != null &&
		a.kind == b.kind && a.room == b.room && a.marker == b.marker && a.position.Equals(b.position) && a.yaw == b.yaw;

	/// <summary>
	/// Accepts a purchase only when both runs are merchant encounters with the same id, floor and
	/// revision, the request was newly recorded, and the offer is otherwise unchanged but flipped
	/// from unsold to sold. SameOffer ensures both First calls find the offer.
	/// </summary>
	internal static bool Receipt(DreamRun before, DreamRun after, string request, string offer) =>
		before is { content.encounter.kind: DreamEncounterKind.Merchant } && after is { content.encounter.kind: DreamEncounterKind.Merchant } &&
		!string.IsNullOrEmpty(request) && before.id == after.id && before.floor == after.floor && before.revision == after.revision &&
		!before.content.operations.Contains(request) && after.content.operations.Contains(request) &&
		SameOffer(before.content.encounter.offers.FirstOrDefault(o => o.id == offer), after.content.encounter.offers.FirstOrDefault(o => o.id == offer)) &&
		!before.content.encounter.offers.First(o => o.id == offer).sold && after.content.encounter.offers.First(o => o.id == offer).sold;
}
