using ElbeTec.Abilities.Telekinesis;
using ElbeTec.Progression;
using ElbeTec.Skills;

namespace ElbeTec.Abilities;

/// <summary>
/// AbilityBalance for a player: the player's saved power and native skill. Before Initialize
/// and after Shutdown every power is 0, every skill 0 and nothing is learned.
/// </summary>
internal static class AbilityBalanceRuntime
{
    private static SorceryPersistence persistence;
    private static SkillService skills;

    internal static void Initialize(SorceryPersistence progression, SkillService skillService)
    {
        persistence = progression;
        skills = skillService;
    }

    internal static void Shutdown()
    {
        persistence = null;
        skills = null;
    }

    internal static int Power(Player player, string ability, string modifier = null) =>
        persistence?.Power(player, ability, modifier) ?? 0;

    /// <summary>
    /// -1 means not learned, not owned or unreadable.
    /// </summary>
    internal static int LearnedLevel(Player player, string ability, string modifier = null) =>
        persistence?.LearnedLevel(player, ability, modifier) ?? -1;

    internal static float Skill(Player player, string ability) => skills?.GetLevel(player, ability) ?? 0f;

    /// <summary>
    /// The base throw power comes from the Telekinesis config while the network manager runs.
    /// </summary>
    internal static AbilityValues Get(Player player, string ability, string modifier = null)
    {
        TelekinesisNetworkManager network = TelekinesisNetworkManager.Current;
        return AbilityBalance.Calculate(ability, modifier, Power(player, ability, modifier), Skill(player, ability),
            network ? network.Config.BaseThrowPower.Value : 18f);
    }

    internal static AbilityValues Offensive(Player player) =>
        AbilityBalance.Offensive(Power(player, "shift"), Power(player, "shift", "offensiveShift"), Skill(player, "shift"));
}
