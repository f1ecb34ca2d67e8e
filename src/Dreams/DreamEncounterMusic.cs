/*
 * Maps each encounter kind to its music asset. Merchant and craftsman share one clip id, and the
 * campfire uses a bundled audio file path. Assets lists the distinct assets other than that file,
 * and Asset returns null for a kind with no entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeTec.Dreams
{
    internal static class DreamEncounterMusic
    {
        internal const string HaldorClipId = "bcbb47abc5cf48036909bff5c2eac5f8";
        internal const string CampfireFile = "Audio/dream_campfire_harp.wav";

        private static readonly Dictionary<DreamEncounterKind, string> Tracks =
            new Dictionary<DreamEncounterKind, string>
            {
                { DreamEncounterKind.Merchant, HaldorClipId },
                { DreamEncounterKind.Craftsman, HaldorClipId },
                { DreamEncounterKind.Campfire, CampfireFile }
            };

        /// <summary>
        /// Leaves out the campfire file path, so only clip ids are listed, each one once.
        /// </summary>
        internal static IEnumerable<string> Assets =>
            Tracks.Values.Where(asset => asset != CampfireFile)
                .Distinct(StringComparer.Ordinal);

        internal static string Asset(DreamEncounterKind kind)
        {
            string asset;
            return Tracks.TryGetValue(kind, out asset) ? asset : null;
        }
    }
}
