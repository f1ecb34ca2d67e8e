/*
 * Sits on a grabbed body and forwards Unity collision enter, stay and exit events to its owning
 * TelekinesisImpactHandler. Sample stores the body's centre, velocity and spin, which the handler
 * can read back when it judges a contact.
 */
namespace ElbeTec.Abilities.Telekinesis;

internal sealed class TelekinesisCollisionRelay : UnityEngine.MonoBehaviour
{
    internal TelekinesisImpactHandler Owner;
    internal UnityEngine.Rigidbody Body;
    internal ImpactEffect NativeImpact;
    internal UnityEngine.Vector3 PreviousCenter;
    internal UnityEngine.Vector3 PreviousVelocity;
    internal UnityEngine.Vector3 PreviousAngular;

    internal void Sample(UnityEngine.Vector3 pendingImpulse)
    {
        if (!Body) return;
        PreviousCenter = Body.worldCenterOfMass;
        // The pending impulse is added so the stored velocity is the one the body will have once
        // that impulse is applied, not the one from before it.
        PreviousVelocity = Body.linearVelocity + pendingImpulse;
        PreviousAngular = Body.angularVelocity;
    }

    private void OnCollisionEnter(UnityEngine.Collision collision)
    {
        // Enter events are dropped while a native ImpactEffect is set, but exit and stay events
        // are still forwarded, so the ledger can close contacts that it opened.
        if (Owner && !NativeImpact) Owner.Collide(this, collision, false);
    }

    private void OnCollisionExit(UnityEngine.Collision collision)
    {
        if (Owner) Owner.Separated(this, collision);
    }

    private void OnCollisionStay(UnityEngine.Collision collision)
    {
        if (Owner) Owner.ContinueDeferred(this, collision);
    }
}
