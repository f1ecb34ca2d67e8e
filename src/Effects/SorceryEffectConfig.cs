/*
 * Binds the client-side cosmetic settings in the SorceryEffects section: shockwave switch,
 * intensity and quality, plus particle, brightness, object overlay and volume levels. Number binds
 * a float with a shared description and an accepted range.
 */
using BepInEx.Configuration;

namespace ElbeTec.Effects
{
    internal sealed class SorceryEffectConfig
    {
        internal ConfigEntry<float> Particles;
        internal ConfigEntry<float> BaseBrightness;
        internal ConfigEntry<float> HoldBrightness;
        internal ConfigEntry<float> Volume;
        internal ConfigEntry<float> HoldVolume;
        internal ConfigEntry<float> ImpulseVolume;
        internal ConfigEntry<float> RecallVolume;
        internal ConfigEntry<float> RecallCatchVolume;
        internal ConfigEntry<bool> ObjectOverlayEnabled;
        internal ConfigEntry<float> ObjectOverlayIntensity;
        internal ConfigEntry<float> ObjectOverlayOpacity;
        internal ConfigEntry<float> ObjectOverlayPulse;
        internal ConfigEntry<bool> ShockwaveEnabled;
        internal ConfigEntry<float> ShockwaveIntensity;
        internal ConfigEntry<ShockwaveQuality> ShockwaveQuality;

        internal SorceryEffectConfig(ConfigFile file)
        {
            ShockwaveEnabled = file.Bind("SorceryEffects", "ShockwaveEnabled", true,
                "Client-local launch shockwaves for Impulse and both throws. Independent of QuickThrow.EnableVfx and SFX volume.");
            ShockwaveIntensity = Number(file, "ShockwaveIntensity", 1f, 0f, 2f);
            // Off is also a valid value; ShockwaveState.Mode and Enabled decide at runtime what
            // High and Off mean.
            ShockwaveQuality = file.Bind("SorceryEffects", "ShockwaveQuality", Effects.ShockwaveQuality.High,
                "Client-local: High uses native distortion if supported (otherwise Low); Low imitates a wave without refraction; Off disables. Applied live.");
            Particles = Number(file, "ParticleIntensity", 1f, 0f, 2f);
            BaseBrightness = Number(file, "BaseMarkBrightness", 1f, 0f, 3f);
            HoldBrightness = Number(file, "MaximumHoldBrightness", 2f, 1f, 4f);
            // ObjectHighlight is read, then removed from the file, and its value seeds the overlay
            // defaults: 0.15 gives overlay enabled with intensity 0.15 / 0.15 * 0.8 = 0.8, while 0
            // gives disabled with intensity 0.
            float legacyHighlight = Number(file, "ObjectHighlight", 0.15f, 0f, 0.5f).Value;
            file.Remove(new ConfigDefinition("SorceryEffects", "ObjectHighlight"));
            ObjectOverlayEnabled = file.Bind("SorceryEffects", "ObjectOverlayEnabled", legacyHighlight > 0f,
                "Client-local surface glow on held, suspended, quick-thrown and returning objects. Applied live.");
            ObjectOverlayIntensity = Number(file, "ObjectOverlayIntensity", legacyHighlight / 0.15f * 0.8f, 0f, 3f);
            ObjectOverlayOpacity = Number(file, "ObjectOverlayOpacity", 0.16f, 0f, 0.6f);
            ObjectOverlayPulse = Number(file, "ObjectOverlayPulse", 0.08f, 0f, 0.5f);
            Volume = Number(file, "SfxVolume", 0.7f, 0f, 1f);
            HoldVolume = Number(file, "HoldSfxVolume", 0.18f, 0f, 2f);
            ImpulseVolume = Number(file, "ImpulseSfxVolume", 0.9f, 0f, 2f);
            RecallVolume = Number(file, "RecallSfxVolume", 0.65f, 0f, 2f);
            RecallCatchVolume = Number(file, "RecallCatchSfxVolume", 1f, 0f, 2f);
        }

        private static ConfigEntry<float> Number(ConfigFile file, string key, float value, float min, float max)
        {
            // The AcceptableValueRange limits the entry to min..max, and every setting bound here
            // shares the same description text.
            return file.Bind("SorceryEffects", key, value, new ConfigDescription(
                "Client-local cosmetic setting.", new AcceptableValueRange<float>(min, max)));
        }
    }
}
