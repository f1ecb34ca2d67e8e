namespace ElbeTec.Dreams;

/// <summary>Vanilla environments only.</summary>
internal static class DreamInteriorProfile
{
    /// <summary>SunkenCrypt for sunken crypt rooms, Crypt for all other rooms; none for the arena.</summary>
    internal static string EnvironmentName(DreamFloorLayout layout) => layout.kind switch
    {
        DreamFloorKind.Arena => null,
        _ when DreamFloorPlanner.Definition(layout.rooms[0].room).theme != Room.Theme.SunkenCrypt =>
            "Crypt",
        _ => "SunkenCrypt"
    };
}
