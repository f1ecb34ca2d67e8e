/*
 * Draws short-lived cyan particle crosses at diagnostic points. Show creates a GameObject, borrows
 * a particle system from the shared SorceryParticles and emits fifteen particles along three axes.
 * A static count allows at most eight live markers. Update destroys a marker after 0.6 unscaled
 * seconds, or once CombatDebugVisuals is off. OnDestroy then lowers the count and hands the
 * particles back.
 */
using ElbeTec.Effects;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis
{
    internal sealed class QuickThrowDebugMarker : MonoBehaviour
    {
        internal static SorceryParticles Particles;
        private static int count;
        private SorceryParticles owner;
        private ParticleSystem particles;
        private float until;
        internal static void Show(Vector3 point)
        {
            if (count >= 8 || Particles == null) return;
            GameObject go = new GameObject("QuickThrow diagnostic marker");
            go.transform.position = point;
            QuickThrowDebugMarker marker = go.AddComponent<QuickThrowDebugMarker>();
            marker.until = Time.unscaledTime + .6f;
            ++count;
            marker.owner = Particles;
            marker.particles = Particles.Create(go.transform, "QuickThrow marker particles");
            // Five points per axis at offsets from -.1 to .1 in .05 steps.
            foreach (Vector3 axis in new[] { Vector3.up, Vector3.right, Vector3.forward })
                for (int i = -2; i <= 2; ++i)
                    SorceryParticles.Emit(marker.particles, point + axis * (.05f * i), Vector3.zero,
                        Color.cyan, .6f, .04f);
        }
        private void Update()
        {
            if (Time.unscaledTime >= until || QuickThrowService.Current?.Config.CombatDebugVisuals.Value != true)
                Destroy(gameObject);
        }
        private void OnDestroy()
        {
            --count;
            // The particles are released only to the SorceryParticles instance that created them,
            // and only if that instance is still the static Particles.
            if (particles && owner == Particles)
            {
                particles.transform.SetParent(null, false);
                owner.Release(particles);
            }
        }
    }
}
