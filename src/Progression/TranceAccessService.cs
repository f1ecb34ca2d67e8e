/*
 * Gates the trance: a locally owned, living, seated player outside teleports, cutscenes, dream
 * inventories and dream runs, with writable persistence, needs it unlocked or debug mode.
 */
using ElbeTec.Core;
using ElbeTec.Dreams;

namespace ElbeTec.Progression;
internal sealed class TranceAccessService(SorceryPersistence persistence,ModConfig config)
{
    internal bool IsTranceUnlocked(Player player) => persistence.IsTranceUnlocked(player);
    internal bool CanOpenTrance(Player player)
        => PlayerAuthority.IsLocalOwner(player) && PlayerAuthority.IsWorldReady && !player.IsDead()
           && !player.IsTeleporting() && !player.InCutscene() && player.IsSitting()
           && persistence.CanWrite(player) && !DreamCharacterContext.IsDreamInventory(player)
           && DreamRunManager.Current?.Active!=true && (config.DebugMode.Value || IsTranceUnlocked(player));

    internal bool UnlockTrance(Player player)
        => persistence.Update(player, value =>
        {
            if (value.TranceUnlocked) return false;
            value.TranceUnlocked = true;
            return true;
        });
}
