/*
 * Mirrors the local player's awakened and mark-visible flags from SorceryPersistence onto the
 * player's networked ZDO, so any client can read them through the static IsPublished helpers.
 * Whenever persistence reports a change, it republishes the flags and refreshes concentration and
 * the mark visual. A per-player loading set suppresses publishing and recalculation between
 * BeginLoad and EndLoad, so partly loaded data is never pushed out; a successful EndLoad then
 * recalculates once. The constructor registers the instance as Current and subscribes to Changed,
 * and Dispose undoes both.
 */
using System;
using System.Collections.Generic;
using ElbeTec.Concentration;
using ElbeTec.Core;
using ElbeTec.Equipment;

namespace ElbeTec.Progression;

internal sealed class SorceryAwakeningService : IDisposable {
    private readonly SorceryPersistence persistence;
    private readonly HashSet<Player> loading = [];

    internal static SorceryAwakeningService Current { get; private set; }

    internal SorceryAwakeningService(SorceryPersistence persistence) {
        this.persistence = persistence;
        Current = this;
        persistence.Changed += Recalculate;
    }

    internal bool IsAwakened(Player player) => persistence.IsAwakened(player);
    internal bool IsMarkVisible(Player player) => persistence.IsMarkVisible(player);

    internal bool SetMarkVisible(Player player, bool visible) => persistence.Update(
        player, data => SorceryProgression.SetMarkVisible(data, visible));

    internal static bool IsPublishedAwakened(ZDO character) => character != null &&
        character.GetBool("torrorex.utilitysorcery.zdo.sorcerers_mark.awakened", false);

    /// <summary>
    /// A missing visible key reads as true, but a character that is not published as awakened
    /// always reads as not visible.
    /// </summary>
    internal static bool IsPublishedVisible(ZDO character) =>
        IsPublishedAwakened(character) && character.GetBool("torrorex.utilitysorcery.zdo.sorcerers_mark.visible", true);

    internal void Publish(Player player) {
        if (!PlayerAuthority.IsLocalOwner(player) || loading.Contains(player)) return;
        ZDO zdo = player.GetComponent<ZNetView>().GetZDO();
        bool awakened = IsAwakened(player), visible = IsMarkVisible(player);
        // Each flag is written only when it differs from the ZDO's current value, read with the
        // same defaults as the IsPublished helpers, so repeated recalculations leave unchanged
        // values alone.
        if (zdo.GetBool("torrorex.utilitysorcery.zdo.sorcerers_mark.awakened", false) != awakened)
            zdo.Set("torrorex.utilitysorcery.zdo.sorcerers_mark.awakened", awakened);
        if (zdo.GetBool("torrorex.utilitysorcery.zdo.sorcerers_mark.visible", true) != visible)
            zdo.Set("torrorex.utilitysorcery.zdo.sorcerers_mark.visible", visible);
    }

    internal void BeginLoad(Player player) => loading.Add(player);
    internal void EndLoad(Player player, bool success) {
        loading.Remove(player); if (success) Recalculate(player);
    }

    internal void Recalculate(Player player) {
        if (!PlayerAuthority.IsLocalOwner(player) || loading.Contains(player)) return;
        Publish(player);
        ConcentrationService.Current?.Recalculate(player);
        player.GetComponent<SorcerersMarkVisualController>()?.Refresh();
    }

    public void Dispose() {
        persistence.Changed -= Recalculate;
        if (Current == this) Current = null;
        loading.Clear();
        // loading is cleared before this final Recalculate for the local player, so the loading
        // check cannot skip it.
        Recalculate(Player.m_localPlayer);
    }
}
