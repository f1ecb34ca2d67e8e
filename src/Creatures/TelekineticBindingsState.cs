/*
 * Keeps one player's slow leases keyed by bear and cast and reduces them to a single speed factor.
 * The strongest unexpired lease wins; leases do not stack. Expired leases stay in the dictionary
 * until removed, but Contains, Factor and HasVfx ignore them by comparing against Until.
 */
using System;
using System.Collections.Generic;

namespace ElbeTec.Creatures;

internal readonly struct BindingId : IEquatable<BindingId>
{
    internal readonly ZDOID Bear;
    internal readonly long Cast;
    internal BindingId(ZDOID bear,long cast) { Bear = bear; Cast = cast; }
    public bool Equals(BindingId other)=>Bear==other.Bear&&Cast==other.Cast;
    public override bool Equals(object other)=>other is BindingId id&&Equals(id);
    public override int GetHashCode()=>Bear.GetHashCode()*397^Cast.GetHashCode();
}

internal sealed class TelekineticBindingsState
{
    private readonly Dictionary<BindingId, Lease> leases = new();
    internal bool Set(BindingId id, float percent, double until, bool vfx, double now)
    {
        // Rejects non-positive cast ids, percentages outside the range above 0 up to 99, and
        // deadlines that are non-finite, already past, or more than 40 seconds ahead. A valid Set
        // replaces any earlier lease for the same id.
        if (id.Cast <= 0 || !StoneRingRules.Finite(percent) || percent <= 0 || percent > 99 || double.IsNaN(until) ||
            double.IsInfinity(until) || until <= now || until - now > StoneRingRules.MaxPresentationAge)
            return false;
        leases[id] = new Lease(percent, until, vfx);
        return true;
    }
    internal bool Contains(BindingId id, double now)=>leases.TryGetValue(id, out Lease lease)&&now<lease.Until;
    internal void Remove(BindingId id)=>leases.Remove(id);
    internal void Clear()=>leases.Clear();
    internal float Factor(double now)
    {
        float strongest = 0;
        foreach (Lease lease in leases.Values) if (now < lease.Until) strongest = Math.Max(strongest, lease.Percent);
        // For example, leases of 30 and 50 percent give 1 - 0.5 = 0.5, and no active lease gives
        // 1.
        return 1 - strongest / 100f;
    }
    internal bool HasVfx(double now){foreach(Lease lease in leases.Values) if(now<lease.Until&&lease.Vfx)return true; return false;}
    /// <summary>
    /// Launched rings last until Launch + Lifetime. Earlier rings get Began + 5 + at least 6
    /// seconds, so CastTime 3 gives Began + 11 and CastTime 5 gives Began + 12.
    /// </summary>
    internal static double Deadline(StoneRingState ring)=>ring.Phase==2?ring.Launch+ring.Lifetime:ring.Began+5+Math.Max(6,ring.CastTime+2);
    private readonly struct Lease
    {
        internal readonly float Percent; internal readonly double Until; internal readonly bool Vfx;
        internal Lease(float percent,double until,bool vfx){Percent=percent;Until=until;Vfx=vfx;}
    }
}
