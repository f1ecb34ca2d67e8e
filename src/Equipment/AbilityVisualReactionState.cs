/*
 * Tracks timed visual reactions per ability ID and reduces them to one frame for renderers. Start
 * adds or restarts an entry, Stop switches an entry to a release fade, and Sample evaluates the
 * live entries. Sample drops entries past their End, reports the largest weight and eases the tint
 * toward the colour of the most recently started entry. Weights and colours depend only on the now
 * values the caller passes in. Start calls Sample first, so starting also prunes expired entries
 * and may begin a colour transition.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElbeTec.Equipment
{
    /// <summary>
    /// Immutable reaction sample used by renderers. Weight is the strongest
    /// active reaction weight; ActiveColor is the eased tint of the latest reaction.
    /// </summary>
    public readonly struct AbilityVisualReactionFrame
    {
        public float Weight { get; }
        public Color ActiveColor { get; }

        internal AbilityVisualReactionFrame(float weight, Color color)
        {
            Weight = weight;
            ActiveColor = color;
        }
    }

    /// <summary>
    /// Temporal ability-reaction state with an attack/release/fade model.
    /// Starting the same ability again restarts its reaction.
    /// </summary>
    public sealed class AbilityVisualReactionState
    {
        public const float AttackDuration = 0.1f;
        public const float ReleaseDuration = 0.2f;

        /// <summary>
        /// Per-ID reaction. Start and From drive the attack ramp, and End is the finite expiry or
        /// positive infinity for an open-ended reaction. The Release fields freeze the weight and
        /// timing captured by Stop, and Order records start sequence so Sample can find the newest
        /// entry.
        /// </summary>
        private sealed class Entry
        {
            internal Color Color;
            internal float Start;
            internal float From;
            internal float End;
            internal float ReleaseStart;
            internal float ReleaseWeight;
            internal float ReleaseLength;
            internal bool Releasing;
            internal long Order;
        }

        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Reused buffer of keys removed after enumeration, because the dictionary cannot be
        /// modified while it is being iterated.
        /// </summary>
        private readonly List<string> expired = new List<string>();
        private long order;
        /// <summary>
        /// Current tint transition: the colour eases from colorFrom to colorTo over AttackDuration,
        /// starting at colorStart. hasColor stays false until some live entry has been sampled.
        /// </summary>
        private Color colorFrom, colorTo;
        private float colorStart;
        private bool hasColor;

        public void Start(string abilityId, Color color, float now, float? duration = null)
        {
            if (string.IsNullOrWhiteSpace(abilityId)) throw new ArgumentException("Stable ability ID is required.", nameof(abilityId));
            if (!Finite(now) || (duration.HasValue && (!Finite(duration.Value) || duration.Value <= 0f)) ||
                !Finite(color.r) || !Finite(color.g) || !Finite(color.b) || !Finite(color.a))
                throw new ArgumentOutOfRangeException(nameof(duration), "Reaction time, duration and colour must be finite.");
            // Sampling first prunes expired entries, so an ID whose reaction already ended is
            // treated here as a new ID.
            AbilityVisualReactionFrame current = Sample(now);
            // Restart from the entry's own weight, or from the displayed weight for a new ID.
            float from = entries.TryGetValue(abilityId, out Entry previous) ? Weight(previous, now) : current.Weight;
            // Replacing the entry also clears any release state, so restarting an ability that is
            // stopping makes it rise again from its current weight.
            entries[abilityId] = new Entry
            {
                Color = color,
                Start = now,
                From = from,
                End = duration.HasValue ? now + duration.Value : float.PositiveInfinity,
                Order = ++order
            };
        }

        public void Stop(string abilityId, float now)
        {
            // Unknown IDs and entries already releasing are ignored, so repeated Stop calls do not
            // restart the fade.
            if (abilityId == null || !entries.TryGetValue(abilityId, out Entry entry) || entry.Releasing) return;
            // Freezing the current weight lets the fade continue from wherever the attack or decay
            // had reached.
            entry.ReleaseWeight = Weight(entry, now);
            entry.ReleaseStart = now;
            // The fade ends at whichever comes first, the original end or 0.2 s from now. A
            // reaction due to end in 0.05 s fades over 0.05 s, and one already past its end gets
            // length 0 and weight 0.
            entry.End = Math.Min(entry.End, now + ReleaseDuration);
            entry.ReleaseLength = Math.Max(0f, entry.End - now);
            entry.Releasing = true;
        }

        public AbilityVisualReactionFrame Sample(float now)
        {
            expired.Clear();
            Entry active = null;
            float weight = 0f;
            foreach (KeyValuePair<string, Entry> kv in entries)
            {
                // Equality counts as expired, which matches the point where Weight reaches 0.
                if (kv.Value.End <= now)
                {
                    expired.Add(kv.Key);
                    continue;
                }
                weight = Math.Max(weight, Weight(kv.Value, now));
                // The highest Order belongs to the most recently started or restarted entry, and
                // only that entry decides the tint.
                if (active == null || kv.Value.Order > active.Order) active = kv.Value;
            }
            foreach (string id in expired) entries.Remove(id);
            // Eased tint of the current transition; after AttackDuration it holds colorTo, and it
            // keeps holding it even when no entries remain.
            Color color = Color.Lerp(colorFrom, colorTo, Smooth((now - colorStart) / AttackDuration));
            // A new transition begins only when the newest entry's colour differs from the target,
            // so sampling the same colour repeatedly does not reset the ease. The very first
            // colour is adopted without easing.
            if (active != null && (!hasColor || !active.Color.Equals(colorTo)))
            {
                colorFrom = hasColor ? color : active.Color;
                colorTo = active.Color;
                colorStart = now;
                hasColor = true;
                color = colorFrom;
            }
            return new AbilityVisualReactionFrame(weight, color);
        }

        public void Clear()
        {
            entries.Clear();
            expired.Clear();
            order = 0;
            hasColor = false;
            colorFrom = colorTo = default;
            colorStart = 0f;
        }

        /// <summary>
        /// The attack part rises from From to 1 over AttackDuration. A finite End pulls the weight
        /// down over the last ReleaseDuration, and the smaller value wins. With From 0 and End 1,
        /// now 0.05 gives rest 0.5 and decay 1, so 0.5. At now 0.9 rest is 1 and decay is
        /// Smooth(0.5)=0.5.
        /// </summary>
        private static float Weight(Entry entry, float now)
        {
            // A released entry fades from ReleaseWeight to 0 over ReleaseLength; a zero length
            // returns 0 at once.
            if (entry.Releasing)
                return entry.ReleaseLength > 0f ? entry.ReleaseWeight * (1f - Smooth((now - entry.ReleaseStart) / entry.ReleaseLength)) : 0f;
            float rest = entry.From + (1f - entry.From) * Smooth((now - entry.Start) / AttackDuration);
            float decay = float.IsPositiveInfinity(entry.End) ? 1f : Smooth((entry.End - now) / ReleaseDuration);
            return Math.Min(rest, decay);
        }

        /// <summary>
        /// Clamped smoothstep: t is limited to 0..1 and eased with 3t²−2t³. For example 0.5 maps to
        /// 0.5 and 0.25 maps to 0.15625.
        /// </summary>
        private static float Smooth(float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            return t * t * (3f - 2f * t);
        }

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
