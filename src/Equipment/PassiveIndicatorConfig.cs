/*
 * Binds the passive indicator settings in the "PassiveIndicators" section, with Number attaching a
 * range to each float entry. These ranges bound what PassiveEffectIndicator reads on each render.
 * OrbitPeriod's minimum of 0.5 keeps the orbit-speed divisor positive, and the three brightness
 * entries map to the Ready, Cooldown and Unavailable states.
 */
using BepInEx.Configuration;

namespace ElbeTec.Equipment
{
    internal sealed class PassiveIndicatorConfig
    {
        internal ConfigEntry<bool>Enabled{get;}internal ConfigEntry<float>OrbitRadius{get;}internal ConfigEntry<float>OrbSize{get;}internal ConfigEntry<float>OrbitPeriod{get;}
        internal ConfigEntry<float>ReadyBrightness{get;}internal ConfigEntry<float>CooldownBrightness{get;}internal ConfigEntry<float>UnavailableBrightness{get;}internal ConfigEntry<bool>EnableTrail{get;}
        internal PassiveIndicatorConfig(ConfigFile file)
        {
            Enabled=file.Bind("PassiveIndicators","Enabled",true,"Client-local passive indicator visuals only; does not disable protection.");
            OrbitRadius=Number(file,"OrbitRadius",.15f,.03f,.4f,"Orbit radius in metres around the Mark.");
            OrbSize=Number(file,"OrbSize",.03f,.005f,.06f,"Orb radius in metres.");
            OrbitPeriod=Number(file,"OrbitPeriod",3.5f,.5f,20f,"Seconds per full orbit.");
            ReadyBrightness=Number(file,"ReadyBrightness",1f,0f,1.5f,"Ready orb brightness.");
            CooldownBrightness=Number(file,"CooldownBrightness",.2f,0f,1f,"Cooldown orb brightness.");
            UnavailableBrightness=Number(file,"UnavailableBrightness",.15f,0f,1f,"Unstable orb brightness while Concentration capacity is insufficient.");
            // The three trail motes follow the leader, which accounts for the four particles each
            // indicator allocates.
            EnableTrail=file.Bind("PassiveIndicators","EnableTrail",true,"Show three faint motes behind ready orbs.");
        }
        /// <summary>
        /// Every float entry is bound through here so that its value stays within min and max.
        /// </summary>
        static ConfigEntry<float> Number(ConfigFile f,string key,float value,float min,float max,string help)=>
            f.Bind("PassiveIndicators",key,value,new ConfigDescription(help,new AcceptableValueRange<float>(min,max)));
    }
}
