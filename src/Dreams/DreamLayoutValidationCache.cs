/*
 * Remembers up to 64 content strings that passed validation and evicts the oldest-inserted one
 * when the limit is exceeded.
 */
using System.Collections.Generic;

namespace ElbeTec.Dreams
{
  // Successful validations only, keyed by content.
  internal static class DreamLayoutValidationCache
  {
    // Bounds memoization.
    internal const int Capacity = 64;
    static readonly HashSet<string> valid = new();
    static readonly Queue<string> order = new();
    internal static int Count => valid.Count;
    internal static bool Contains(string content) => valid.Contains(content);
    internal static void Remember(string content)
    {
      // Remembering a string again does not refresh its place, so eviction goes by first
      // insertion, not by last use.
      if (!valid.Add(content)) return;
      order.Enqueue(content);
      if (order.Count > Capacity) valid.Remove(order.Dequeue());
    }
    internal static void Clear() { valid.Clear(); order.Clear(); }
  }
}
