/*
 * Registers English display text for the Yuletide foods, drinks, status effects and the ginger
 * sapling piece, in one batch through Jotunn's localization manager. Each key is a token without
 * its leading dollar sign. For example, "piece_sapling_yuleginger" supplies the text for the
 * "$piece_sapling_yuleginger" name and plant name set on the ginger sapling. Keys mostly come in
 * pairs: a name plus a matching "_desc" or "_tooltip" line. English is the only language supplied.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Yuletide.Items.Food
{
    /// <summary>
    /// Holds no state; all of the text lives in the dictionary literal inside Register.
    /// </summary>
    internal static class FoodTranslations
    {
        /// <summary>
        /// Adds text only and creates no items, pieces or status effects. A token shows this text
        /// only once this has run.
        /// </summary>
        public static void Register()
        {
            // Jotunn's AddTranslation takes the language by reference, so the name has to sit in a
            // local variable rather than be passed as a literal.
            string english = "English";
            // Gets the localization object the batch below is added to.
            var loc = LocalizationManager.Instance.GetLocalization();
            // Descriptions may hold Unity rich-text color tags and \n line breaks. The figures in
            // them (+5% movement speed, +1 comfort, +10% stamina regeneration, +10% melee damage)
            // are plain text, so nothing here keeps them in step with any gameplay value. A key
            // renamed here must also be renamed wherever its "$" token is used, or that token no
            // longer finds this text.
            loc.AddTranslation(ref english, new Dictionary<string, string>
            {
                {"item_yule_chestnut", "Sweet chestnut"},
                {"item_yule_chestnut_desc", "Glossy nuts in a prickly burr, gathered under the beeches. Roast them on a cooking station."},
                {"item_yule_roastchestnuts", "Roast chestnuts"},
                {"item_yule_roastchestnuts_desc", "Scored, roasted and burst open. Hot enough to warm your hands through the shell."},
                {"item_yule_fruitcakeslice", "Fruitcake"},
                {"item_yule_fruitcakeslice_desc", "Dark, sticky and full of candied fruit. This one you can actually eat."},

                // Goat milk
                {"item_yule_goatmilk", "Goat milk"},
                {"item_yule_goatmilk_desc", "A pail of rich, creamy milk from a Golden Goat. It smells faintly of hay and cinnamon."},

                {"item_yule_cookies", "Gingerbread cookies"},
                {"item_yule_cookies_desc", "Iced gingerbread stars and rounds tied up in a red ribbon.\n<color=orange>Jolly stride</color>: +5% movement speed while this food lasts."},
                {"item_yule_logcake", "Honey log cake"},
                {"item_yule_logcake_desc", "Rolled honey sponge under a bark of berry ganache, dusted with sugar snow.\n<color=orange>Hearth cheer</color>: +1 comfort while this food lasts."},
                {"item_yule_figgypudding", "Figgy pudding"},
                {"item_yule_figgypudding_desc", "Dark, dense and studded with fruit, with white icing poured over the top. Bring some out."},
                {"item_yule_candiedturnip", "Candied turnip"},
                {"item_yule_candiedturnip_desc", "Turnip wedges boiled in syrup until they turn to amber. Surprisingly good."},
                {"item_yule_eggnog", "Eggnog"},
                {"item_yule_eggnog_desc", "Egg, sugar and goat milk whipped to a froth, with a pinch of spice.\n<color=orange>Nog-fuelled</color>: +10% stamina regeneration while this food lasts."},

                {"item_yule_roastboar_raw", "Uncooked holiday boar"},
                {"item_yule_roastboar_raw_desc", "A boar haunch rubbed with barley flour and studded with cloudberries. Bake it in an oven."},
                {"item_yule_roastboar", "Roast holiday boar"},
                {"item_yule_roastboar_desc", "Scored crackling, a sticky cloudberry glaze and enough meat for a feast hall."},
                {"item_yule_tart_raw", "Unbaked sugarplum tart"},
                {"item_yule_tart_raw_desc", "Jotun puff and royal jelly plums under a pastry lattice. Bake it in an oven."},
                {"item_yule_tart", "Sugarplum tart"},
                {"item_yule_tart_desc", "Golden lattice, bubbling purple plums and a crust of sugar that sparkles like frost."},
                {"item_yule_emberpudding", "Ember plum pudding"},
                {"item_yule_emberpudding_desc", "Vineberries and ember gingerbread steamed in the heat of the Ashlands. Its cracks still glow.\n<color=orange>Ember heart</color>: resistant to fire while this food lasts."},

                // Mead
                {"item_yule_spicedmeadbase", "Mead base: Spiced mead"},
                {"item_yule_spicedmeadbase_desc", "Honey, ginger and raspberries waiting in a cask. Let it ferment."},
                {"item_yule_spicedmead", "Spiced mead"},
                {"item_yule_spicedmead_desc", "Hot ginger and honey that burns all the way down. Keeps the cold out."},
                {"item_yule_mulledwinebase", "Mead base: Mulled wine"},
                {"item_yule_mulledwinebase_desc", "Cloudberries, sugar and ginger root waiting in a cask. Let it ferment."},
                {"item_yule_mulledwine", "Mulled wine"},
                {"item_yule_mulledwine_desc", "Dark, sweet and spiced. Warms the blood and puts some weight behind your swing."},

                // Status effects
                {"se_yule_cookies", "Jolly stride"},
                {"se_yule_cookies_tooltip", "A spring in your step from the gingerbread cookies."},
                {"se_yule_logcake", "Hearth cheer"},
                {"se_yule_logcake_tooltip", "Comfort <color=orange>+1</color> (Honey log cake)."},
                {"se_yule_eggnog", "Nog-fuelled"},
                {"se_yule_eggnog_tooltip", "Eggnog keeps you going."},
                {"se_yule_emberpudding", "Ember heart"},
                {"se_yule_emberpudding_tooltip", "The ember plum pudding glows in your belly."},
                {"se_yule_spicedmead", "Spiced mead"},
                {"se_yule_spicedmead_tooltip", "Immune to <color=orange>Cold</color> and <color=orange>Freezing</color>."},
                {"se_yule_mulledwine", "Mulled wine"},
                {"se_yule_mulledwine_tooltip", "Immune to <color=orange>Cold</color> and <color=orange>Freezing</color>. Melee damage <color=orange>+10%</color>."},

                // Cultivator
                {"piece_sapling_yuleginger", "Ginger"},
                {"piece_sapling_yuleginger_desc", "Plant a ginger root. Grows on cultivated ground."},
            });
        }
    }
}
