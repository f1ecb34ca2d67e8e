/*
 * Owns the passive indicators around one anchor. Each indicator is created on its first
 * non-disabled state and kept until Dispose. Render spreads the enabled indicators evenly around
 * the orbit and passes visibility down, so the remaining orbs reflow when one is disabled.
 */
using System.Collections.Generic;
using UnityEngine;
using ElbeTec.Effects;

namespace ElbeTec.Equipment
{
    internal sealed class PassiveEffectOrbitController : System.IDisposable
    {
        private readonly Transform anchor;
        private readonly PassiveIndicatorConfig config;
        private readonly SorceryParticles particles;
        private readonly List<PassiveEffectIndicator> indicators=new List<PassiveEffectIndicator>();

        internal PassiveEffectOrbitController(Transform anchor,PassiveIndicatorConfig config,SorceryParticles particles)
        {
            this.anchor=anchor;this.config=config;this.particles=particles;
        }
        internal void SetState(string id,Color color,PassiveEffectState state)
        {
            // Known IDs are updated in place, including to Disabled, which hides the orb but keeps
            // it in the list.
            foreach(var indicator in indicators)if(indicator.Id==id){indicator.SetState(state);return;}
            // A disabled state for an unknown ID creates nothing.
            if(state==PassiveEffectState.Disabled)return;
            var created=new PassiveEffectIndicator(id,color,particles.Create(anchor,id+"Orb"),particles,config);
            indicators.Add(created);created.SetState(state);
        }
        internal void Flash(string id){foreach(var i in indicators)if(i.Id==id){i.Flash();return;}}
        internal void Render(bool visible=true)
        {
            int live=0;foreach(var i in indicators)if(i.State!=PassiveEffectState.Disabled)live++;
            int order=0;
            foreach(var i in indicators)
            {
                bool enabled=i.State!=PassiveEffectState.Disabled;
                // Enabled indicators get phase order·2π/live; for example, two live orbs sit at 0
                // and π. Max(1, live) avoids dividing by zero, and disabled indicators are
                // rendered hidden with phase 0.
                i.Render(anchor,visible&&config.Enabled.Value&&enabled,enabled?order++ * Mathf.PI*2/Mathf.Max(1,live):0);
            }
        }
        public void Dispose(){foreach(var indicator in indicators)indicator.Dispose();indicators.Clear();}
    }
}
