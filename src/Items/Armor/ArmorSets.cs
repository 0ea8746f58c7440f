/*
 * Builds one stat-changing status effect per armor set, registers each with Jotunn and links item
 * definitions to them. Register must run before Join or Wearing, because it fills the two
 * dictionaries those methods read. Until then every set counts as unknown, so Join clears a
 * piece's set fields and Wearing returns false. A Harmony postfix on the cart's UpdateMass uses
 * Wearing to lighten carts pulled by the local player in the Santa set.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Yuletide.Items.Armor
{
    /// <summary>Three-piece sets. Set size is 3 everywhere: any three pieces that
    /// carry the set's name as their ItemData.m_setName grant its effect.</summary>
    internal static class ArmorSets
    {
        /// <summary>
        /// Set ids. Make derives the effect's object name and tokens from them: EmberSanta gives
        /// SE_YuleSetEmberSanta, $se_yulesetembersanta and $se_yulesetembersanta_tooltip.
        /// </summary>
        public const string Santa = "YuleSetSanta";
        public const string EmberSanta = "YuleSetEmberSanta";
        public const string Elf = "YuleSetElf";
        public const string WinterElf = "YuleSetWinterElf";
        public const string Krampus = "YuleSetKrampus";
        public const string KrampusX = "YuleSetKrampusX";
        public const string Wool = "YuleSetWool";
        public const string Frost = "YuleSetFrost";
        public const string Aurora = "YuleSetAurora";

        /// <summary>
        /// Set id to pieces needed, and set id to its effect; Make writes both, Join and Wearing
        /// only read them.
        /// </summary>
        static readonly Dictionary<string, int> SetSizes = new Dictionary<string, int>();
        static readonly Dictionary<string, SE_Stats> SetEffects = new Dictionary<string, SE_Stats>();

        /// <summary>
        /// Shorthand for one damage type/modifier pair to append to an effect's m_mods.
        /// </summary>
        static HitData.DamageModPair Mod(HitData.DamageType t, HitData.DamageModifier m) => new HitData.DamageModPair { m_type = t, m_modifier = m };

        /// <summary>
        /// Creates the effect, lets setup fill in its stats, registers it with Jotunn, then records
        /// it under id. Name and tokens are set before setup runs, so setup may overwrite them. A
        /// second call with the same id replaces both dictionary entries with the newer effect.
        /// </summary>
        static SE_Stats Make(string id, int size, System.Action<SE_Stats> setup)
        {
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = "SE_" + id;
            se.m_name = "$se_" + id.ToLowerInvariant();
            se.m_tooltip = "$se_" + id.ToLowerInvariant() + "_tooltip";
            se.m_mods = new List<HitData.DamageModPair>();
            setup(se);
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            SetSizes[id] = size;
            SetEffects[id] = se;
            return se;
        }

        /// <summary>
        /// The tooltips in ArmorTranslations restate these numbers by hand and must be kept in
        /// step: Elf's -0.15 run stamina drain is shown as 15% less.
        /// </summary>
        public static void Register()
        {
            Make(Santa, 3, se =>
            {
                se.m_addMaxCarryWeight = 100f;
                se.m_mods.Add(Mod(HitData.DamageType.Frost, HitData.DamageModifier.Resistant));
            });

            Make(EmberSanta, 3, se =>
            {
                se.m_addMaxCarryWeight = 150f;
                se.m_mods.Add(Mod(HitData.DamageType.Frost, HitData.DamageModifier.Resistant));
                se.m_mods.Add(Mod(HitData.DamageType.Fire, HitData.DamageModifier.Resistant));
            });

            Make(Elf, 3, se =>
            {
                se.m_skillLevel = Skills.SkillType.Bows;
                se.m_skillLevelModifier = 10f;
                se.m_runStaminaDrainModifier = -0.15f;
            });

            Make(WinterElf, 3, se =>
            {
                se.m_skillLevel = Skills.SkillType.Bows;
                se.m_skillLevelModifier = 15f;
                se.m_runStaminaDrainModifier = -0.25f;
                se.m_mods.Add(Mod(HitData.DamageType.Frost, HitData.DamageModifier.Resistant));
            });

            Make(Krampus, 3, se =>
            {
                se.m_staminaRegenMultiplier = 1.15f;
                se.m_mods.Add(Mod(HitData.DamageType.Fire, HitData.DamageModifier.Resistant));
            });

            Make(KrampusX, 3, se =>
            {
                se.m_staminaRegenMultiplier = 1.25f;
                se.m_mods.Add(Mod(HitData.DamageType.Fire, HitData.DamageModifier.Resistant));
                se.m_mods.Add(Mod(HitData.DamageType.Poison, HitData.DamageModifier.Resistant));
            });

            Make(Wool, 3, se =>
            {
                se.m_eitrRegenMultiplier = 1.1f;
                se.m_mods.Add(Mod(HitData.DamageType.Frost, HitData.DamageModifier.Resistant));
            });

            Make(Frost, 3, se =>
            {
                se.m_eitrRegenMultiplier = 1.2f;
                se.m_skillLevel = Skills.SkillType.ElementalMagic;
                se.m_skillLevelModifier = 10f;
                se.m_mods.Add(Mod(HitData.DamageType.Frost, HitData.DamageModifier.Resistant));
            });

            Make(Aurora, 3, se =>
            {
                se.m_eitrRegenMultiplier = 1.3f;
                se.m_skillLevel = Skills.SkillType.ElementalMagic;
                se.m_skillLevelModifier = 15f;
                se.m_mods.Add(Mod(HitData.DamageType.Frost, HitData.DamageModifier.Resistant));
                se.m_mods.Add(Mod(HitData.DamageType.Lightning, HitData.DamageModifier.Resistant));
            });
        }

        public static void Join(ItemDrop.ItemData.SharedData s, string set)
        {
            // An unknown or null set detaches the piece from any set instead of leaving old values
            // behind.
            if (set == null || !SetEffects.ContainsKey(set))
            {
                s.m_setName = "";
                s.m_setSize = 0;
                s.m_setStatusEffect = null;
                return;
            }
            s.m_setName = set;
            s.m_setSize = SetSizes[set];
            s.m_setStatusEffect = SetEffects[set];
            // The effect has no icon of its own: borrow the piece's.
            if (SetEffects[set].m_icon == null && s.m_icons != null && s.m_icons.Length != 0)
            {
                // Only the first joined piece that has icons supplies the icon; later pieces leave
                // it as it is.
                SetEffects[set].m_icon = s.m_icons[0];
            }
        }

        /// <summary>
        /// True when the character has the set's effect active, looked up by the effect's name
        /// hash. A null character gives false, but set must not be null, since the dictionary
        /// lookup throws on a null key.
        /// </summary>
        internal static bool Wearing(Character c, string set)
        {
            if (c == null || !SetEffects.TryGetValue(set, out SE_Stats se))
            {
                return false;
            }
            return c.GetSEMan().HaveStatusEffect(se.NameHash());
        }

        /// <summary>Santa's cart: while the wearer is hooked up, the cart's mass
        /// is multiplied by 0.87 after every UpdateMass.</summary>
        [HarmonyPatch]
        private static class SantaCartPatch
        {
            static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(typeof(Vagon), "UpdateMass");
            /// <summary>
            /// Prepare returning false makes Harmony skip this patch when Vagon has no UpdateMass.
            /// </summary>
            static bool Prepare() => TargetMethod() != null;

            /// <summary>
            /// Runs for every cart, so it checks only the local player and acts just on the cart
            /// that player is attached to.
            /// </summary>
            static void Postfix(Vagon __instance)
            {
                Player p = Player.m_localPlayer;
                if (p == null || !Wearing(p, Santa))
                {
                    return;
                }
                // Only while this player is the one hooked up.
                if (!__instance.IsAttached(p))
                {
                    return;
                }
                // m_body is read by reflection through Traverse; a null body leaves the cart
                // unchanged. For example, a mass of 200 becomes 174.
                Rigidbody body = Traverse.Create(__instance).Field("m_body").GetValue<Rigidbody>();
                if (body != null)
                {
                    body.mass *= 0.87f;
                }
            }
        }
    }
}
