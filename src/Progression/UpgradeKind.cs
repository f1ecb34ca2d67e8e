namespace ElbeTec.Progression;

/// <summary>
/// LevelProgressionRules range-tests this, so Capacity stays first and Modifier last.
/// </summary>
internal enum UpgradeKind
{
    Capacity,
    Regeneration,
    Ability,
    Modifier
}
