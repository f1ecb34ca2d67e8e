/*
 * Loads JSON catalogs, letting a file in an external directory override the embedded resource. It
 * also checks that content names real game prefabs and supplies a seeded generator for repeatable
 * placement.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using UnityEngine;

namespace ElbeTec.Dreams
{
    /// <summary>Loads dream content from an optional external data directory,
    /// falling back to embedded JSON.</summary>
    internal static class DreamConfiguration
    {
        internal static string DirectoryPath;

        /// <summary>
        /// Throws on the first enemy prefab that lacks Character, MonsterAI or CharacterDrop, or
        /// item prefab that lacks ItemDrop. The fragment item is checked for every content.
        /// </summary>
        internal static void ValidateResources(DreamFloorContent content)
        {
            DreamLootCatalog.Current.PrepareResources();
            var spawnIds = (content?.enemies ?? new()).Select(e => e.prefab).Distinct();
            foreach (var id in spawnIds)
            {
                var prefab = ZNetScene.instance.GetPrefab(id);
                if (!prefab || !prefab.GetComponent<Character>() ||
                    !prefab.GetComponent<MonsterAI>() || !prefab.GetComponent<CharacterDrop>())
                    throw new InvalidDataException("Configured dream creature is unavailable: " + id);
            }
            var itemIds = DreamFloorContent.AllFinds(content).Select(f => f.prefab)
                .Concat((content?.encounter?.offers ?? new()).Select(o => o.prefab))
                .Append("TorrorexUS_DreamFragment").Distinct();
            foreach (var id in itemIds)
            {
                var prefab = ObjectDB.instance.GetItemPrefab(id);
                if (!prefab || !prefab.GetComponent<ItemDrop>())
                    throw new InvalidDataException("Configured dream item is unavailable: " + id);
            }
        }

        /// <summary>
        /// The embedded resource must exist even when the external file is used. The result is
        /// passed to validate before it is returned.
        /// </summary>
        internal static T Read<T>(string file, string resource, Action<T> validate)
        {
            using var embedded = typeof(DreamConfiguration).Assembly
                    .GetManifestResourceStream(resource) ??
                throw new InvalidDataException("Dream configuration missing: " + resource);
            var path = DirectoryPath == null ? null : Path.Combine(DirectoryPath, file);
            using var source = path != null && File.Exists(path) ? File.OpenRead(path) : embedded;
            var value = (T)new DataContractJsonSerializer(typeof(T)).ReadObject(source);
            validate(value);
            return value;
        }
    }

    /// <summary>
    /// Deterministic 64-bit generator: equal seeds yield equal sequences, which Start relies on for
    /// repeatable wave placement.
    /// </summary>
    internal sealed class DreamRandom
    {
        ulong state;
        internal DreamRandom(ulong seed) { state = seed; }

        internal ulong Next64()
        {
            ulong z = state += 0x9E3779B97F4A7C15;
            z = (z ^ z >> 30) * 0xBF58476D1CE4E5B9;
            z = (z ^ z >> 27) * 0x94D049BB133111EB;
            return z ^ z >> 31;
        }

        internal int Next(int count)
        {
            if (count <= 0) throw new ArgumentOutOfRangeException(nameof(count));
            var unsigned = (uint)count;
            // Rejection sampling removes modulo bias. floor is 2^32 mod count, and dropping
            // samples below it leaves a multiple of count values. For count 3, floor is 1 and only
            // sample 0 is redrawn.
            var floor = (0u - unsigned) % unsigned;
            uint sample;
            do { sample = (uint)(Next64() >> 32); }
            while (sample < floor);
            return (int)(sample % unsigned);
        }
    }

    internal sealed class DreamRegionUnavailableException : InvalidOperationException
    {
        internal DreamRegionUnavailableException() : base(
            "No free dream region remains in the safe world grid; capacity=" +
            DreamRegionAllocator.Capacity) { }
    }
}
