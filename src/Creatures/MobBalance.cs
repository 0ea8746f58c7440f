/*
 * Rescales prefab stats in place each time creatures or items finish registering, using the Path
 * of Valheiman or vanilla multipliers as PovActive decides. Apply runs One over the mob and boss
 * lists, then scales the two Krampus Aoe prefabs, then runs Items over the remaining Yuletide
 * items. Original health, damage and food values are cached by instance ID the first time a prefab
 * is seen, so each run scales from those and not from its own last result. One fills MobItems with
 * every item a mob carries, and Items uses that set to skip them, so One must run first.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace Yuletide.Creatures
{
    /// <summary>
    /// Scales the health and damage of the Yuletide mobs and bosses, and the damage and food
    /// values of Yuletide items, from config multipliers. There is a vanilla profile and a
    /// Path of Valheiman profile; Auto picks Path of Valheiman when that mod is installed.
    /// Krampus and his demons get extra late-game multipliers in the vanilla profile.
    /// </summary>
    internal static class MobBalance
    {
        public enum Mode
        {
            Auto,
            Vanilla,
            PathOfValheiman
        }

        /// <summary>
        /// BepInEx plugin GUID, looked up among the Chainloader's loaded plugins to tell whether
        /// that mod is installed.
        /// </summary>
        public const string PovGuid = "treextr.pathofvalheiman";
        private static ConfigEntry<Mode> _mode;
        private static ConfigEntry<float> _vMobHp, _vMobDmg, _vBossHp, _vBossDmg;
        private static ConfigEntry<float> _pMobHp, _pMobDmg, _pBossHp, _pBossDmg;
        private static ConfigEntry<float> _vWeapon, _vFood, _pWeapon, _pFood;
        private static ConfigEntry<float> _vKrampusHp, _vKrampusDmg;

        public static bool PovInstalled => Chainloader.PluginInfos.ContainsKey(PovGuid);
        /// <summary>
        /// False until BindConfig has run; under Auto, the result follows whether the plugin is
        /// loaded at the moment it is asked.
        /// </summary>
        public static bool PovActive => _mode != null && (_mode.Value == Mode.PathOfValheiman
                                         || (_mode.Value == Mode.Auto && PovInstalled));

        /// <summary>
        /// Must run before Apply fires, or Apply returns at once and nothing is scaled.
        /// </summary>
        public static void BindConfig(ConfigFile cfg)
        {
            var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
            _mode = cfg.Bind("Mob balance", "Scaling profile", Mode.Auto,
                new ConfigDescription("Which stat profile the Yuletide mobs use. Auto: the Path of Valheiman profile when that mod is installed, the vanilla profile otherwise. Applied when a world loads.",
                    null, admin));
            _vMobHp = Bind(cfg, "Vanilla: mob health multiplier", 1f, "Health of ordinary Yuletide mobs in the vanilla profile.");
            _vMobDmg = Bind(cfg, "Vanilla: mob damage multiplier", 1f, "Damage of ordinary Yuletide mobs in the vanilla profile.");
            _vBossHp = Bind(cfg, "Vanilla: boss health multiplier", 1f, "Health of Krampus, the Mountain Grump, the Mouse King, Jack Frost and the Ember Brute in the vanilla profile.");
            _vBossDmg = Bind(cfg, "Vanilla: boss damage multiplier", 1f, "Damage of those bosses in the vanilla profile.");
            _pMobHp = Bind(cfg, "Path of Valheiman: mob health multiplier", 1f, "On top of Path of Valheiman's own biome ladder, which already scales these mobs by the biome they stand in.");
            _pMobDmg = Bind(cfg, "Path of Valheiman: mob damage multiplier", 1f, "On top of Path of Valheiman's own biome ladder.");
            _pBossHp = Bind(cfg, "Path of Valheiman: boss health multiplier", 1.45f, "Path of Valheiman gives its own bosses about 1.45 times the health step of ordinary mobs; ours get the same on top of its biome ladder.");
            _pBossDmg = Bind(cfg, "Path of Valheiman: boss damage multiplier", 1f, "On top of Path of Valheiman's own biome ladder.");
            _vWeapon = Bind(cfg, "Vanilla: weapon damage multiplier", 1f, "Damage of Yuletide weapons and ammo in the vanilla profile (they are balanced against the vanilla weapons of their tier).");
            _vFood = Bind(cfg, "Vanilla: food multiplier", 1f, "Health, stamina and eitr of Yuletide food in the vanilla profile.");
            _pWeapon = Bind(cfg, "Path of Valheiman: weapon damage multiplier", 1f, "Damage of Yuletide weapons and ammo with Path of Valheiman. It treats them like vanilla weapons of the same tier, so 1 keeps them level with those.");
            _vKrampusHp = Bind(cfg, "Vanilla: Krampus late-game health multiplier", 1.7f, "Extra health for Krampus and his demons in the vanilla profile (on top of the boss and mob multipliers), for his Ashlands / Deep North tier. 1.7 gives Krampus about 15,300 HP and a demon about 1,020.");
            _vKrampusDmg = Bind(cfg, "Vanilla: Krampus late-game damage multiplier", 1.6f, "Extra damage for Krampus, his burning ground, his death blast and his demons in the vanilla profile, for his Ashlands / Deep North tier.");
            _pFood = Bind(cfg, "Path of Valheiman: food multiplier", 1f, "Health, stamina and eitr of Yuletide food with Path of Valheiman, before its own food setting (which already lowers all food, ours included).");
        }

        /// <summary>
        /// Every float multiplier is held to 0.1–10, so a profile can cut a stat to a tenth or
        /// raise it tenfold, but never zero it.
        /// </summary>
        private static ConfigEntry<float> Bind(ConfigFile cfg, string key, float def, string desc) =>
            cfg.Bind("Mob balance", key, def, new ConfigDescription(desc,
                new AcceptableValueRange<float>(0.1f, 10f),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));

        /// <summary>
        /// Ordinary mobs that get the mob multipliers; the demon is the only entry that also takes
        /// the Krampus factors.
        /// </summary>
        private static readonly string[] Mobs =
        {
            "YuleGingerbreadMan","YuleGingerbreadWarrior","YuleGingerbreadBrute",
            "YuleRogueElfScout","YuleRogueElfArcher","YuleRogueElfShaman",
            "YuleLivingSnowman","YuleGoat","YuleEmberGingerbreadMan","YuleKrampusDemon",
            "YuleGiftGoblin","YuleMouseSoldier"
        };
        /// <summary>
        /// Bosses get the boss multipliers; only YuleKrampus also takes the Krampus factors.
        /// </summary>
        private static readonly string[] Bosses =
        {
            "YuleKrampus","YuleGrinch","YuleMouseKing","YuleJackFrost","YuleEmberGingerbreadBrute"
        };
        /// <summary>
        /// Original health, stamina and eitr of each food item, keyed by instance ID.
        /// </summary>
        private static readonly Dictionary<int, float[]> BaseFood = new Dictionary<int, float[]>();
        /// <summary>
        /// Instance IDs of every item a processed mob carries, Yuletide or not; Items skips these
        /// so no item is scaled both as a mob item and as a weapon.
        /// </summary>
        private static readonly HashSet<int> MobItems = new HashSet<int>();
        private static readonly Dictionary<int, float> BaseHealth = new Dictionary<int, float>();
        /// <summary>
        /// Original damage for mob items, standalone weapons and the Krampus Aoe prefabs alike;
        /// distinct instance IDs keep their keys apart.
        /// </summary>
        private static readonly Dictionary<int, HitData.DamageTypes> BaseDamage =
            new Dictionary<int, HitData.DamageTypes>();

        /// <summary>
        /// Both events trigger a full Apply, so whichever fires last sees every prefab, and the
        /// cached bases keep the second run from stacking on the first.
        /// </summary>
        public static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            CreatureManager.OnCreaturesRegistered += Apply;
            ItemManager.OnItemsRegistered += Apply;
        }
        private static bool _hooked;

        private static void Apply()
        {
            if (_mode == null) return; // config not bound yet
            bool pov = PovActive;
            int n = 0;
            // This multiplier goes on top of the boss and mob multipliers, for Krampus's and
            // his demons' health and damage.
            float kh = pov ? 1f : _vKrampusHp.Value;
            // The Path of Valheiman profile ignores the Krampus factors. With vanilla defaults,
            // the demon gets 1 × 1.7 health and 1 × 1.6 damage.
            float kd = pov ? 1f : _vKrampusDmg.Value;
            foreach (string name in Mobs)
            {
                bool km = name == "YuleKrampusDemon";
                // One returns 0 for a prefab that is absent or has no Humanoid, so n counts only
                // mobs actually set.
                n += One(name, (pov ? _pMobHp.Value : _vMobHp.Value) * (km ? kh : 1f),
                              (pov ? _pMobDmg.Value : _vMobDmg.Value) * (km ? kd : 1f));
            }
            foreach (string name in Bosses)
            {
                bool km = name == "YuleKrampus";
                n += One(name, (pov ? _pBossHp.Value : _vBossHp.Value) * (km ? kh : 1f),
                              (pov ? _pBossDmg.Value : _vBossDmg.Value) * (km ? kd : 1f));
            }

            // Scale Krampus's burning field and death blast, which carry their own m_damage.
            foreach (string aoeName in new[] { "YuleKrampusFireCircle_aoe", "YuleKrampusDeathFire_aoe" })
            {
                GameObject aoePref = PrefabManager.Instance.GetPrefab(aoeName);
                Aoe aoe = aoePref != null ? aoePref.GetComponent<Aoe>() : null;
                if (aoe == null) continue;
                // The Aoe's original damage is stored on first sight, so later runs start from it.
                if (!BaseDamage.TryGetValue(aoePref.GetInstanceID(), out HitData.DamageTypes ba))
                    BaseDamage[aoePref.GetInstanceID()] = ba = aoe.m_damage;
                HitData.DamageTypes d = ba;
                // This matches Krampus's own damage factor, boss damage times kd; the vanilla
                // defaults give 1 × 1.6.
                d.Modify((pov ? _pBossDmg.Value : _vBossDmg.Value) * kd);
                aoe.m_damage = d;
            }
            // Runs after the mob loops, so MobItems is already filled when Items makes its skip
            // test.
            int iw = Items(pov ? _pWeapon.Value : _vWeapon.Value, pov ? _pFood.Value : _vFood.Value);
            Jotunn.Logger.LogInfo($"Yuletide balance: {iw} weapons and foods set");
            Jotunn.Logger.LogInfo($"Yuletide mob balance: {(pov ? "Path of Valheiman" : "vanilla")} profile active (setting {_mode.Value}, Path of Valheiman {(PovInstalled ? "installed" : "not installed")}), {n} mobs set");
        }

        /// <summary>
        /// Scales the food values and weapon damage of Yuletide items that no mob carries.
        /// </summary>
        private static int Items(float weapon, float food)
        {
            // Without ObjectDB the item pass is skipped, and Apply logs 0.
            if (ObjectDB.instance == null) return 0;
            // These two are in neither list. Running One at 1× keeps them at base stats and adds
            // the items they carry to MobItems, so Items skips those items.
            foreach (string npc in new[] { "YuleNutcrackerSoldier", "YuleReindeer" }) One(npc, 1f, 1f);
            int n = 0;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                // The ordinal prefix test keeps only prefabs whose names start with "Yule".
                if (item == null || !item.name.StartsWith("Yule", StringComparison.Ordinal)) continue;
                if (MobItems.Contains(item.GetInstanceID())) continue; // scaled with its mob above
                ItemDrop d = item.GetComponent<ItemDrop>();
                if (d == null) continue;
                ItemDrop.ItemData.SharedData s = d.m_itemData.m_shared;
                int id = item.GetInstanceID();
                // Food wins: an item with any food value is scaled as food even if it also deals
                // damage. Items with neither food nor damage are left untouched.
                if (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f)
                {
                    if (!BaseFood.TryGetValue(id, out float[] b))
                        BaseFood[id] = b = new[] { s.m_food, s.m_foodStamina, s.m_foodEitr };
                    // Values are rounded to whole numbers. With a 0.5 multiplier, a base of 25
                    // gives Round(12.5), which Mathf.Round takes to the even 12.
                    s.m_food = Mathf.Round(b[0] * food);
                    s.m_foodStamina = Mathf.Round(b[1] * food);
                    s.m_foodEitr = Mathf.Round(b[2] * food);
                    n++;
                }
                else if (s.m_damages.GetTotalDamage() > 0f)
                {
                    // Cached on first sight, like food, so later runs scale from the original.
                    if (!BaseDamage.TryGetValue(id, out HitData.DamageTypes b))
                        BaseDamage[id] = b = s.m_damages;
                    HitData.DamageTypes dmg = b;
                    dmg.Modify(weapon);
                    s.m_damages = dmg;
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Returns 1 when the prefab has a Humanoid and 0 otherwise, for Apply's count.
        /// </summary>
        private static int One(string name, float hp, float dmg)
        {
            GameObject go = PrefabManager.Instance.GetPrefab(name);
            Humanoid h = go != null ? go.GetComponent<Humanoid>() : null;
            if (h == null) return 0;
            if (!BaseHealth.TryGetValue(go.GetInstanceID(), out float bh))
                BaseHealth[go.GetInstanceID()] = bh = h.m_health;
            // A cached base of 2000 with hp 1.45 gives 2900; a second Apply still multiplies 2000,
            // not 2900.
            h.m_health = Mathf.Round(bh * hp);
            // Gathers every item the mob could spawn with: default items, random weapons and each
            // random set, skipping null arrays.
            var items = new List<GameObject>();
            if (h.m_defaultItems != null) items.AddRange(h.m_defaultItems);
            if (h.m_randomWeapon != null) items.AddRange(h.m_randomWeapon);
            if (h.m_randomSets != null) foreach (Humanoid.ItemSet s in h.m_randomSets) if (s?.m_items != null) items.AddRange(s.m_items);
            foreach (GameObject pf in items)
            {
                // Recorded before the name filter, so non-Yuletide items carried by mobs are also
                // kept out of Items.
                if (pf != null) MobItems.Add(pf.GetInstanceID());
                // Only Yuletide items with an ItemDrop take the mob's damage factor.
                if (pf == null || !pf.name.StartsWith("Yule", StringComparison.Ordinal)) continue;
                ItemDrop d = pf.GetComponent<ItemDrop>();
                if (d == null) continue;
                int id = pf.GetInstanceID();
                if (!BaseDamage.TryGetValue(id, out HitData.DamageTypes bd))
                    BaseDamage[id] = bd = d.m_itemData.m_shared.m_damages;
                HitData.DamageTypes dd = bd;
                dd.Modify(dmg);
                d.m_itemData.m_shared.m_damages = dd;
            }
            return 1;
        }
    }
}
