/*
 * Holds the rules for shockwave events: validation, freshness, per-action timing profiles and a
 * fixed pool of 16 playback slots. Admit validates an event, drops any operation id seen in the
 * last two seconds, and rejects events more than 60 units from the camera. Otherwise it takes a
 * free slot, or replaces the active slot farthest from the camera if that slot is farther away
 * than the new event. Tick, which Admit also runs first, frees slots whose profile duration has
 * passed and forgets old ids.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElbeTec.Effects
{
    internal readonly struct ShockwaveEvent
    {
        internal readonly Guid Operation; internal readonly Vector3 Position;
        internal readonly Vector3 Direction; internal readonly ShockwaveAction Action;
        internal readonly float Scale; internal readonly float Intensity;
        internal ShockwaveEvent(Guid operation, Vector3 position, Vector3 direction,
            ShockwaveAction action, float scale = 1f, float intensity = 1f)
        { Operation = operation; Position = position; Direction = direction;
          Action = action; Scale = scale; Intensity = intensity; }
    }

    /// <summary>
    /// Per-action timing: QuickThrow and ImpulseProjectile have their own values, and every other
    /// action uses the default.
    /// </summary>
    internal readonly struct ShockwaveProfile
    {
        internal readonly float Duration;
        internal readonly float Radius;
        internal readonly float Compression;
        internal readonly float Strength;
        private ShockwaveProfile(float duration, float radius, float compression, float strength)
        { Duration = duration; Radius = radius;
          Compression = compression; Strength = strength; }

        internal static ShockwaveProfile For(ShockwaveAction action)
        {
            switch (action)
            {
                case ShockwaveAction.QuickThrow: return new ShockwaveProfile(0.2f, 1.3f, 0.025f, 1.15f);
                case ShockwaveAction.ImpulseProjectile: return new ShockwaveProfile(0.22f, 1.0f, 0.035f, 0.8f);
                default: return new ShockwaveProfile(0.28f, 1.6f, 0.04f, 0.9f);
            }
        }
        internal float Expansion(float age)
        {
            // Ease-out radius factor from 0.12 to 1; at half the duration normalized is 0.5 and
            // the result is 0.12 + 0.88 * 0.75 = 0.78, and any age past the duration clamps to 1.
            float normalized = ShockwaveState.Clamp(age / Duration, 0f, 1f);
            return 0.12f + 0.88f * (1f - (1f - normalized) * (1f - normalized));
        }
        internal float Gain(float age)
        {
            if (!ShockwaveState.Finite(age) || age < 0f || age >= Duration) return 0f;
            float normalized = age / Duration;
            // During the first Compression seconds the gain rises from 0.85 to 1, then the
            // quadratic fall-off reaches 0 at Duration; for QuickThrow at age 0.1, normalized is
            // 0.5, attack is 1 and the gain is 0.25 * 1.15 = 0.2875.
            float attack = age < Compression ? 0.85f + 0.15f * age / Compression : 1f;
            return attack * (1f - normalized) * (1f - normalized) * Strength;
        }
    }

    internal sealed class ShockwaveState
    {
        internal sealed class Slot { internal bool Active; internal ShockwaveEvent Event; internal float Started; }
        internal const int Capacity = 16;
        internal const double MaximumAge = 0.65d;
        internal const float MaximumDistance = 60f;
        internal readonly Slot[] Slots = new Slot[Capacity];
        /// <summary>
        /// Maps each operation id to its admission time so duplicates can be refused; Tick removes
        /// entries older than 2 seconds.
        /// </summary>
        private readonly Dictionary<Guid, float> seen = new Dictionary<Guid, float>();
        /// <summary>
        /// Reused buffer so that seen is never modified while it is being enumerated.
        /// </summary>
        private readonly List<Guid> expired = new List<Guid>();
        internal ShockwaveState() { for (int i = 0; i < Capacity; i++) Slots[i] = new Slot(); }

        internal static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        internal static bool Finite(Vector3 value)
        { return Finite(value.x) && Finite(value.y) && Finite(value.z); }
        /// <summary>
        /// Non-finite input returns min instead of passing NaN or infinity through.
        /// </summary>
        internal static float Clamp(float value, float min, float max)
        { return Finite(value) ? Math.Max(min, Math.Min(max, value)) : min; }
        internal static bool Enabled(bool enabled, ShockwaveQuality quality, float intensity)
        {
            // Any quality other than High or Low disables the effect, as does an intensity that
            // clamps to 0.
            return enabled && (quality == ShockwaveQuality.High || quality == ShockwaveQuality.Low) &&
                Clamp(intensity, 0f, 2f) > 0f;
        }
        internal static ShockwaveQuality Mode(ShockwaveQuality requested, bool supported)
        {
            // High falls back to Low when distortion is unsupported; every other request passes
            // through unchanged.
            if (requested != ShockwaveQuality.High) return requested;
            return supported ? ShockwaveQuality.High : ShockwaveQuality.Low;
        }
        /// <summary>
        /// Ticks are 100 ns units, so dividing by 10,000,000 gives seconds; a timestamp may be up
        /// to 0.1 s ahead of now and at most 0.65 s old.
        /// </summary>
        internal static bool Fresh(long timestamp, long now)
        { return timestamp > 0 && now > 0 && ((double)now - timestamp) / 10000000.0 >= -0.1 && ((double)now - timestamp) / 10000000.0 <= MaximumAge; }
        internal static bool Valid(ShockwaveEvent message)
        {
            return message.Operation != Guid.Empty && Finite(message.Position) &&
                Finite(message.Direction) && message.Direction.sqrMagnitude > 0.0001f &&
                Finite(message.Direction.sqrMagnitude) &&
                message.Action >= ShockwaveAction.None &&
                message.Action <= ShockwaveAction.ImpulseProjectile &&
                Finite(message.Scale) && message.Scale > 0f &&
                Finite(message.Intensity) && message.Intensity > 0f;
        }
        internal int Admit(ShockwaveEvent message, Vector3 camera, float now)
        {
            if (!Valid(message) || !Finite(camera) || !Finite(now)) return -1;
            Tick(now);
            // Duplicates are refused, and once 1024 ids are tracked every new event is refused
            // until Tick expires some.
            if (seen.ContainsKey(message.Operation) || seen.Count >= 1024) return -1;
            seen.Add(message.Operation, now);
            // Uses squared distances throughout, so the 60-unit limit becomes 3600.
            float distance = (message.Position - camera).sqrMagnitude;
            if (!Finite(distance) || distance > MaximumDistance * MaximumDistance) return -1;
            // The first inactive slot wins; otherwise the active slot farthest from the camera is
            // chosen, provided it is farther than the new event; if none is, target stays -1 and
            // the event is dropped even though its id is already recorded.
            int target = -1; float worst = distance;
            for (int i = 0; i < Capacity; i++)
            {
                if (!Slots[i].Active) { target = i; break; }
                float other = (Slots[i].Event.Position - camera).sqrMagnitude;
                if (other > worst) { worst = other; target = i; }
            }
            if (target < 0) return -1;
            Slots[target].Event = message; Slots[target].Started = now; Slots[target].Active = true;
            return target;
        }
        internal void Tick(float now)
        {
            for (int i = 0; i < Capacity; i++)
                if (Slots[i].Active && now - Slots[i].Started >=
                    ShockwaveProfile.For(Slots[i].Event.Action).Duration) Slots[i].Active = false;
            expired.Clear();
            foreach (KeyValuePair<Guid, float> entry in seen)
                if (now - entry.Value > 2f) expired.Add(entry.Key);
            foreach (Guid operation in expired) seen.Remove(operation);
        }
        /// <summary>
        /// Cancel keeps the seen ids, so cancelled events still count as duplicates; Clear resets
        /// both.
        /// </summary>
        internal void Cancel() { foreach (Slot slot in Slots) slot.Active = false; }
        internal void Clear() { Cancel(); seen.Clear(); expired.Clear(); }
    }
}
