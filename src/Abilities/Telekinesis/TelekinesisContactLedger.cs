/*
 * Decides whether a collision contact counts as a new hit on a target. Each pair key maps to one
 * target and keeps a count of enters, and each target keeps how many pairs are open and when it
 * last fully separated. An enter counts as new only when the target had no open pairs and the
 * separation interval has passed. Deferred pairs hold back their enters until EnterDeferred
 * replays them, and Exit removes deferred enters before it touches open ones.
 */
using System.Collections.Generic;
namespace ElbeTec.Abilities.Telekinesis;

public sealed class TelekinesisContactLedger
{
    private readonly Dictionary<int, Contact> targets = new Dictionary<int, Contact>();
    /// <summary>
    /// pairs maps a pair to its target, and pairCounts counts how many enters that pair has
    /// received, so repeated enters need an equal number of exits before the pair closes.
    /// </summary>
    private readonly Dictionary<long, int> pairs = new Dictionary<long, int>();
    private readonly Dictionary<long, int> pairCounts = new Dictionary<long, int>();
    private readonly Dictionary<long, int> deferred = new Dictionary<long, int>();

    private sealed class Contact { internal int Count; internal float SeparatedAt = float.NegativeInfinity; }

    /// <summary>
    /// Returns true only for a pair's first deferral; later deferrals just raise its count.
    /// </summary>
    public bool Defer(long pair)
    {
        bool first = !deferred.TryGetValue(pair, out int wasDeferred);
        deferred[pair] = wasDeferred + 1;
        return first;
    }
    public bool IsDeferred(long pair) => deferred.ContainsKey(pair);
    /// <summary>
    /// The first replayed enter decides the result, and the remaining count − 1 enters only raise
    /// pairCounts, so later exits stay balanced.
    /// </summary>
    public bool EnterDeferred(int target, long pair, float now, float separationInterval)
    {
        if (!deferred.TryGetValue(pair, out int count)) return false;
        deferred.Remove(pair);
        bool first = Enter(target, pair, now, separationInterval);
        for (int i = 1; i < count; i++) Enter(target, pair, now, separationInterval);
        return first;
    }

    public bool Enter(int target, long pair, float now, float separationInterval)
    {
        if (pairs.ContainsKey(pair)) { pairCounts[pair]++; return false; }
        if (!targets.TryGetValue(target, out Contact contact)) targets.Add(target, contact = new Contact());
        pairs.Add(pair, target);
        pairCounts.Add(pair, 1);
        // SeparatedAt starts at negative infinity, so a target's first contact always passes; for
        // example, after separating at 1.0, an enter at 1.2 with interval 0.25 does not count.
        bool first = contact.Count == 0 && now - contact.SeparatedAt >= separationInterval;
        contact.Count++;
        return first;
    }

    /// <summary>
    /// An exit on a deferred pair only lowers its deferred count; an exit for a pair that is not
    /// known does nothing.
    /// </summary>
    public void Exit(long pair, float now)
    {
        if (deferred.TryGetValue(pair, out int count))
        {
            if (count > 1) deferred[pair] = count - 1; else deferred.Remove(pair);
            return;
        }
        if (!pairs.TryGetValue(pair, out int target)) return;
        if (--pairCounts[pair] > 0) return;
        pairCounts.Remove(pair); pairs.Remove(pair);
        Contact contact = targets[target];
        if (--contact.Count == 0) contact.SeparatedAt = now;
    }
}
