using ElbeTec.Core;

namespace ElbeTec.Abilities.Telekinesis;

/// <summary>
/// Publishes the local player's telekinesis power and learned levels on the character ZDO, where
/// the host reads them to judge requests. Quick Throw power is published by QuickThrowService;
/// its learned level is published here.
/// </summary>
internal static class TelekinesisPowerState
{
    /// <summary>
    /// Writes and force-sends only when a published value differs, so unchanged calls add no
    /// traffic. Anyone but the live local owner is ignored.
    /// </summary>
    internal static void Publish(Player player)
    {
        if (!PlayerAuthority.IsLocalOwner(player)) return;
        ZDO zdo = player.GetComponent<ZNetView>().GetZDO();
        int power = AbilityBalanceRuntime.Power(player, "telekinesis", null);
        int learned = AbilityBalanceRuntime.LearnedLevel(player, "telekinesis", null);
        int quickLearned = AbilityBalanceRuntime.LearnedLevel(player, "telekinesis", "quickThrow");
        if (zdo.GetInt(SorceryZdoKeys.Telekinesis.Power, -1) == power &&
            zdo.GetInt(SorceryZdoKeys.Telekinesis.LearnedLevel, -1) == learned &&
            zdo.GetInt(SorceryZdoKeys.Telekinesis.QuickThrowLearnedLevel, -1) == quickLearned) return;
        zdo.Set(SorceryZdoKeys.Telekinesis.Power, power);
        zdo.Set(SorceryZdoKeys.Telekinesis.LearnedLevel, learned);
        zdo.Set(SorceryZdoKeys.Telekinesis.QuickThrowLearnedLevel, quickLearned);
        ZDOMan.instance?.ForceSendZDO(zdo.m_uid);
    }

    /// <summary>
    /// A power is valid from 0 up to the learned level. Not learned is -1, so nothing is valid
    /// then.
    /// </summary>
    internal static bool Valid(int power, int learned) => power >= 0 && power <= learned;

    internal static bool TryRead(ZDO character, out int power)
    {
        power = character != null ? character.GetInt(SorceryZdoKeys.Telekinesis.Power, -1) : -1;
        return character != null &&
            Valid(power, character.GetInt(SorceryZdoKeys.Telekinesis.LearnedLevel, -1));
    }
}
