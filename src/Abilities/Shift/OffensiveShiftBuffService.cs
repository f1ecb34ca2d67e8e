/*
 * Registers the Offensive Shift status effect with Jotunn and grants or refreshes it on the local
 * player after a successful rear teleport. The constructor publishes the instance through Current
 * and subscribes Register to the vanilla-prefab event. Grant does nothing until registration has
 * succeeded. Dispose unsubscribes, clears Current only if it still points here, and strips the
 * effect from the local player.
 */
using System;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ElbeTec.Abilities.Shift
{
    internal sealed class OffensiveShiftBuffService : IDisposable
    {
        internal static readonly int EffectHash = "TorrorexUS_SE_OffensiveShift".GetStableHashCode();
        private readonly OffensiveShiftConfig config;
        private readonly Func<Sprite> icon;
        private readonly ManualLogSource log;
        /// <summary>
        /// Set only after ItemManager accepts the effect; while it is false, a later raising of the
        /// prefab event runs registration again.
        /// </summary>
        private bool registered;

        internal OffensiveShiftConfig Config => config;
        internal static OffensiveShiftBuffService Current { get; private set; }

        internal OffensiveShiftBuffService(OffensiveShiftConfig config, Func<Sprite> icon, ManualLogSource log)
        {
            this.config = config;
            this.icon = icon;
            this.log = log;
            Current = this;
            // Assets are not present synchronously during Initialize. This event is
            // also raised for the Jotunn patch reset, so register exactly once and
            // only after the status-effect component types have been captured.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        private void Register()
        {
            if (registered)
            {
                return;
            }
            // Failures, including the rejection thrown below, are logged rather than propagated,
            // which leaves registered false.
            try
            {
                var effect = ScriptableObject.CreateInstance<OffensiveShiftBuff>();
                effect.name = "TorrorexUS_SE_OffensiveShift";
                effect.m_name = "$reddequs_modifier_offensive_shift_name";
                effect.m_icon = icon?.Invoke();
                // The template's duration comes from config at registration, and Grant reapplies
                // the current value on every grant.
                effect.m_ttl = config.BuffDuration.Value;
                if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false)))
                {
                    throw new InvalidOperationException("Offensive Shift buff registration rejected.");
                }
                registered = true;
            }
            catch (Exception exception) { log.LogError("Offensive Shift buff registration failed: " + exception); }
        }

        internal void Grant(Player player, float bonusPercent)
        {
            if (!registered || !config.Enabled.Value || !Core.PlayerAuthority.IsLocalOwner(player) || player.IsDead())
            {
                return;
            }
            SEMan seMan = player.GetSEMan();
            // An existing live buff is reused, so a second successful shift refreshes it instead
            // of adding another. The type pattern plus the Unity bool test also reject a destroyed
            // object.
            if (seMan.GetStatusEffect(EffectHash) is not OffensiveShiftBuff buff || !buff)
            {
                buff = seMan.AddStatusEffect(EffectHash) as OffensiveShiftBuff;
            }
            if (!buff)
            {
                log.LogWarning("Successful Offensive Shift could not apply its damage buff.");
                return;
            }
            // Bonus, duration and timer are all rewritten, so the latest grant's bonus wins and
            // the full duration starts again.
            buff.BonusPercent = bonusPercent;
            buff.m_ttl = config.BuffDuration.Value;
            buff.ResetTime();
        }

        public void Dispose()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            if (Current == this)
            {
                Current = null;
            }
            Player player = Player.m_localPlayer;
            if (Core.PlayerAuthority.IsLocalOwner(player))
            {
                player.GetSEMan().RemoveStatusEffect(EffectHash);
            }
        }
    }
}
