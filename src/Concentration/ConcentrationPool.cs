/*
 * Holds a Concentration amount capped at Maximum minus Reserved, with spending, refunds and
 * rest-scaled regeneration. Valid rejects NaN, infinite and negative inputs. Regeneration pauses
 * while any handle from BeginContinuous remains undisposed.
 */
namespace ElbeTec.Concentration;

using System;

/// <summary>Pure Concentration arithmetic and continuous-use lifecycle.</summary>
internal sealed class ConcentrationPool
{
    private int continuousUsers;
    internal float Current { get; private set; }
    internal float Maximum { get; private set; }
    internal float Reserved { get; private set; }
    internal float AvailableMaximum => Maximum - Reserved;
    internal float BaseRegen { get; private set; }

    internal ConcentrationPool(float current = 0f)
    {
        if (!Valid(current)) throw new ArgumentOutOfRangeException(nameof(current));
        Current = current;
    }

    internal static bool Valid(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f;

    internal void Configure(float maximum, float regen, float reserved)
    {
        // All three values are checked, but the exception names maximum even when regen or
        // reserved is the bad one.
        if (!Valid(maximum) || !Valid(regen) || !Valid(reserved)) throw new ArgumentOutOfRangeException(nameof(maximum));
        Maximum = maximum;
        BaseRegen = regen;
        // Reserved is capped at the maximum: maximum 20 with reserved 25 gives reserved 20 and
        // available 0, so Current drops to 0.
        Reserved = Math.Min(maximum, reserved);
        Current = Math.Min(Current, AvailableMaximum);
    }

    /// <summary>
    /// Invalid amounts make CanSpend and TrySpend return false rather than throw.
    /// </summary>
    internal bool CanSpend(float amount) => Valid(amount) && Current >= amount;

    internal bool TrySpend(float amount)
    {
        if (!CanSpend(amount)) return false;
        Current -= amount;
        return true;
    }

    internal void Refund(float amount)
    {
        if (!Valid(amount)) throw new ArgumentOutOfRangeException(nameof(amount));
        // Adds in double precision, then caps at the available maximum.
        Current = (float)Math.Min(AvailableMaximum, (double)Current + amount);
    }

    /// <summary>
    /// Resting outranks rested: triple regeneration versus double.
    /// </summary>
    internal static int RestMultiplier(bool rested, bool resting) => resting ? 3 : rested ? 2 : 1;

    internal void Tick(float seconds, bool rested, bool resting)
    {
        if (!Valid(seconds)) throw new ArgumentOutOfRangeException(nameof(seconds));
        if (continuousUsers > 0) return;
        // Example: regen 1, rested, 0.02 s step adds 0.04, capped at AvailableMaximum.
        Current = (float)Math.Min(AvailableMaximum, Current + (double)BaseRegen * RestMultiplier(rested, resting) * seconds);
    }

    internal IDisposable BeginContinuous() => new ContinuousUse(this);

    private sealed class ContinuousUse : IDisposable
    {
        private ConcentrationPool? pool;
        internal ContinuousUse(ConcentrationPool pool) { this.pool = pool; pool.continuousUsers++; }
        public void Dispose()
        {
            // Each handle decrements the counter at most once, so disposing twice cannot unbalance
            // it.
            if (pool == null) return;
            pool.continuousUsers--;
            pool = null;
        }
    }
}
