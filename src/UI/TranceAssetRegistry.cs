/*
 * Provides sprites and colors for the trance UI. Each PNG is first looked up under
 * assets/ui/trance next to the plugin assembly, with an embedded manifest resource as the
 * fallback. Every lookup is cached by relative file path, including failures, which are stored as
 * null. Rune sprites and colors come from the effect registry, and each rune can optionally be
 * tinted into its pixels. FragmentIcon copies a sprite region into a readable texture and
 * thresholds its alpha. Dispose destroys every cached texture and sprite.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using ElbeTec.Abilities;
using ElbeTec.Core;
using ElbeTec.Effects;
using UnityEngine;

namespace ElbeTec.UI
{
    internal sealed class TranceAssetRegistry : IDisposable
    {
        private readonly ManualLogSource log;
        private readonly bool bakeRuneColors;
        private readonly SorceryEffectRegistry effects;
        /// <summary>
        /// Keys are relative asset paths, plus the single derived key "fragment-icon". Null values
        /// mark loads that failed, so those are not retried.
        /// </summary>
        private readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        private readonly string folder = Path.Combine(Path.GetDirectoryName(typeof(TranceAssetRegistry).Assembly.Location), "assets", "ui", "trance");
        /// <summary>
        /// Ensures each missing modifier id is logged at most once.
        /// </summary>
        private readonly HashSet<string> missingModifiers = new HashSet<string>(StringComparer.Ordinal);

        internal TranceAssetRegistry(ManualLogSource log, SorceryEffectRegistry effects, bool bakeRuneColors = false)
        {
            this.log = log;
            this.effects = effects;
            this.bakeRuneColors = bakeRuneColors;
        }

        /// <summary>
        /// The effect's Primary color takes precedence, then the definition's ActivationColor, then
        /// a fixed grey-blue.
        /// </summary>
        internal Color Color(AbilityDefinition definition)
        {
            AbilityEffectDefinition effect = effects.Resolve(definition.Id);
            return effect != null
                ? effect.Primary
                : (definition.ActivationColor ?? new Color(0.70f, 0.70f, 0.80f));
        }

        internal Sprite BaseRune => Load("runes/berkano.png", "ElbeTec.Assets.sorcerers_mark_t1.png");
        internal Sprite Rune(string id)
        {
            string file = "runes/" + Safe(id) + ".png";
            string resource = effects.Resolve(id)?.RuneResource;
            // Because the cache is keyed by file alone, the tint choice from the first load of a
            // rune sticks for later calls.
            Color? tint = bakeRuneColors ? effects.Resolve(id)?.Primary : (Color?)null;
            return Load(file, resource, tint) ?? BaseRune;
        }
        internal Sprite Modifier(string ability, string id)
        {
            Sprite modifier = Get("modifiers/" + Safe(ability) + "/" + SorceryAssets.ModifierTextureFile(Safe(id)));
            // Only these four ids produce an error. HashSet.Add returns false on a repeat, which
            // suppresses duplicate logs.
            if (!modifier && (id == "impulse" || id == "recall" || id == "quickThrow" || id == "suspension")
                && missingModifiers.Add(id))
            {
                log.LogError(id + " icon unavailable in both external assets and embedded resources.");
            }
            return modifier ? modifier : Get("modifiers/unknown.png");
        }
        internal Sprite Get(string file)
        {
            // The resource name mirrors the path with dots, so "modifiers/a/b.png" becomes
            // "ElbeTec.Trance.modifiers.a.b.png".
            return Load(file, "ElbeTec.Trance." + file.Replace('/', '.'));
        }

        internal static Color32 FragmentPixel(Color32 pixel)
        {
            // Alpha at or below 32 becomes 0, and the range 33–255 is stretched back to 0–255. For
            // example, 144 gives (112*255)/223 = 128, and 255 stays 255.
            pixel.a = pixel.a <= 32 ? (byte)0 : (byte)((((int)pixel.a - 32) * 255) / 223);
            return pixel;
        }

        internal Sprite FragmentIcon(Sprite source)
        {
            if (!source)
            {
                return null;
            }
            // One cached icon is returned no matter which source is passed, so only the first
            // source is ever processed.
            if (sprites.TryGetValue("fragment-icon", out Sprite existing))
            {
                return existing;
            }
            var previousTarget = RenderTexture.active;
            RenderTexture intermediate = null;
            Texture2D texture = null;
            try
            {
                Rect rect = source.textureRect;
                int width = Mathf.RoundToInt(rect.width);
                int height = Mathf.RoundToInt(rect.height);
                intermediate = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
                // The scale and offset copy only the sprite's rectangle out of a possibly larger
                // atlas texture.
                Graphics.Blit(source.texture, intermediate,
                    new Vector2(rect.width / source.texture.width, rect.height / source.texture.height),
                    new Vector2(rect.x / source.texture.width, rect.y / source.texture.height));
                // ReadPixels reads from the active RenderTexture, so the target must be switched
                // first.
                RenderTexture.active = intermediate;
                texture = new Texture2D(width, height, TextureFormat.ARGB32, false) { name = "TranceFragmentIcon" };
                texture.filterMode = source.texture.filterMode;
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                Color32[] pixels = texture.GetPixels32();
                for (int i = 0; i < pixels.Length; ++i)
                {
                    pixels[i] = FragmentPixel(pixels[i]);
                }
                texture.SetPixels32(pixels);
                // Passing true releases the CPU-side pixel copy once the texture is uploaded.
                texture.Apply(false, true);
                Sprite fragment = Sprite.Create(texture, new Rect(0f, 0f, width, height),
                    new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
                sprites.Add("fragment-icon", fragment);
                return fragment;
            }
            catch (Exception ex)
            {
                if (texture) { UnityEngine.Object.Destroy(texture); }
                log.LogWarning("Trance fragment icon background could not be removed: " + ex.Message);
                // On failure the source itself is returned and nothing is cached, so the next call
                // tries again.
                return source;
            }
            finally
            {
                // Restores the caller's render target, whether the conversion succeeded or failed.
                RenderTexture.active = previousTarget;
                if (intermediate) { RenderTexture.ReleaseTemporary(intermediate); }
            }
        }
        private static string Safe(string id)
        {
            // Any id that is empty or contains characters other than letters, digits, '_', '-' or
            // '.' maps to "unknown", so an id cannot insert path separators.
            if (string.IsNullOrEmpty(id)) return "unknown";
            foreach (char c in id)
            {
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '-' && c != '.') return "unknown";
            }
            return id;
        }
        private Sprite Load(string file, string resource, Color? tint = null)
        {
            if (sprites.TryGetValue(file, out Sprite cached))
            {
                return cached;
            }
            Texture2D texture = null;
            Sprite sprite = null;
            try
            {
                byte[] bytes = ReadAssetBytes(folder, file, resource);
                if (bytes != null)
                {
                    texture = new Texture2D(2, 2, TextureFormat.ARGB32, false) { name = file };
                    texture.wrapMode = TextureWrapMode.Clamp;
                    // When a tint will be applied, the texture must stay readable so that
                    // GetPixels works.
                    if (!ImageConversion.LoadImage(texture, bytes, !tint.HasValue)) throw new InvalidDataException("Invalid PNG: " + file);
                    if (tint.HasValue)
                    {
                        Color[] pixels = texture.GetPixels();
                        // Multiplication is per channel, so the tint's alpha also scales pixel
                        // alpha.
                        for (int i = 0; i < pixels.Length; ++i) pixels[i] *= tint.Value;
                        texture.SetPixels(pixels);
                        texture.Apply(false, true);
                    }
                    sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f), 100f);
                }
            }
            catch (Exception ex)
            {
                if (texture) UnityEngine.Object.Destroy(texture);
                log.LogWarning("Trance asset unavailable: " + file + ": " + ex.Message);
            }
            // The cache also stores null when the bytes were missing or the decode threw.
            sprites.Add(file, sprite);
            return sprite;
        }
        internal static byte[] ReadAssetBytes(string folder, string file, string resource)
        {
            // A loose file overrides the embedded resource of the same asset.
            string path = Path.Combine(folder, file.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(path)) return File.ReadAllBytes(path);
            if (resource == null) return null;
            // Resources are looked up in this assembly, and a name that is not found yields null.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (stream == null) return null;
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }
        /// <summary>
        /// Only cached sprites are destroyed. A source sprite returned as a fallback by
        /// FragmentIcon is not in the cache.
        /// </summary>
        public void Dispose()
        {
            foreach (Sprite sprite in sprites.Values)
            {
                if (sprite) { UnityEngine.Object.Destroy(sprite.texture); UnityEngine.Object.Destroy(sprite); }
            }
            sprites.Clear();
        }
    }
}
