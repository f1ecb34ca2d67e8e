/*
 * Tracks one offer's purchase flags: Begin marks a request pending, Release clears it, Publish
 * latches sold, and Confirm latches sold once.
 */
namespace ElbeTec.Dreams;

internal sealed class DreamMerchantOfferState {
	internal bool Awaiting { get; private set; }
	internal bool Sold { get; private set; }
	internal bool Confirmed { get; private set; }
	internal bool CanInteract => !Sold && !Awaiting;
	internal bool HideQuietly => Sold && !Awaiting && !Confirmed;
	/// <summary>
	/// The short-circuit sets Awaiting only when interaction is allowed.
	/// </summary>
	internal bool Begin() => CanInteract && (Awaiting = true);
	internal void Publish(bool sold) => Sold |= sold;
	internal void Release(bool contentAvailable) { if (contentAvailable) Awaiting = false; }
	internal bool Confirm() {
		if (Confirmed) return false;
		Confirmed = Sold = true; Awaiting = false;
		return true;
	}
}
