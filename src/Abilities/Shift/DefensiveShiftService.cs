/*
 * Holds the shared configuration, skill, awakening, persistence, effects and logging dependencies
 * for defensive Shift, and exposes the latest instance through Current. It creates one controller
 * per locally owned player on demand, decides eligibility and modifier selection, and subtracts
 * the passive reserve from the Concentration maximum passed to ApplyReserve. Changing the passive
 * setting recalculates awakening for the local player. Dispose shuts down and destroys every
 * controller, including those on inactive objects.
 */
using BepInEx.Logging;
using ElbeTec.Core;
using ElbeTec.Effects;
using ElbeTec.Progression;
using ElbeTec.Skills;
using System;
using UnityEngine;

namespace ElbeTec.Abilities.Shift
{
    internal sealed class DefensiveShiftService:IDisposable
    {
        internal readonly DefensiveShiftConfig Config;
        internal readonly ModConfig Balance;
        internal readonly SkillService Skills;
        internal readonly SorceryAwakeningService Awakening;
        internal readonly SorceryPersistence Progression;
        internal readonly ShiftEffectsSystem Effects;
        internal readonly ManualLogSource Log;
        internal static DefensiveShiftService Current{get;private set;}

        internal DefensiveShiftService(DefensiveShiftConfig config,
            ModConfig balance,SkillService skills,
            SorceryAwakeningService awakening,
            SorceryPersistence progression,ShiftEffectsSystem effects,
            ManualLogSource log)
        {
            Config=config;
            Balance=balance;
            Skills=skills;
            Awakening=awakening;
            Progression=progression;
            Effects=effects;
            Log=log;
            // Constructing a service replaces Current; Dispose clears it only if it still points
            // to this instance.
            Current=this;
            config.PassiveDefensiveShiftEnabled.SettingChanged+=ConfigChanged;
        }
        private void ConfigChanged(object sender,EventArgs args)
        {
            Recalculate(Player.m_localPlayer);
        }
        internal void Recalculate(Player player)
        {
            Awakening.Recalculate(player);
        }
        /// <summary>
        /// Requires both the specific modifier and the Shift ability assignment.
        /// </summary>
        internal bool ModifierEnabled(Player player,string id)=>
            Progression.ModifierEnabled(player,"shift",id)&&
            Progression.AbilityAssigned(player,"shift");
        internal bool Eligible(Player player)
        {
            return PlayerAuthority.IsLocalOwner(player)&&
                PlayerAuthority.IsWorldReady&&!player.IsDead()&&
                !player.IsTeleporting()&&!player.InCutscene()&&
                !player.IsAttached()&&Awakening.IsAwakened(player)&&
                Progression.CanWrite(player);
        }
        /// <summary>
        /// Returns null for players that are not locally owned. Otherwise it attaches and
        /// initializes a controller once, then reuses it.
        /// </summary>
        internal DefensiveShiftController Controller(Player player)
        {
            if(!PlayerAuthority.IsLocalOwner(player))
                return null;
            DefensiveShiftController controller=
                player.GetComponent<DefensiveShiftController>();
            if(!controller)
            {
                controller=player.gameObject.AddComponent<
                    DefensiveShiftController>();
                controller.Initialize(player,this);
            }
            return controller;
        }
        /// <summary>
        /// Example: maximum 100 with reserve 30 while selected leaves 70 and marks the reserve
        /// available. Maximum 20 stays 20 and marks it unavailable, which the indicator shows as
        /// Unavailable.
        /// </summary>
        internal void ApplyReserve(Player player,ref float maximum)
        {
            if(!PlayerAuthority.IsLocalOwner(player))
                return;
            float reserve=AbilityBalanceRuntime.Get(player,
                "shift",
                "passiveDefensiveShift").Reserve;
            bool selected=Config.PassiveDefensiveShiftEnabled.Value&&
                ModifierEnabled(player,
                    "passiveDefensiveShift")&&!player.IsDead()&&
                Awakening.IsAwakened(player);
            DefensiveShiftController controller=Controller(player);
            controller.ReserveAvailable=selected&&maximum>=reserve;
            controller.PublishReserveState(selected);
            maximum=DefensiveShiftRules.AvailableMaximum(maximum,reserve,
                selected);
        }
        public void Dispose()
        {
            if(ReferenceEquals(Current,this))
                Current=null;
            Config.PassiveDefensiveShiftEnabled.SettingChanged-=ConfigChanged;
            // Shutdown runs before Destroy, so immunity and the indicator are reset even for
            // controllers on inactive objects.
            foreach(var controller in UnityEngine.Object.FindObjectsByType<
                DefensiveShiftController>(
                    FindObjectsInactive.Include,
                    FindObjectsSortMode.None))
            {
                controller.Shutdown();
                UnityEngine.Object.Destroy(controller);
            }
            // Recalculates the local player once the controllers are gone.
            Awakening.Recalculate(Player.m_localPlayer);
        }
    }
}
