namespace ElbeTec.Dreams
{
    /// <summary>
    /// Maps a dream floor to an environment name. Null means no layout; an empty string means
    /// silence.
    /// </summary>
    internal static class DreamAmbientProfile
    {
        /// <summary>
        /// Picks the native environment for a dream floor. Arenas without
        /// their own environment stay silent.
        /// </summary>
        internal static string EnvironmentName(DreamFloorLayout layout)
        {
            if (layout == null)
            {
                return null;
            }
            if (layout.kind == DreamFloorKind.Arena)
            {
                return layout.arena?.preset == "misty-meadow" ? "Misty" : "";
            }
            return DreamInteriorProfile.EnvironmentName(layout);
        }

        internal static string EventList(string profile)
        {
            // Only these two profiles have event lists named after them.
            return profile == "Crypt" || profile == "SunkenCrypt" ? profile : "";
        }
    }
}
