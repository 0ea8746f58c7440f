// Stand-in for UnityEngine's AssetBundle: a named set of loaded assets. Unity's bundle files cannot be unpacked here, so loading one gives null, as Unity does for data it cannot read.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly List<Object> _assets;

        internal AssetBundle(string bundleName, IEnumerable<Object> assets)
        {
            name = bundleName;
            _assets = new List<Object>(assets);
        }

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            bool unityFile = binary != null && binary.Length >= 7 && Encoding.ASCII.GetString(binary, 0, 7) == "UnityFS";
            Debug.LogError(unityFile
                ? "Failed to load AssetBundle from memory: this engine stand-in cannot read Unity's serialized assets."
                : "Failed to load AssetBundle from memory: the data is not an AssetBundle.");
            return null;
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object asset in _assets)
            {
                if (asset is T typed && typed != null)
                {
                    found.Add(typed);
                }
            }
            return found.ToArray();
        }
    }
}
