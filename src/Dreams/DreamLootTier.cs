/*
 * Data-contract loot tiers, each covering a floor range with a list of loot items from which the
 * enabled items of a category are listed or drawn by weight. DreamUpgradeTier pairs a technology
 * value with item names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace ElbeTec.Dreams
{
  [DataContract]
  // Loot pools for a range of floors.
  internal sealed class DreamLootTier
  {
    [DataMember(IsRequired = true)] public string id;
    [DataMember(IsRequired = true)] public string biome;
    [DataMember(IsRequired = true)] public int level;
    [DataMember(IsRequired = true)] public int firstFloor;
    [DataMember(IsRequired = true)] public int lastFloor;
    [DataMember(IsRequired = true)] public List<DreamLootItem> items;

    internal string[] food => Items(DreamLootCategory.Food);
    internal string[] weapons => Items(DreamLootCategory.Weapon);
    internal string[] equipment => Items(DreamLootCategory.Equipment);
    internal IEnumerable<DreamLootItem> Enabled(DreamLootCategory category)
    {
      return items.Where(i => !i.disabled && i.Category == category);
    }
    internal string[] Items(DreamLootCategory category) => Enabled(category)
        .Select(i => i.prefab).ToArray();
    // Deterministic weighted draw with an optional exclusion set.
    internal DreamLootItem Pick(DreamLootCategory category, DreamRandom random,
        ISet<string> excluded = null)
    {
      // Sorting by prefab ordinally makes the draw independent of list order, so the same random
      // state picks the same item.
      DreamLootItem[] pool = Enabled(category)
          .Where(i => excluded == null || !excluded.Contains(i.prefab))
          .OrderBy(i => i.prefab, StringComparer.Ordinal)
          .ToArray();
      if (pool.Length == 0)
        throw new InvalidDataException("Empty dream loot category: " + id + "/" + category);
      // With weights 1 and 3 the total is 4; if Next returns 2, subtracting 1 leaves 1 and
      // subtracting 3 leaves -2, so the second item is picked.
      int total = pool.Sum(i => i.weight);
      int pick = random.Next(total);
      foreach (DreamLootItem item in pool)
      {
        pick -= item.weight;
        if (pick < 0) return item;
      }
      throw new InvalidOperationException("Dream loot weight overflow.");
    }
  }

  [DataContract]
  internal sealed class DreamUpgradeTier
  {
    [DataMember] public int technology;
    [DataMember] public string[] items;
  }
}
