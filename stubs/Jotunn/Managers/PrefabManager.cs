// Stand-in for Jotunn's PrefabManager: clones kept asleep in a hidden container, the mod's prefabs registered
// with the game's ZNetScene, and name look-ups over custom and vanilla prefabs.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        // Once, when the game's prefabs first become available for cloning.
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, CustomPrefab> _prefabs = new Dictionary<string, CustomPrefab>();
        private readonly List<CustomPrefab> _order = new List<CustomPrefab>();
        private GameObject _container;

        // Inactive, so nothing parented here wakes until the game instantiates a copy.
        internal Transform Container
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("_JotunnPrefabContainer");
                    _container.SetActive(false);
                    Object.DontDestroyOnLoad(_container);
                }
                return _container.transform;
            }
        }

        public GameObject CreateEmptyPrefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Container, false);
            prefab.AddComponent<ZNetView>();
            return prefab;
        }

        // Null when no prefab of that name is known.
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = GetPrefab(baseName);
            if (original == null)
            {
                Logger.LogWarning($"Could not clone {name}: no prefab '{baseName}'");
                return null;
            }
            return CreateClonedPrefab(name, original);
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (prefab == null)
            {
                return null;
            }
            GameObject clone = Object.Instantiate(prefab, Container, false);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab)
        {
            AddPrefab(new CustomPrefab(prefab, false));
        }

        public void AddPrefab(CustomPrefab customPrefab)
        {
            if (customPrefab == null || !customPrefab.IsValid())
            {
                Logger.LogWarning("Prefab not added: it is null or has no name");
                return;
            }
            string name = customPrefab.Prefab.name;
            if (_prefabs.TryGetValue(name, out CustomPrefab existing))
            {
                if (existing.Prefab != customPrefab.Prefab)
                {
                    Logger.LogWarning($"Prefab {name} not added: one of that name is already added");
                }
                return;
            }
            _prefabs[name] = customPrefab;
            _order.Add(customPrefab);
            if (ZNetScene.instance != null)
            {
                RegisterToZNetScene(customPrefab.Prefab);
            }
        }

        // Custom prefabs first, then the game's ZNetScene and ObjectDB, then every loaded prefab.
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (_prefabs.TryGetValue(name, out CustomPrefab custom) && custom.Prefab != null)
            {
                return custom.Prefab;
            }
            return Cache.GetPrefab<GameObject>(name);
        }

        // Puts the prefab into ZNetScene's lists and its name-hash table, once.
        public void RegisterToZNetScene(GameObject gameObject)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || gameObject == null)
            {
                return;
            }
            int hash = gameObject.name.GetStableHashCode();
            if (scene.m_namedPrefabs.TryGetValue(hash, out GameObject known) && known != null)
            {
                if (known != gameObject)
                {
                    Logger.LogWarning($"Prefab {gameObject.name} not registered: ZNetScene already has one of that name");
                }
                return;
            }
            if (gameObject.GetComponent<ZNetView>() != null)
            {
                scene.m_prefabs.Add(gameObject);
            }
            else
            {
                scene.m_nonNetViewPrefabs.Add(gameObject);
            }
            scene.m_namedPrefabs[hash] = gameObject;
        }

        internal static void InvokeOnVanillaPrefabsAvailable() => Main.SafeInvoke(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));

        internal void RegisterAll()
        {
            foreach (CustomPrefab prefab in _order)
            {
                RegisterToZNetScene(prefab.Prefab);
            }
        }

        // Stand-in for Jotunn's prefab cache: the loaded prefabs by name, the game's (whether or not its ZNetScene and
        // ObjectDB are awake yet) and the clones kept in Jotunn's container.
        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : Object
            {
                if (string.IsNullOrEmpty(name))
                {
                    return null;
                }
                GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                if (found == null && ObjectDB.instance != null)
                {
                    found = ObjectDB.instance.GetItemPrefab(name);
                }
                if (found == null)
                {
                    found = MainScene.Prefabs.Find(p => p != null && p.name == name)
                        ?? MainScene.NonNetViewPrefabs.Find(p => p != null && p.name == name)
                        ?? MainScene.Items.Find(p => p != null && p.name == name);
                }
                if (found == null && Instance._container != null)
                {
                    found = Instance._container.transform.Find(name)?.gameObject;
                }
                if (found == null)
                {
                    return null;
                }
                if (found is T asT)
                {
                    return asT;
                }
                // A type that is neither a GameObject nor a Component, such as a Material or a
                // Sprite, gives null in this stub, whereas Jotunn's cache also finds such assets
                // by name.
                return typeof(Component).IsAssignableFrom(typeof(T)) ? found.GetComponent(typeof(T)) as T : null;
            }
        }
    }
}
