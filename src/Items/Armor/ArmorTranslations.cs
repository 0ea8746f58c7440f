/*
 * Adds the English display strings for the armor pieces and the set-bonus effects to Jotunn's
 * localization in one call, with no state or logic of its own. The effect keys must match the
 * tokens ArmorSets.Make builds from each set id, so renaming a set id there means renaming its two
 * keys here. The tooltip sentences describe the stats set in ArmorSets.Register but are not
 * generated from them.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Yuletide.Items.Armor
{
    /// <summary>Armor item names, descriptions, and the set-bonus effect
    /// names/tooltips that ArmorSets registers at runtime.</summary>
    internal static class ArmorTranslations
    {
        /// <summary>
        /// Reads nothing from ArmorSets, so the table it builds is the same whether
        /// ArmorSets.Register has run or not.
        /// </summary>
        public static void Register()
        {
            // The entries go into the localization object Jotunn provides for this mod; the table
            // itself is built fresh on each call.
            CustomLocalization l = LocalizationManager.Instance.GetLocalization();
            // The language name is held in a local because AddTranslation takes it by reference,
            // and a string literal cannot be passed with ref.
            string en = "English";
            // Keys leave out the leading $ of the game's tokens: Make sets the Frost effect's
            // m_name to $se_yulesetfrost, which matches the key se_yulesetfrost, and its tooltip
            // to $se_yulesetfrost_tooltip. Entry order does not matter, but the collection
            // initializer calls Add for each pair, so a repeated key throws ArgumentException when
            // Register runs. Tooltip numbers are copied by hand: Frost's eitr multiplier of 1.2
            // reads as 20% faster and its skill modifier of 10 as Elemental magic +10.
            l.AddTranslation(ref en, new Dictionary<string, string>
            {
                { "item_yulesantacoat", "Santa's coat" },
                { "item_yulesantacoat_desc", "The red coat itself: thick wool trimmed with snow-white fur. Wear it with the hat, belt and trousers." },
                { "item_yulesantatrousers", "Santa's trousers" },
                { "item_yulesantatrousers_desc", "Red trousers tucked into polished black boots with fur cuffs and gold buckles." },
                { "item_yuleembersantahat", "Ember Santa hat" },
                { "item_yuleembersantahat_desc", "Santa's hat re-stitched with ember-baked gingerbread and black iron: it glows faintly like a banked hearth." },
                { "item_yuleembersantacoat", "Ember Santa coat" },
                { "item_yuleembersantacoat_desc", "Santa's coat, plated with black iron and lined with ember gingerbread that never cools. Heavy, warm and very hard to cut." },
                { "item_yuleembersantatrousers", "Ember Santa trousers" },
                { "item_yuleembersantatrousers_desc", "Santa's trousers and boots, reinforced in black iron with glowing ember seams." },

                { "item_yuleelfhat", "Elf hat" },
                { "item_yuleelfhat_desc", "A tall green felt hat with a brass bell. Light and quiet, for archers who like to keep moving." },
                { "item_yuleelftunic", "Elf tunic" },
                { "item_yuleelftunic_desc", "A belted green tunic of reindeer hide and golden wool, cut loose at the arms for drawing a bow." },
                { "item_yuleelfleggings", "Elf leggings" },
                { "item_yuleelfleggings_desc", "Striped stockings and soft pointed boots: light on the feet, easy on the stamina." },
                { "item_yuleelfcape", "Elf cape" },
                { "item_yuleelfcape_desc", "A short red wool cape with a fur hem and a jingling clasp. Keeps the cold off." },
                { "item_yulewinterelfhat", "Winter elf hat" },
                { "item_yulewinterelfhat_desc", "The elf hat dyed frost blue and trimmed in silver linen." },
                { "item_yulewinterelftunic", "Winter elf tunic" },
                { "item_yulewinterelftunic_desc", "The elf tunic remade in frost-blue linen over black-iron rings: still light, much tougher." },
                { "item_yulewinterelfleggings", "Winter elf leggings" },
                { "item_yulewinterelfleggings_desc", "Frost-blue leggings and boots, lined with lox fur. Silent on snow." },
                { "item_yulewinterelfcape", "Winter elf cape" },
                { "item_yulewinterelfcape_desc", "A silvery cape lined with lox pelt. The cold slides right off it." },
                { "item_yulekrampushelm", "Krampus helm" },
                { "item_yulekrampushelm_desc", "A horned goat skull bound in black iron. It smells faintly of smoke and birch." },
                { "item_yulekrampuschest", "Krampus harness" },
                { "item_yulekrampuschest_desc", "Black iron plates and Krampus' own chains over a shaggy pelt. Built for long, hard fights." },
                { "item_yulekrampuslegs", "Krampus legs" },
                { "item_yulekrampuslegs_desc", "Fur-wrapped legs with iron greaves and chains that rattle with every step." },
                { "item_yulekrampuscape", "Krampus cape" },
                { "item_yulekrampuscape_desc", "A ragged black pelt with a bundle of birch rods tied on. Warm, if not friendly." },
                { "item_yulekrampusxhelm", "Black Krampus helm" },
                { "item_yulekrampusxhelm_desc", "The Krampus helm re-forged with bloodgold horns. A frost core glints cold behind its eyes." },
                { "item_yulekrampusxchest", "Black Krampus harness" },
                { "item_yulekrampusxchest_desc", "The Krampus harness reforged with bloodgold and moose hide, a frost core set in the chest." },
                { "item_yulekrampusxlegs", "Black Krampus legs" },
                { "item_yulekrampusxlegs_desc", "Bloodgold greaves and moose hide over the Krampus legs, rimed with frost." },
                { "item_yulekrampusxcape", "Black Krampus cape" },
                { "item_yulekrampusxcape_desc", "A scale-hide cape, black as a winter night without stars." },
                { "item_yulewoolhood", "Golden wool hood" },
                { "item_yulewoolhood_desc", "A soft knitted hood. The first garment of a winter mage." },
                { "item_yulewooltunic", "Golden wool robe" },
                { "item_yulewooltunic_desc", "A knitted robe of golden goat wool. Thin armor, but eitr flows easily through it." },
                { "item_yulewooltrousers", "Golden wool trousers" },
                { "item_yulewooltrousers_desc", "Warm knitted trousers and felted boots." },
                { "item_yulewoolcloak", "Golden wool cloak" },
                { "item_yulewoolcloak_desc", "A long knitted cloak. Keeps the cold off and the mind clear." },
                { "item_yulefrosthood", "Frost hood" },
                { "item_yulefrosthood_desc", "The wool hood woven through with frost sap: it never quite thaws." },
                { "item_yulefrostcoat", "Frost robe" },
                { "item_yulefrostcoat_desc", "The wool robe remade in frost-stiffened linen with freeze-gland beads." },
                { "item_yulefrosttrousers", "Frost trousers" },
                { "item_yulefrosttrousers_desc", "Linen trousers rimed with frost sap." },
                { "item_yulefrostmantle", "Frost mantle" },
                { "item_yulefrostmantle_desc", "A mantle that leaves a thin trail of snowflakes." },
                { "item_yuleaurorahood", "Aurora hood" },
                { "item_yuleaurorahood_desc", "Aurora shards sewn into the frost hood shimmer green and violet." },
                { "item_yuleauroracoat", "Aurora robe" },
                { "item_yuleauroracoat_desc", "The frost robe threaded with aurora light and eitr. It hums when you cast." },
                { "item_yuleauroratrousers", "Aurora trousers" },
                { "item_yuleauroratrousers_desc", "Frost trousers with aurora-lit hems." },
                { "item_yuleauroramantle", "Aurora mantle" },
                { "item_yuleauroramantle_desc", "A mantle like a curtain of northern lights." },

                { "se_yulesetsanta", "Santa's outfit" },
                { "se_yulesetembersanta", "Ember Santa" },
                { "se_yulesetembersanta_tooltip", "Carry weight +150. Resistant to cold and fire." },
                { "se_yulesetelf", "Elf" },
                { "se_yulesetelf_tooltip", "Bows +10. Running costs 15% less stamina." },
                { "se_yulesetwinterelf", "Winter elf" },
                { "se_yulesetwinterelf_tooltip", "Bows +15. Running costs 25% less stamina. Resistant to cold." },
                { "se_yulesetkrampus", "Krampus" },
                { "se_yulesetkrampus_tooltip", "Stamina regenerates 15% faster. Resistant to fire." },
                { "se_yulesetkrampusx", "Black Krampus" },
                { "se_yulesetkrampusx_tooltip", "Stamina regenerates 25% faster. Resistant to fire and poison." },
                { "se_yulesetwool", "Golden wool" },
                { "se_yulesetwool_tooltip", "Eitr regenerates 10% faster. Resistant to cold." },
                { "se_yulesetfrost", "Frost" },
                { "se_yulesetfrost_tooltip", "Eitr regenerates 20% faster. Elemental magic +10. Resistant to cold." },
                { "se_yulesetaurora", "Aurora" },
                { "se_yulesetaurora_tooltip", "Eitr regenerates 30% faster. Elemental magic +15. Resistant to cold and lightning." },
                { "se_yulesetsanta_tooltip", "Carry weight +100. Resistant to cold. Carts are easier to pull." },
            });
        }
    }
}
