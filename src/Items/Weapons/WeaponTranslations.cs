using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Yuletide.Items.Weapons
{
    /// <summary>English names and descriptions of the weapon roster and the snowball ammo.</summary>
    internal static class WeaponTranslations
    {
        /// <summary>
        /// Keys carry no "$". Item keys are "item_" plus the prefab name lowercased, as
        /// YuleWeapons.Add builds them, so renaming a prefab constant means renaming its two keys
        /// here. The shears' texts live in NewTranslations and are not repeated. The numbers in
        /// the descriptions restate the roster's stats and must be edited with them.
        /// </summary>
        public static void Register()
        {
            CustomLocalization l = LocalizationManager.Instance.GetLocalization();
            // AddTranslation takes the language name by ref.
            string en = "English";
            l.AddTranslation(ref en, new Dictionary<string, string>
            {
                { "item_yulesplitter", "Yule splitter" },
                { "item_yulesplitter_desc", "A broad battleaxe on a candy-striped haft of elder bark. Splits logs and trolls alike." },
                { "item_yulekrampuscleaver", "Krampus cleaver" },
                { "item_yulekrampuscleaver_desc", "A black-metal axe forged around a length of Krampus' chain. His coal still smoulders in the edge." },
                { "item_yuleaurorasplitter", "Aurora splitter" },
                { "item_yuleaurorasplitter_desc", "The Yule splitter reforged with aurora shards. The blade shimmers like the northern lights and bites with frost." },
                { "item_yulemittenfists", "Mitten fists" },
                { "item_yulemittenfists_desc", "Iron knuckles sewn into golden-wool mittens with gingerbread padding. Warm hands, cold punches." },
                { "item_yulejingleknuckles", "Jingle knuckles" },
                { "item_yulejingleknuckles_desc", "Silver knuckles strung with elf bells over a wolf-pelt grip. Every punch rings." },
                { "item_yuleholidayhamclub", "Holiday ham club" },
                { "item_yuleholidayhamclub_desc", "A whole glazed ham bound to a log with bronze bands. Heavy, greasy and surprisingly effective." },
                { "item_yuleemberham", "Ember ham" },
                { "item_yuleemberham_desc", "The holiday ham club, roasted over flametal until it glows. It hits like a falling tree and burns what it hits." },
                { "item_yulecandycanemace", "Candy cane mace" },
                { "item_yulecandycanemace_desc", "A bronze mace twisted into a giant candy cane. Sweet to look at, less so to be hit with." },
                { "item_yulenutcrackerhammer", "Nutcracker hammer" },
                { "item_yulenutcrackerhammer_desc", "A silver sledge shaped like a nutcracker's jaw. It knocks foes back twice as hard as an iron sledge." },
                { "item_yulefrostcandiedstaff", "Frost-candied staff" },
                { "item_yulefrostcandiedstaff_desc", "Yggdrasil wood glazed in frost sap. It hurls shards of candied ice, fed by your eitr." },
                { "item_yuleembergingerbreadgreatsword", "Ember gingerbread greatsword" },
                { "item_yuleembergingerbreadgreatsword_desc", "A two-handed blade of ember-baked gingerbread over flametal. It glows like an open oven and burns what it cuts." },
                { "item_yulesnowballsling", "Snowball sling" },
                { "item_yulesnowballsling_desc", "A woollen sling that throws packed snowballs with a bowman's force. It takes snowball shot, not arrows." },
                { "item_yulesnowballammo", "Snowball shot" },
                { "item_yulesnowballammo_desc", "Snowballs packed hard enough for the snowball sling. Cold, and they sting." },
                { "ammo_yulesnowball", "Snowballs" },
            });
        }
    }
}
