/*
 * Adds the English display strings for the yule beet and its seeds, the beet, candy cane and
 * chestnut saplings and the grown chestnut tree to the Jotunn localization. The piece and plant
 * names elsewhere refer to these keys with a leading "$".
 */
using System.Collections.Generic;
using Jotunn.Managers;

namespace Yuletide.Items.Food
{
    internal static class PlantTranslations
    {
        public static void Register()
        {
            var loc = LocalizationManager.Instance.GetLocalization();
            // AddTranslation takes the language by ref, so it has to be a local variable rather
            // than a literal.
            string language = "English";
            loc.AddTranslation(ref language, new Dictionary<string, string>
            {
                { "item_yule_beet", "Beet" },
                { "item_yule_beet_desc", "A deep red root, sweet as anything once it's boiled down. Three of them make two sugar in a cauldron." },
                { "item_yule_beetseeds", "Beet seeds" },
                { "item_yule_beetseeds_desc", "Corky little seed clusters. Plant them with the cultivator on tilled ground." },
                { "piece_sapling_yulebeet", "Beets" },
                { "piece_sapling_yulebeet_desc", "Plant beet seeds. Grows on cultivated ground where turnips grow." },
                { "piece_sapling_yulecandycane", "Candy cane" },
                { "piece_sapling_yulecandycane_desc", "Plant a candy cane. Nobody knows why this works. Grows on cultivated ground where carrots grow." },
                { "piece_sapling_yulechestnut", "Sweet chestnut sapling" },
                { "piece_sapling_yulechestnut_desc", "Plant a chestnut. It grows into a sweet chestnut tree that drops burrs under its crown." },
                { "prop_yule_chestnuttree", "Sweet chestnut" }
            });
        }
    }
}
