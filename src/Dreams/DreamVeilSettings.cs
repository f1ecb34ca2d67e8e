/*
 * Keeps the dream veil's graphics tuning as JSON in the BepInEx config folder. Reload writes a
 * default file when none exists, then reads and validates the file. Current is replaced only on
 * success, so a bad file leaves the previous settings, or the built-in defaults, in use.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using BepInEx;
using BepInEx.Logging;

namespace ElbeTec.Dreams
{
    /// <summary>Local graphical settings for the dream veil, read from the config folder.</summary>
    [DataContract]
    internal sealed class DreamVeilSettings
    {
        internal static DreamVeilSettings Current { get; private set; } = new DreamVeilSettings();
        internal static string FilePath => Path.Combine(Paths.ConfigPath, "UtilitySorcery", "Dreams", "veil-vfx.json");
        /// <summary>
        /// Every field marked IsRequired must appear in the JSON. A file missing one fails to
        /// deserialize, and Reload then keeps the old settings.
        /// </summary>
        [DataMember(IsRequired = true)] public int version = 1;
        [DataMember(IsRequired = true)] public int layers = 3;
        [DataMember(IsRequired = true)] public float depth = 0.5f;
        [DataMember(IsRequired = true)] public float density = 0.32f;
        [DataMember(IsRequired = true)] public float noiseSpeed = 1f;
        [DataMember(IsRequired = true)] public float red = 0.55f;
        [DataMember(IsRequired = true)] public float green = 0.65f;
        [DataMember(IsRequired = true)] public float blue = 0.73f;
        [DataMember(IsRequired = true)] public float overlap = 0.08f;
        [DataMember(IsRequired = true)] public float dissolve = 0.8f;
        [DataMember(IsRequired = true)] public float drawDistance = 36f;
        /// <summary>
        /// clouds is optional: null is not written to the file, and CloudCount falls back to 12.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public int? clouds;
        internal int CloudCount => clouds ?? 12;

        internal void Validate()
        {
            // All bounds are inclusive. depth may be 0 only when there is a single layer.
            bool Range(float value, float min, float max) => DreamPoint.FiniteValue(value) && value >= min && value <= max;
            if (version != 1 || layers < 1 || layers > 5 || CloudCount < 8 || CloudCount > 16
                || !Range(depth, layers == 1 ? 0f : 0.1f, 1f) || !Range(density, 0.02f, 0.65f)
                || !Range(noiseSpeed, 0f, 3f) || !Range(red, 0f, 1f) || !Range(green, 0f, 1f) || !Range(blue, 0f, 1f)
                || !Range(overlap, 0f, 0.15f) || !Range(dissolve, 0.1f, 3f) || !Range(drawDistance, 8f, 96f))
                throw new InvalidDataException("Invalid dream veil VFX settings.");
        }

        internal static DreamVeilSettings Read(Stream stream)
        {
            DreamVeilSettings value = (DreamVeilSettings)new DataContractJsonSerializer(typeof(DreamVeilSettings)).ReadObject(stream);
            // A null result is treated like invalid data, so callers never receive null.
            if (value == null) throw new InvalidDataException("Missing dream veil VFX settings.");
            value.Validate();
            return value;
        }

        internal static void Reload(ManualLogSource log)
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    // The defaults are written and then read back through the same path, so they
                    // also pass Validate.
                    using (FileStream output = File.Create(FilePath)) new DataContractJsonSerializer(typeof(DreamVeilSettings)).WriteObject(output, new DreamVeilSettings());
                }
                // Current is assigned only after Read returns, so any failure keeps the previous
                // instance.
                using (FileStream input = File.OpenRead(FilePath)) Current = Read(input);
                log.LogInfo("[DreamVeil] Local VFX settings loaded: " + FilePath);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is SerializationException || error is ArgumentException || error is InvalidDataException)
            { // Missing or invalid graphics tuning must never affect save, restart or reconnect flow.
                // Exceptions of other types are not caught and reach the caller.
                log.LogError("[DreamVeil] Retained previous VFX settings: " + error);
            }
        }
    }
}
