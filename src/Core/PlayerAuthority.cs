namespace ElbeTec.Core;

/// <summary>
/// Central guards for actions that mutate player state.
/// </summary>
internal static class PlayerAuthority
{
    /// <summary>
    /// True only for the local player's valid owning ZNetView.
    /// </summary>
    internal static bool IsLocalOwner(Player player) =>
        player && player == Player.m_localPlayer
        && player.GetComponent<ZNetView>() is { } netView
        && netView && netView.IsValid() && netView.IsOwner();

    /// <summary>
    /// True only when no world transition or shutdown is active.
    /// </summary>
    internal static bool IsWorldReady =>
        Game.instance && !Game.instance.WaitingForRespawn() && !Game.instance.IsShuttingDown();
}
