// Stand-in for Jotunn's CustomItemConversion: an item conversion added to a cooking station's or fermenter's list.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItemConversion
    {
        public ConversionConfig Config { get; }

        public CustomItemConversion(ConversionConfig config)
        {
            Config = config;
        }

        // Adds the conversion to the station prefab once; false while the station or an item is unknown.
        internal bool Apply()
        {
            GameObject station = PrefabManager.Instance.GetPrefab(Config.Station);
            ItemDrop from = PrefabManager.Instance.GetPrefab(Config.FromItem)?.GetComponent<ItemDrop>();
            ItemDrop to = PrefabManager.Instance.GetPrefab(Config.ToItem)?.GetComponent<ItemDrop>();
            string what = $"conversion {Config.FromItem} -> {Config.ToItem} at {Config.Station}";
            if (station == null || from == null || to == null)
            {
                Logger.LogWarning($"{what}: station or item not found");
                return false;
            }
            // This stub applies only cooking and fermenter conversions: a smelter or incinerator
            // config finds no case here and ends at the warning below with false, unlike Jotunn,
            // which also adds those kinds.
            switch (Config)
            {
                case CookingConversionConfig cooking:
                    CookingStation cooker = station.GetComponent<CookingStation>();
                    if (cooker == null)
                    {
                        break;
                    }
                    if (!cooker.m_conversion.Exists(c => c.m_from == from && c.m_to == to))
                    {
                        cooker.m_conversion.Add(new CookingStation.ItemConversion { m_from = from, m_to = to, m_cookTime = cooking.CookTime });
                    }
                    return true;
                case FermenterConversionConfig fermenting:
                    Fermenter fermenter = station.GetComponent<Fermenter>();
                    if (fermenter == null)
                    {
                        break;
                    }
                    if (!fermenter.m_conversion.Exists(c => c.m_from == from && c.m_to == to))
                    {
                        fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = from, m_to = to, m_producedItems = fermenting.ProducedItems });
                    }
                    return true;
            }
            Logger.LogWarning($"{what}: the station has no matching component");
            return false;
        }
    }
}
