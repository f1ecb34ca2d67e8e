/*
 * Draws one orbiting orb for a passive effect by writing particles directly into a pooled, paused
 * ParticleSystem on each Render call. SetState and Flash only record state. Render turns that
 * state into a target brightness, eases toward it, and places a leader mote plus an optional trail
 * on a circle around the anchor. Hiding or disabling deactivates the GameObject, and Dispose
 * detaches the system and returns it to the pool it came from.
 */
using UnityEngine;
using ElbeTec.Effects;

namespace ElbeTec.Equipment
{
    /// <summary>
    /// One local passive orb. Its tint is fixed per passive; state is carried
    /// by brightness, never hue.
    /// </summary>
    internal sealed class PassiveEffectIndicator : System.IDisposable
    {
        private readonly UnityEngine.Color color;
        private readonly ParticleSystem system;
        private readonly SorceryParticles pool;
        private readonly PassiveIndicatorConfig config;
        private float brightness, flashUntil;
        private bool wasVisible;
        internal string Id { get; }
        internal PassiveEffectState State { get; private set; }
        private readonly ParticleSystem.Particle[] motes = new ParticleSystem.Particle[4];

        internal PassiveEffectIndicator(string id, Color color, ParticleSystem system, SorceryParticles pool, PassiveIndicatorConfig config)
        {
            Id=id;this.color=color;this.system=system;this.pool=pool;this.config=config;
            if(!system)return;
            // Four motes: one bright leader plus a faint trail.
            var main=system.main;main.maxParticles=motes.Length;main.simulationSpace=ParticleSystemSimulationSpace.Local;
            main.scalingMode=ParticleSystemScalingMode.Hierarchy;
            var fade=system.colorOverLifetime;fade.enabled=false;
            // Clearing and pausing stop the system's own simulation, so only the particles written
            // by Render are shown.
            system.Clear();system.Pause();
        }
        /// <summary>
        /// Disabling also resets brightness and any pending flash, so a re-enabled orb does not
        /// resume an old flash.
        /// </summary>
        internal void SetState(PassiveEffectState state){State=state;if(state==PassiveEffectState.Disabled){flashUntil=0;brightness=0;if(system)system.gameObject.SetActive(false);}}
        /// <summary>
        /// The flash lasts 0.2 s and is skipped while the orb is disabled or indicators are turned
        /// off in config.
        /// </summary>
        internal void Flash(){if(State!=PassiveEffectState.Disabled&&config.Enabled.Value)flashUntil=Time.time+.2f;}
        internal void Render(Transform anchor, bool visible, float phase)
        {
            if(!system)return;
            float targetBrightness=State==PassiveEffectState.Ready?config.ReadyBrightness.Value:
                State==PassiveEffectState.Cooldown?config.CooldownBrightness.Value:config.UnavailableBrightness.Value;
            // While hidden, brightness snaps to its target so the orb reappears at the right level
            // instead of fading in.
            if(!visible){system.gameObject.SetActive(false);flashUntil=0;brightness=targetBrightness;wasVisible=false;return;}
            if(!wasVisible)brightness=targetBrightness;wasVisible=true;
            if(!system.gameObject.activeSelf)system.gameObject.SetActive(true);
            // Cancel the anchor's scale so radius, mote size and trail stay independent of it.
            var parentScale=anchor.lossyScale;
            system.transform.localScale=new Vector3(1f/Mathf.Max(.0001f,Mathf.Abs(parentScale.x)),
                1f/Mathf.Max(.0001f,Mathf.Abs(parentScale.y)),1f/Mathf.Max(.0001f,Mathf.Abs(parentScale.z)));
            // Frame-rate independent easing with a 0.18 s time constant; at 60 fps each frame
            // closes about 8.8% of the remaining gap.
            float now=Time.time;brightness=Mathf.Lerp(brightness,targetBrightness,1-Mathf.Exp(-Time.deltaTime/.18f));
            // Unavailable orbs flicker from two sine waves at different rates, clamped to 0..1.
            // Orbs in other states only breathe between 0.94 and 1.0 of their brightness.
            float strength=brightness*(State==PassiveEffectState.Unavailable?Mathf.Clamp01((Mathf.Sin(now*7.3f)+Mathf.Sin(now*11.7f)-.2f)*.65f+.35f):.97f+.03f*Mathf.Sin(now*2.7f));
            // The flash value is 1 when a flash starts and 0 after 0.2 s, and it pulls strength
            // toward 1.35.
            float flash=Mathf.Clamp01((flashUntil-now)/.2f);strength=Mathf.Lerp(strength,1.35f,flash);
            // The trail is drawn only for ready orbs; all other states show just the leader.
            int count=config.EnableTrail.Value&&State==PassiveEffectState.Ready?motes.Length:1;
            float angle=now*(Mathf.PI*2/config.OrbitPeriod.Value)+phase;
            for(int i=0;i<count;i++)
            {
                // Each trailing mote lags 0.16 rad behind the one before. Alpha is 0.9 for the
                // leader and 0.13, 0.065 and 0.043 for the trail, all scaled by strength.
                float a=angle-i*.16f;var c=color;c.a=Mathf.Clamp01(strength)*(i==0?.9f:.13f/i);
                motes[i].position=new Vector3(Mathf.Cos(a),Mathf.Sin(a),-.03f)*config.OrbitRadius.Value;
                // Particle size is twice the configured radius. The leader swells by up to 30%
                // during a flash, and trail motes use 0.55 of that doubled size.
                motes[i].startColor=c;motes[i].startSize=config.OrbSize.Value*2f*(i==0?1+flash*.3f:.55f);
                motes[i].remainingLifetime=motes[i].startLifetime=1f;
            }
            system.SetParticles(motes,count);
        }
        /// <summary>
        /// The system is detached from the anchor before it goes back to the pool.
        /// </summary>
        public void Dispose(){if(!system)return;system.transform.SetParent(null,false);pool.Release(system);}
    }
}
