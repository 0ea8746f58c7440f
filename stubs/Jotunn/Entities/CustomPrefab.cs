// Stand-in for Jotunn's CustomPrefab: a prefab the mod made, to be registered with the game's ZNetScene.
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab { get; }

        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
        }

        public bool IsValid() => Prefab != null && !string.IsNullOrEmpty(Prefab.name);
    }
}
