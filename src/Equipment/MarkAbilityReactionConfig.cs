/*
 * Declares the Mark ability reaction settings bound in the "MarkAbilityReaction" config section:
 * an on/off switch, a fallback tint and float tuning values. Each float is range-limited by
 * Number.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ElbeTec.Equipment
{
    internal sealed class MarkAbilityReactionConfig
    {
        private const string Section = "MarkAbilityReaction";

        internal ConfigEntry<bool> Enabled { get; }
        internal ConfigEntry<Color> ActiveColor { get; }
        internal ConfigEntry<float> GlowMultiplier { get; }
        internal ConfigEntry<float> PulseSpeed { get; }
        internal ConfigEntry<float> PulseScale { get; }
        internal ConfigEntry<float> InstantDuration { get; }

        internal MarkAbilityReactionConfig(ConfigFile file)
        {
            Enabled = file.Bind(Section, "Enabled", true, "Show local and remote equipped Mark ability reactions.");
            ActiveColor = file.Bind(Section, "ActiveColor", new Color(0.69803923f,0.4f,1f,1f),
                "Default active RGBA tint (#B266FF). An ability's ActivationColor overrides this fallback.");
            GlowMultiplier = Number(file,"GlowMultiplier",1.3f,1f,3f,"Active glow opacity multiplier.");
            PulseSpeed = Number(file,"PulseSpeed",2f,0.1f,10f,"Active pulse frequency in cycles per second.");
            // The default and the upper bound are both 0.05, so the default amplitude is already
            // the maximum.
            PulseScale = Number(file,"PulseScale",0.05f,0f,0.05f,"Active relative scale/pulse amplitude, at most five percent.");
            // The 0.3 s minimum equals AbilityVisualReactionState's 0.1 s attack plus its 0.2 s
            // release, so even the shortest instant reaction reaches full weight before it starts
            // fading.
            InstantDuration = Number(file,"InstantDuration",1f,0.3f,10f,"Instant ability reaction seconds, including 0.1 s attack and 0.2 s release.");
        }
        /// <summary>
        /// Every float entry is bound through here so that BepInEx keeps its value within min and
        /// max.
        /// </summary>
        private static ConfigEntry<float> Number(ConfigFile file,string key,float value,float min,float max,string help)=>
            file.Bind(Section,key,value,new ConfigDescription(help,new AcceptableValueRange<float>(min,max)));
    }
}
