/*
 * Computes a glow alpha that rises toward 1 over 0.25 s while any reason object is registered or a
 * flash is running, and otherwise falls over fadeSeconds. It is Finished once no reasons remain,
 * alpha is 0 and no flash is pending.
 */
using System;
using System.Collections.Generic;

namespace ElbeTec.Effects
{
    internal sealed class SurfaceGlowLifetime
    {
        private readonly HashSet<object> reasons = new HashSet<object>();
        private float flashUntil = float.NegativeInfinity;
        private float fadeSeconds = 0.3f;

        internal float Alpha { get; private set; }
        internal bool Finished => reasons.Count == 0 && Alpha <= 0f && float.IsNegativeInfinity(flashUntil);
        internal int Reasons => reasons.Count;

        internal void Begin(object reason)
        {
            reasons.Add(reason);
            // Each new reason resets any fast fade chosen earlier back to the normal 0.3 s.
            fadeSeconds = 0.3f;
        }

        internal void End(object reason, bool fast = false)
        {
            if (!reasons.Remove(reason))
            {
                return;
            }
            if (reasons.Count == 0)
            {
                fadeSeconds = fast ? 0.18f : 0.3f;
            }
        }

        internal void Flash(float now)
        {
            Alpha = 1f;
            // Max keeps the later of two overlapping flash end times.
            flashUntil = Math.Max(flashUntil, now + 0.1f);
            fadeSeconds = 0.18f;
        }

        internal void Tick(float now, float delta)
        {
            if (now >= flashUntil)
            {
                flashUntil = float.NegativeInfinity;
            }
            bool target = reasons.Count > 0 || !float.IsNegativeInfinity(flashUntil);
            // For example, a delta of 0.05 while targeting gives a step of 0.2. During a fast fade
            // of 0.18 s the step is about 0.28.
            float step = Math.Max(0f, delta) / (target ? 0.25f : fadeSeconds);
            Alpha = target ? Math.Min(1f, Alpha + step) : Math.Max(0f, Alpha - step);
        }
    }
}
