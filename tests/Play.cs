using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Yuletide.Tests
{
    /// <summary>What the tests do in the shared world: play on, put things near the player, give items, tidy up.</summary>
    internal static class Play
    {
        public static Player Me => Player.m_localPlayer;

        public static void Run(float seconds) => EngineLoop.Run(Mathf.CeilToInt(seconds / 0.02f));

        public static GameObject Spawn(string prefab, float x, float z)
        {
            Vector3 p = Me.transform.position + new Vector3(x, 0f, z);
            p.y = ZoneSystem.instance.GetGroundHeight(p);
            return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), p, Quaternion.identity);
        }

        public static ItemDrop.ItemData Give(string prefab, int amount = 1)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            Me.GetInventory().AddItem(go, amount);
            return Me.GetInventory().GetAllItems().Last(i => i.m_dropPrefab == go);
        }

        public static int Count(string prefab) =>
            Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        public static List<ItemDrop> Drops(string prefab) =>
            ItemDrop.GetAllInstances().Where(d => d != null && Utils.GetPrefabName(d.gameObject) == prefab).ToList();

        // Removes what a test spawned, every item lying about and every projectile or burning area still about (a fire
        // breathed just before the end would stagger the player in the next test), and empties the player's hands and bags.
        public static void Clean(params GameObject[] spawned)
        {
            IEnumerable<Component> about = ItemDrop.GetAllInstances().Cast<Component>().Concat(Object.FindObjectsOfType<Projectile>()).Concat(Object.FindObjectsOfType<Aoe>());
            foreach (GameObject go in spawned.Concat(about.Where(c => c != null).Select(c => c.gameObject)))
                if (go != null) ZNetScene.instance.Destroy(go);
            Me.UnequipAllItems();
            Me.GetInventory().RemoveAll();
            Me.GetSEMan().RemoveAllStatusEffects(true);
            // God mode spares only health: a blow or burst near the player may still stagger it, or throw it.
            do Run(0.1f); while (Me.IsStaggering() || !Me.IsOnGround());
        }
    }
}
