/*
 * Keeps one ConcentrationPool per local, awakened Player, loaded from the character's custom data
 * in a "1|" format. Unreadable saved data makes the state read-only: Get then returns null, so
 * that data is never overwritten. FixedUpdate regenerates the pool, and every 0.2 s it checks for
 * skill changes and publishes the values to the player's ZDO. Recalculate lets
 * RecalculateReservations reconfigure the pool, falling back to the defaults when it is unset.
 * Dream contexts swap in a temporary pool and restore the ordinary one on dispose. Harmony patches
 * save before Player.Save and rebuild state around Player.Load.
 */
namespace ElbeTec.Concentration;

using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using ElbeTec.Core;
using ElbeTec.Progression;
using UnityEngine;

/// <summary>Character-owned Concentration, lifecycle and bounded vanilla resource sync.</summary>
internal sealed class ConcentrationService : MonoBehaviour
{
    internal const string SaveKey = "torrorex.utilitysorcery.save.concentration";
    private static readonly int Rested = StringExtensionMethods.GetStableHashCode("Rested");
    private static readonly int Resting = StringExtensionMethods.GetStableHashCode("Resting");
    /// <summary>
    /// Weakly keyed, so an entry does not keep its Player alive.
    /// </summary>
    private readonly ConditionalWeakTable<Player, State> states = new();
    internal static ConcentrationService? Current { get; private set; }
    /// <summary>
    /// The defaults are a maximum of 20 and 1 per second of regeneration; both can be replaced.
    /// </summary>
    internal Func<Player, float> Maximum = _ => 20f;
    internal Func<Player, float> Regeneration = _ => 1f;
    private SorceryPersistence? persistence;
    private ManualLogSource? log;
    private float publishAfter;
    private bool recalculating;
    private State? ordinary;
    private Player? dreamPlayer;

    internal void Initialize(SorceryPersistence persistence, ManualLogSource log)
    {
        this.persistence = persistence;
        this.log = log;
        Current = this;
        persistence.Changed += Recalculate;
    }

    internal ConcentrationPool? Get(Player player)
    {
        // Returns null for players that are not locally owned or not awakened.
        if (!PlayerAuthority.IsLocalOwner(player) || !persistence!.IsAwakened(player)) return null;
        if (!states.TryGetValue(player, out State state))
        {
            state = new State { Writable = true };
            var value = 0f;
            // A missing key starts a writable pool at 0. A key that is present but unreadable
            // marks the state read-only, so Get returns null and Save cannot replace the stored
            // string.
            if (player.m_customData.TryGetValue(SaveKey, out var saved) && !TryRead(saved, out value))
            {
                state.Writable = false;
                log!.LogError("Cannot read Concentration; original character resource data preserved.");
            }
            state.Pool = new ConcentrationPool(state.Writable ? value : 0f);
            states.Add(player, state);
            // Configured with defaults and no reservation before Recalculate applies the real
            // values.
            state.Pool.Configure(Maximum(player), Regeneration(player), 0f);
            if (state.Writable) Recalculate(player);
        }
        return state.Writable ? state.Pool : null;
    }

