/*
 * Reads passive ability status from the player's ZDO and pushes it to an orbit controller as two
 * indicator states. Defensive Shift availability and cooldown go through
 * PassiveShiftIndicatorState.Resolve, while recall uses a single integer code. A dead player or an
 * invalid view yields Disabled for both, which hides their orbs.
 */
using UnityEngine;

namespace ElbeTec.Equipment
{
    internal sealed class PassiveShiftIndicatorAdapter
    {
        private readonly Player player;
        private readonly ZNetView view;

        internal PassiveShiftIndicatorAdapter(Player player,ZNetView view)
        {
            this.player=player;this.view=view;
        }

        internal PassiveEffectState Read()
        {
            if(!player||player.IsDead()||!view||!view.IsValid()) return PassiveEffectState.Disabled;
            var zdo=view.GetZDO();
            // The stored cooldown is divided by 1e7 before it is compared with
            // DefensiveShiftController.Now.
            return PassiveShiftIndicatorState.Resolve(zdo.GetInt("torrorex.utilitysorcery.zdo.defensive_shift.passive_indicator",0),
                zdo.GetLong("torrorex.utilitysorcery.zdo.defensive_shift.cooldown",0L)/1e7,
                Abilities.Shift.DefensiveShiftController.Now);
        }
        internal void Refresh(PassiveEffectOrbitController orbit)
        {
            if(orbit==null)return;
            orbit.SetState("passiveDefensiveShift",new Color(.6431373f,.45882353f,1f),Read());
            int recall=player&&!player.IsDead()&&view&&view.IsValid()?view.GetZDO().GetInt("torrorex.utilitysorcery.zdo.recall.indicator",0):0;
            // Recall code 2 means Ready and 1 means Unavailable. Any other value, including the 0
            // used when the view is invalid, means Disabled.
            orbit.SetState("recall",new Color(.33333334f,.8117647f,1f),
                recall==2?PassiveEffectState.Ready:recall==1?PassiveEffectState.Unavailable:PassiveEffectState.Disabled);
        }
    }

    internal static class PassiveShiftIndicatorState
    {
        /// <summary>
        /// Availability 3 is Unavailable, and availability 1 is Ready or Cooldown depending on
        /// time; any other value is Disabled. For example, availability 1 with readyAt 100 and now
        /// 99.5 gives Cooldown.
        /// </summary>
        internal static PassiveEffectState Resolve(int availability,double readyAt,double now)
        {
            if(availability==3)
                return PassiveEffectState.Unavailable;
            if(availability!=1)
                return PassiveEffectState.Disabled;
            return now>=readyAt?PassiveEffectState.Ready:PassiveEffectState.Cooldown;
        }
    }
}
