/*
 * Adds a Mountain location built from a copy of the vanilla troll cave. Hook subscribes Add to
 * Jotunn's vanilla-locations event. Add loads the cave asset, edits a location container made from
 * it, registers the result and releases the asset in finally. The spawner and hoard prefabs come
 * from Grinch, so they must be registered before the event fires.
 */
using System;
using System.Linq;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Yuletide.Creatures
{
    // The Grinch's Mountain lair, cloned from the vanilla TrollCave02. The first
    // creature spawner becomes the Grinch's spawner (a clone of Spawner_Troll
    // with its global-key conditions cleared) and the others are removed; every
    // TreasureChest becomes the hoard chest, with gift props piled beside it.
    internal static class GrinchLair
    {
        public const string LocationName = "YuleGrinchLair";
        private const string BaseLocation = "TrollCave02";

        // Adds the lair once the vanilla locations are available.
        public static void Hook()
        {
            ZoneManager.OnVanillaLocationsAvailable += Add;
        }

        private static void Add()
        {
            // Unsubscribing first means a repeated event cannot add the location twice.
            ZoneManager.OnVanillaLocationsAvailable -= Add;
            // zone is declared outside try so finally can release it, including after the early
            // returns inside try.
            ZoneSystem.ZoneLocation zone = null;
            try
            {
                zone = ZoneManager.Instance.GetZoneLocation(BaseLocation);
                if (zone == null) { Jotunn.Logger.LogWarning("Yuletide: TrollCave02 not found, no Grinch lair"); return; }
                zone.m_prefab.Load();
                var vanilla = zone.m_prefab.Asset;
                if (vanilla == null) { Jotunn.Logger.LogWarning("Yuletide: TrollCave02 did not load, no Grinch lair"); return; }

                // The edits below apply to this container, not to the loaded vanilla asset.
                var lair = ZoneManager.Instance.CreateLocationContainer(vanilla);
                lair.name = LocationName;

                int spawners = 0, chests = 0;
                // Snapshot first: Swap instantiates inside the tree we're enumerating.
                foreach (var spawner in lair.GetComponentsInChildren<CreatureSpawner>(true).ToArray())
                {
                    // spawners counts every spawner seen. With three, the first is swapped, two
                    // are destroyed, and the log reports 3.
                    if (spawners++ == 0) Swap(spawner.gameObject, Grinch.SpawnerPrefab);
                    else UnityEngine.Object.DestroyImmediate(spawner.gameObject);
                }
                Transform hoardSpot = null;
                foreach (var chest in lair.GetComponentsInChildren<Container>(true).ToArray())
                {
                    if (!Utils.GetPrefabName(chest.gameObject).StartsWith("TreasureChest")) continue;
                    var planted = Swap(chest.gameObject, Grinch.HoardPrefab);
                    // hoardSpot is the first successful swap. If the hoard prefab is missing,
                    // every Swap returns null and no gifts are placed, yet chests still counts
                    // each chest.
                    if (hoardSpot == null && planted != null) hoardSpot = planted.transform;
                    chests++;
                }
                if (hoardSpot != null) PileOfLoot(hoardSpot);

                // MaxTerrainDelta below is at least 6, so a vanilla value of 4 becomes 6 and a
                // vanilla value of 8 stays 8.
                var cfg = new LocationConfig(zone)
                {
                    Biome = Heightmap.Biome.Mountain,
                    BiomeArea = Heightmap.BiomeArea.Everything,
                    Quantity = 8,
                    Priotized = true,
                    Unique = false,
                    InForest = false,
                    MinAltitude = 40f,
                    MaxAltitude = 1000f,
                    // Allow steeper ground than the vanilla cave does.
                    MaxTerrainDelta = Mathf.Max(zone.m_maxTerrainDelta, 6f),
                    MinDistanceFromSimilar = 800f,
                    Group = LocationName
                };
                ZoneManager.Instance.AddCustomLocation(new CustomLocation(lair, false, cfg));
                Jotunn.Logger.LogInfo($"Yuletide: location {LocationName} added (Mountains x{cfg.Quantity}, {spawners} spawner -> Grinch, {chests} chests -> hoard)");
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("Yuletide: could not add the Grinch lair. " + e);
            }
            finally
            {
                // Release errors are swallowed so cleanup cannot throw out of Add.
                try { zone?.m_prefab.Release(); } catch { }
            }
        }

        private static GameObject Swap(GameObject old, string prefabName)
        {
            var prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning($"Yuletide: Grinch lair: {prefabName} missing, kept {old.name}");
                return null;
            }
            var planted = UnityEngine.Object.Instantiate(prefab, old.transform.parent);
            planted.name = prefabName; // loses the (Clone) suffix
            planted.transform.localPosition = old.transform.localPosition;
            planted.transform.localRotation = old.transform.localRotation;
            planted.transform.localScale = old.transform.localScale;
            UnityEngine.Object.DestroyImmediate(old);
            return planted;
        }

        // Gift props and a tree beside the hoard chest.
        private static void PileOfLoot(Transform chest)
        {
            // Offsets are added to the chest's local position in its parent's axes, not rotated
            // with the chest. A chest at (2, 0, 3) puts the tree at (-0.4, 0, 2.5). Any missing
            // prefab is skipped.
            var parent = chest.parent;
            var c = chest.localPosition;
            void Put(string prefab, Vector3 offset, float yaw)
            {
                var p = PrefabManager.Instance.GetPrefab(prefab);
                if (p == null) return;
                var g = UnityEngine.Object.Instantiate(p, parent);
                g.name = prefab;
                g.transform.localPosition = c + offset;
                g.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            }
            Put("piece_gift1", new Vector3(-0.9f, 0f, 0.6f), 20f);
            Put("piece_gift2", new Vector3(-1.4f, 0f, -0.2f), -35f);
            Put("piece_gift3", new Vector3(-0.8f, 0f, -0.9f), 60f);
            Put("piece_gift1", new Vector3(-1.6f, 0f, 0.9f), 110f);
            Put("piece_xmastree", new Vector3(-2.4f, 0f, -0.5f), 40f);
        }
    }
}
