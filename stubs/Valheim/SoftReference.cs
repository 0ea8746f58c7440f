// Stand-in for the game's SoftReference: a reference to an asset that is loaded and released on demand.
using System.Collections.Generic;

namespace SoftReferenceableAssets
{
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        private static readonly Dictionary<T, int> s_loadCounts = new Dictionary<T, int>();

        /// <summary>
        /// Holds the asset itself, so Load only counts. The game's struct loads the asset by id.
        /// </summary>
        private readonly T m_asset;

        public SoftReference(T asset)
        {
            m_asset = asset;
        }

        public bool IsValid => m_asset != null;

        public bool IsLoaded => m_asset != null && s_loadCounts.TryGetValue(m_asset, out int count) && count > 0;

        public T Asset => IsLoaded ? m_asset : null;

        public void Load()
        {
            if (m_asset == null)
            {
                return;
            }
            s_loadCounts.TryGetValue(m_asset, out int count);
            s_loadCounts[m_asset] = count + 1;
        }

        public void Release()
        {
            if (m_asset == null || !s_loadCounts.TryGetValue(m_asset, out int count))
            {
                return;
            }
            if (count <= 1)
            {
                s_loadCounts.Remove(m_asset);
            }
            else
            {
                s_loadCounts[m_asset] = count - 1;
            }
        }

        public override string ToString()
        {
            return m_asset != null ? m_asset.name : "";
        }
    }
}
