// Stand-in for the game's soft-referenced assets: AssetID, SoftReference<T> and the registry of in-memory assets they resolve against.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SoftReferenceableAssets
{
    public readonly struct AssetID : IEquatable<AssetID>
    {
        public readonly uint m_a, m_b, m_c, m_d;

        public AssetID(uint a, uint b, uint c, uint d)
        {
            m_a = a; m_b = b; m_c = c; m_d = d;
        }

        public bool IsValid => m_a != 0 || m_b != 0 || m_c != 0 || m_d != 0;

        public static bool TryParse(string text, out AssetID id)
        {
            id = default;
            if (text == null || text.Length != 32)
                return false;
            var parts = new uint[4];
            for (int i = 0; i < 4; i++)
                if (!uint.TryParse(text.AsSpan(i * 8, 8), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out parts[i]))
                    return false;
            id = new AssetID(parts[0], parts[1], parts[2], parts[3]);
            return true;
        }

        public bool Equals(AssetID other) => m_a == other.m_a && m_b == other.m_b && m_c == other.m_c && m_d == other.m_d;
        public override bool Equals(object obj) => obj is AssetID other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(m_a, m_b, m_c, m_d);
        public override string ToString() => m_a.ToString("x8") + m_b.ToString("x8") + m_c.ToString("x8") + m_d.ToString("x8");
        public static bool operator ==(AssetID a, AssetID b) => a.Equals(b);
        public static bool operator !=(AssetID a, AssetID b) => !a.Equals(b);
    }

    /// <summary>
    /// The game loads soft-referenced assets from asset bundles. Here an ID resolves only against
    /// assets passed to Register, and nothing is read from disk.
    /// </summary>
    public static class AssetRegistry
    {
        private static readonly Dictionary<AssetID, UnityEngine.Object> s_assets = new Dictionary<AssetID, UnityEngine.Object>();
        private static readonly Dictionary<AssetID, int> s_references = new Dictionary<AssetID, int>();

        public static IEnumerable<KeyValuePair<AssetID, UnityEngine.Object>> All => s_assets;

        public static void Register(AssetID id, UnityEngine.Object asset) => s_assets[id] = asset;

        public static bool TryGet(AssetID id, out UnityEngine.Object asset) => s_assets.TryGetValue(id, out asset) && asset;

        internal static void Acquire(AssetID id) => s_references[id] = References(id) + 1;

        internal static void Release(AssetID id) => s_references[id] = Math.Max(0, References(id) - 1);

        public static int References(AssetID id) => s_references.TryGetValue(id, out int count) ? count : 0;
    }

    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public readonly AssetID m_assetID;
        private T m_asset;
        private bool m_loaded;

        public SoftReference(AssetID assetID)
        {
            m_assetID = assetID;
            m_asset = null;
            m_loaded = false;
        }

        public bool IsValid => m_assetID.IsValid;
        public bool IsLoaded => m_loaded;
        public T Asset => m_loaded ? m_asset : null;
        public string Name => AssetRegistry.TryGet(m_assetID, out UnityEngine.Object asset) ? asset.name : m_assetID.ToString();

        public void Load()
        {
            if (m_loaded)
                return;
            AssetRegistry.TryGet(m_assetID, out UnityEngine.Object asset);
            m_asset = asset as T;
            m_loaded = m_asset;
            if (m_loaded)
                AssetRegistry.Acquire(m_assetID);
        }

        /// <summary>
        /// Finishes at once through Load, so the asset is ready when this returns, unlike the
        /// game's asynchronous load.
        /// </summary>
        public void LoadAsync() => Load();

        public void Release()
        {
            if (!m_loaded)
                return;
            AssetRegistry.Release(m_assetID);
            m_asset = null;
            m_loaded = false;
        }
    }
}
