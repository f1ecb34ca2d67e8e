/*
 * Maps ability IDs to embedded PNG resource names and loads each resource once into a Texture2D
 * cached by resource name. Register must run before Resolve can find a mapping; Resolve with a
 * null or unregistered ID uses the default rune resource. Failed loads are cached as null too, so
 * a broken resource is tried and logged only once until Dispose clears the cache. Dispose destroys
 * the cached textures but keeps the registrations, so a later Resolve loads them again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace ElbeTec.Equipment
{
    /// <summary>
    /// Resolves stable ability IDs to cached rune textures loaded from embedded PNGs.
    /// Unknown IDs fall back to the default mark rune; textures that fail to load are
    /// destroyed and cached as null.
    /// </summary>
    internal sealed class MarkRuneManager : IDisposable
    {
        private readonly ManualLogSource logger;
        /// <summary>
        /// Maps ability IDs to manifest resource names; a registered ID cannot be replaced.
        /// </summary>
        private readonly Dictionary<string, string> resources = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by resource name, so IDs that share a resource share one texture; null values
        /// record failed loads.
        /// </summary>
        private readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>(StringComparer.Ordinal);

        internal MarkRuneManager(ManualLogSource logger) { this.logger = logger; }

        internal void Register(string abilityId, string resource)
        {
            if (string.IsNullOrWhiteSpace(abilityId) || string.IsNullOrWhiteSpace(resource))
                throw new ArgumentException("Rune registration requires a stable ability ID and embedded resource.");
            // A duplicate ID is logged and rejected rather than overwritten.
            if (resources.ContainsKey(abilityId)) { logger.LogError("Duplicate rune ability ID: " + abilityId); throw new InvalidOperationException("Duplicate rune ability ID: " + abilityId); }
            resources.Add(abilityId, resource);
        }

        internal Texture2D Resolve(string abilityId)
        {
            if (abilityId != null && resources.TryGetValue(abilityId, out string resource)) return Load(resource);
            return Load("ElbeTec.Assets.sorcerers_mark_t1.png");
        }

        private Texture2D Load(string resource)
        {
            if (textures.TryGetValue(resource, out Texture2D existing)) return existing;
            Texture2D loaded = null;
            try
            {
                using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    if (input == null) throw new InvalidOperationException("Embedded PNG is missing.");
                    // The stream is copied into memory because LoadImage takes a byte array.
                    using (MemoryStream copy = new MemoryStream())
                    {
                        input.CopyTo(copy);
                        // LoadImage replaces the 2x2 size and contents with the decoded PNG;
                        // passing true marks the texture non-readable after upload.
                        Texture2D texture = new Texture2D(2,2,TextureFormat.RGBA32,false){name=resource};
                        texture.wrapMode=TextureWrapMode.Clamp; texture.filterMode=FilterMode.Bilinear; loaded=texture;
                        if (!ImageConversion.LoadImage(loaded, copy.ToArray(), true)) throw new InvalidOperationException("Embedded PNG could not be decoded.");
                    }
                }
            }
            catch (Exception error)
            {
                // Leave no partly loaded texture behind; the failure is cached as null.
                if (loaded) UnityEngine.Object.Destroy(loaded);
                loaded = null;
                logger.LogWarning("Mark rune unavailable: " + resource + "; no substitute rune displayed. " + error);
            }
            // Reached on both success and failure; the earlier cache check ensures the key is new.
            textures.Add(resource, loaded);
            return loaded;
        }
        public void Dispose()
        {
            // Unity's implicit bool check skips the null entries left by failed loads.
            foreach (Texture2D texture in textures.Values) if (texture) UnityEngine.Object.Destroy(texture);
            textures.Clear();
        }
    }
}
