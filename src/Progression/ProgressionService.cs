/*
 * Checks debug permissions, validates debug progression operations and applies them to the
 * player's sorcery data through persistence.Update. RequestDebug hands an operation to
 * ProgressionDebugNetwork, which ends in CompleteDebug. CompleteDebug applies the operation only
 * if it was authorized and is still allowed, then raises DebugCompleted with the result. The
 * unlock, revoke and slot helpers call Apply directly. AssignSlot and SetModifier write slot and
 * parameter state under their own checks.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using Jotunn.Managers;
using ElbeTec.Abilities;
using ElbeTec.Core;

namespace ElbeTec.Progression;

internal sealed class ProgressionService
{
    private readonly SorceryPersistence persistence; private readonly AbilityRegistry registry; private readonly ModConfig config;
    internal ProgressionDebugNetwork? DebugNetwork;
    internal event Action<Player, bool>? DebugCompleted;
    internal ProgressionService(SorceryPersistence persistence, AbilityRegistry registry, ModConfig config)
    { this.persistence = persistence; this.registry = registry; this.config = config; }

    /// <summary>
    /// Debugging needs debug mode, a locally owned player in a ready world, server or admin status,
    /// and writable persistence.
    /// </summary>
    internal bool CanDebug(Player? player) => config.DebugMode.Value && PlayerAuthority.IsLocalOwner(player)
        && PlayerAuthority.IsWorldReady && ZNet.instance && (ZNet.instance.IsServer() || SynchronizationManager.Instance.PlayerIsAdmin) && persistence.CanWrite(player);

    internal bool ValidOperation(DebugProgressionOperation operation, string? abilityId, string? modifierId)
    {
        // Slot operations take no ids, and ability operations need a registered ability and no
        // modifier. Modifier operations need a modifier id among that ability's parameters, and
        // any other operation is rejected.
        if (operation is DebugProgressionOperation.AddSlot or DebugProgressionOperation.RemoveSlot)
            return string.IsNullOrEmpty(abilityId) && string.IsNullOrEmpty(modifierId);
        if (!registry.TryGet(abilityId!, out var definition)) return false;
        if (operation is DebugProgressionOperation.UnlockAbility or DebugProgressionOperation.RevokeAbility)
            return string.IsNullOrEmpty(modifierId);
        if (operation is not (DebugProgressionOperation.UnlockModifier or DebugProgressionOperation.RevokeModifier)) return false;
        foreach (var parameter in definition.Definition.Parameters) if (parameter.Id == modifierId) return true;
        return false;
    }

    /// <summary>
    /// The empty-string defaults let slot operations pass ValidOperation.
    /// </summary>
    internal bool RequestDebug(Player player, DebugProgressionOperation operation, string? abilityId = "", string? modifierId = "") =>
        CanDebug(player) && ValidOperation(operation, abilityId, modifierId) && DebugNetwork && DebugNetwork!.Request(player, operation, abilityId, modifierId);

    internal void CompleteDebug(Player player, DebugProgressionOperation operation, string? abilityId, string? modifierId, bool authorized)
    {
        // DebugCompleted also fires on failure, with success false.
        var success = authorized && CanDebug(player) && Apply(player, operation, abilityId, modifierId);
        DebugCompleted?.Invoke(player, success);
    }

    private bool Apply(Player player, DebugProgressionOperation operation, string? abilityId, string? modifierId)
    {
        // Validation is repeated here because the helper methods below reach Apply without going
        // through RequestDebug.
        if (!ValidOperation(operation, abilityId, modifierId)) return false;
        // UnlockAbility proceeds only when the ability is not yet learned. The assignment
        // (data.initiated = true) evaluates to true, and Max(1, ...) is at least 1, so both steps
        // always pass. Both are written before Learn runs.
        return persistence.Update(player, data => operation switch
        {
            DebugProgressionOperation.UnlockAbility =>
                SorceryProgression.FindAbility(data, abilityId!) == null && (data.initiated = true) &&
                (data.highestUnlockedMarkTier = Math.Max(1, data.highestUnlockedMarkTier)) >= 0 && SorceryProgression.Learn(data, abilityId!),
            DebugProgressionOperation.RevokeAbility => SorceryProgression.Revoke(data, abilityId!),
            DebugProgressionOperation.UnlockModifier => SorceryProgression.LearnModifier(data, abilityId!, modifierId!),
            DebugProgressionOperation.RevokeModifier => SorceryProgression.RevokeModifier(data, abilityId!, modifierId!),
            DebugProgressionOperation.AddSlot => SorceryProgression.AddSlot(data),
            DebugProgressionOperation.RemoveSlot => SorceryProgression.RemoveSlot(data),
            _ => false,
        });
    }

    internal bool UnlockAbility(Player player, string id) => Apply(player, DebugProgressionOperation.UnlockAbility, id, "");

    internal bool RevokeAbility(Player player, string id) => Apply(player, DebugProgressionOperation.RevokeAbility, id, "");

    internal bool UnlockModifier(Player player, string abilityId, string id) => Apply(player, DebugProgressionOperation.UnlockModifier, abilityId, id);

    internal bool RevokeModifier(Player player, string abilityId, string id) => Apply(player, DebugProgressionOperation.RevokeModifier, abilityId, id);

    internal bool AddAbilitySlot(Player player) => Apply(player, DebugProgressionOperation.AddSlot, "", "");

    internal bool RemoveAbilitySlot(Player player) => Apply(player, DebugProgressionOperation.RemoveSlot, "", "");

    /// <summary>
    /// A null ability id skips the registry check and is passed to Assign unchanged.
    /// </summary>
    internal bool AssignSlot(Player player, int slotId, string? abilityId) =>
        PlayerAuthority.IsLocalOwner(player) && persistence.CanWrite(player) && (abilityId == null || registry.TryGet(abilityId, out _)) &&
        persistence.Update(player, data => SorceryProgression.Assign(data, slotId, abilityId));

    /// <summary>
    /// ValidOperation with UnlockModifier only checks here that the ability is registered and that
    /// the modifier is one of its parameters.
    /// </summary>
    internal bool SetModifier(Player player, string abilityId, string id, bool enabled) =>
        ValidOperation(DebugProgressionOperation.UnlockModifier, abilityId, id) &&
        persistence.Update(player, data => SorceryProgression.SetParameter(data, abilityId, id, enabled));
}
