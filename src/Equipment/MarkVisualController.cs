/*
 * Computes the Mark's tint and brightness from the timestamps the caller passes in, with no
 * per-frame update needed. Select blends the base colour over 0.25 s. Hold charges brightness
 * toward a maximum and eases it back on release. Error and Flash add short decaying overlays.
 * Color and VisualBrightness combine these, and the error overlay takes precedence over the flash.
 */
using UnityEngine;

namespace ElbeTec.Equipment
{
    public sealed class MarkVisualController
    {
        private Color from = UnityEngine.Color.white, target = UnityEngine.Color.white, flash;
        private float transition, errorEnd, flashEnd, flashDuration, heldAt, releasedAt, releasedBrightness = 1f;
        private bool selected, holding;

        public Color BaseColor(float now) => UnityEngine.Color.Lerp(from, target, Mathf.SmoothStep(0, 1, (now - transition) / 0.25f));

        public void Select(Color color, float now)
        {
            // The first selection shows its colour at once. Later selections start from the colour
            // currently displayed, so a change made mid-transition does not jump.
            from = selected ? BaseColor(now) : color;
            target = color;
            transition = now;
            selected = true;
        }

        /// <summary>
        /// An error that is already running is not extended by repeated calls.
        /// </summary>
        public void Error(float now) { if (errorEnd <= now) errorEnd = now + 0.4f; }
        public void Flash(Color color, float now, float duration = 0.2f)
        {
            flash = color; flashDuration = duration; flashEnd = now + duration;
        }
        public void Hold(bool active, float now, float maximum = 2f)
        {
            // Only changes of state are recorded. The brightness at the moment of switching is
            // kept so that a release eases from it back to 1 over 0.25 s.
            if (holding == active) return;
            releasedBrightness = Brightness(now, maximum);
            holding = active;
            if (active) heldAt = now; else releasedAt = now;
        }
        public float Brightness(float now, float maximum)
        {
            maximum = Mathf.Max(1f, maximum);
            if (!holding) return Mathf.Lerp(releasedBrightness, 1, Mathf.Clamp01((now - releasedAt) / 0.25f));
            // Charge reaches 1 after 2.5 s, and a flicker lowers brightness by up to 5% at full
            // charge. With maximum 2 held for 1.25 s, charge is 0.5, the base is 1.5, and the
            // flicker factor lies between 0.975 and 1.
            float charge = Mathf.Clamp01((now - heldAt) / 2.5f);
            return Mathf.Min(maximum, Mathf.Lerp(1f, maximum, charge) *
                   (1 - 0.025f * charge * (1 + Mathf.Sin(now * 4))));
        }

        public float VisualBrightness(float now, float maximum)
        {
            float brightness = Brightness(now, maximum);
            // An error starts at 1.8 and fades to the normal brightness over 0.4 s; a flash fades
            // from at least 2.
            if (errorEnd > now) return Mathf.Lerp(brightness, 1.8f, Mathf.Clamp01((errorEnd - now) / 0.4f));
            if (flashEnd > now) return Mathf.Lerp(brightness, Mathf.Max(brightness, 2f), Mathf.Clamp01((flashEnd - now) / flashDuration));
            return brightness;
        }

        public Color Color(float now)
        {
            Color color = BaseColor(now);
            if (flashEnd > now) color = UnityEngine.Color.Lerp(color, flash, Mathf.Clamp01((flashEnd - now) / flashDuration));
            // The red error tint is applied last, so it overrides a concurrent flash colour.
            if (errorEnd > now)
                color = UnityEngine.Color.Lerp(color, new Color(1f, 0.333333343f, 0.333333343f), Mathf.Clamp01((errorEnd - now) / 0.4f));
            return color;
        }
    }
}