    internal static bool TryRead(string? saved, out float value)
    {
        value = 0f;
        // Examples: "1|12.5" reads as 12.5; "12.5" and "1|-3" both fail and leave value at 0.
        return saved != null && saved.StartsWith("1|", StringComparison.Ordinal)
            && float.TryParse(saved[2..], NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            && ConcentrationPool.Valid(value);
    }
    internal static string Encode(float value)
    {
        if (!ConcentrationPool.Valid(value)) throw new ArgumentOutOfRangeException(nameof(value));
        // The "R" format with the invariant culture round-trips exactly through TryRead.
        return "1|" + value.ToString("R", CultureInfo.InvariantCulture);
    }
    internal float Amount(Player player) => Get(player)?.Current ?? 0f;
    internal bool CanSpend(Player player, float amount) => Get(player)?.CanSpend(amount) ?? false;
    internal bool TrySpend(Player player, float amount) => Get(player)?.TrySpend(amount) ?? false;
    internal void Refund(Player player, float amount) => Get(player)?.Refund(amount);
    internal IDisposable? BeginContinuous(Player player) => Get(player)?.BeginContinuous();

    internal Action<Player, ConcentrationPool>? RecalculateReservations;

    internal void Recalculate(Player player)
    {
        var pool = Get(player);
        // The flag blocks re-entry, so a Recalculate triggered from inside the reservation
        // callback is skipped.
        if (pool == null || recalculating) return;
        recalculating = true;
        try
        {
            RecalculateReservations?.Invoke(player, pool);
            // When a callback is set, it alone must call Configure.
            if (RecalculateReservations == null) pool.Configure(Maximum(player), Regeneration(player), 0f);
            Publish(player, pool);
        }
        finally { recalculating = false; }
    }

    private void FixedUpdate()
    {
        var player = Player.m_localPlayer;
        // No regeneration while the world is not ready, or the player is dead, teleporting or not
        // the local owner.
        if (!PlayerAuthority.IsWorldReady || !PlayerAuthority.IsLocalOwner(player) || player.IsDead() || player.IsTeleporting()) return;
        var pool = Get(player);
        if (pool == null) return;
        var se = player.GetSEMan();
        pool.Tick(Time.fixedDeltaTime, se.HaveStatusEffect(Rested), se.HaveStatusEffect(Resting));
        // Publishing is throttled to once per 0.2 s of fixed time.
        publishAfter -= Time.fixedDeltaTime;
        if (publishAfter <= 0f)
        {
            publishAfter = 0.2f;
            states.TryGetValue(player, out var state);
            var shift = Abilities.AbilityBalanceRuntime.Skill(player, "shift");
            var telekinesis = Abilities.AbilityBalanceRuntime.Skill(player, "telekinesis");
            // Skill fields start at -1, so the first publish always triggers a Recalculate.
            if (state!.ShiftSkill != shift || state.TelekinesisSkill != telekinesis)
            {
                state.ShiftSkill = shift;
                state.TelekinesisSkill = telekinesis;
                Recalculate(player);
            }
            Publish(player, pool);
        }
    }

    /// <summary>
    /// Writes current, maximum and reserved to the player's ZDO under fixed keys.
    /// </summary>
    private static void Publish(Player player, ConcentrationPool pool)
    {
        var zdo = player.GetComponent<ZNetView>().GetZDO();
        zdo.Set("torrorex.utilitysorcery.zdo.concentration.current", pool.Current);
        zdo.Set("torrorex.utilitysorcery.zdo.concentration.maximum", pool.Maximum);
        zdo.Set("torrorex.utilitysorcery.zdo.concentration.reserved", pool.Reserved);
    }

    internal void Save(Player player)
    {
        persistence?.FlushMigration(player);
        // During a dream, the ordinary pool is saved, so the dream amount is never persisted.
        var pool = dreamPlayer == player ? ordinary?.Pool : Get(player);
        if (pool != null) player.m_customData[SaveKey] = Encode(pool.Current);
    }

    internal IDisposable BeginDream(Player player, float current)
    {
        // Only one dream at a time, and a read-only ordinary state is refused. The existing entry
        // is removed before adding, because ConditionalWeakTable.Add throws on an existing key; if
        // Recalculate fails, the ordinary state is put back and the exception rethrown.
        if (dreamPlayer != null) throw new InvalidOperationException("Concentration dream context already active.");
        Get(player);
        states.TryGetValue(player, out ordinary);
        if (ordinary != null && !ordinary.Writable) throw new InvalidOperationException("Ordinary Concentration data cannot be safely suspended.");
        dreamPlayer = player;
        states.Remove(player);
        states.Add(player, new State { Writable = true, Pool = new ConcentrationPool(current) });
        try { Recalculate(player); } catch { states.Remove(player); if (ordinary != null) states.Add(player, ordinary); ordinary = null; dreamPlayer = null; throw; }
        return new DreamResource(this, player);
    }

    internal void Forget(Player player) => states.Remove(player);

    private void OnDestroy()
    {
        // Saves the local player's value when the component is destroyed, then unsubscribes.
        Save(Player.m_localPlayer);
        if (persistence != null) persistence.Changed -= Recalculate;
        if (Current == this) Current = null;
    }

    private sealed class State
    {
        internal ConcentrationPool? Pool;
        internal bool Writable;
        internal float ShiftSkill = -1f;
        internal float TelekinesisSkill = -1f;
    }

    /// <summary>
    /// Disposing restores the ordinary state; if there was none, the next Get reloads from custom
    /// data. A second Dispose does nothing.
    /// </summary>
    private sealed class DreamResource : IDisposable
    {
        private ConcentrationService? service;
        private readonly Player player;
        internal DreamResource(ConcentrationService service, Player player) { this.service = service; this.player = player; }
        public void Dispose()
        {
            if (service == null) return;
            service.states.Remove(player);
            if (service.ordinary != null) service.states.Add(player, service.ordinary);
            service.ordinary = null;
            service.dreamPlayer = null;
            service.Recalculate(player);
            service = null;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Save))]
    private static class CharacterSave
    {
        private static void Prefix(Player __instance) => Current?.Save(__instance);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    private static class CharacterLoad
    {
        /// <summary>
        /// Stashes the current state and forgets it, so Get reloads from the data Load brings in.
        /// Postfix recalculates after the load. If Load throws, Finalizer restores the stashed
        /// state and returns the exception so it still propagates.
        /// </summary>
        private static void Prefix(Player __instance, out State? __state)
        {
            __state = null;
            if (Current == null) return;
            Current.states.TryGetValue(__instance, out __state);
            Current.Forget(__instance);
        }
        private static void Postfix(Player __instance) => Current?.Recalculate(__instance);
        private static Exception? Finalizer(Player __instance, State? __state, Exception? __exception)
        {
            if (__exception != null && Current != null)
            {
                Current.Forget(__instance);
                if (__state != null) Current.states.Add(__instance, __state);
            }
            return __exception;
        }
    }
}
