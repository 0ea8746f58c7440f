/*
 * Registers the mod's English display text with the Jotunn localization manager. One static method
 * gets a CustomLocalization object and gives it a single dictionary that maps token keys to the
 * strings players see. The keys cover enemy names, trophies and other items with their
 * descriptions, buildable pieces, hover prompts, the start and end banners of events, and status
 * messages. The strings are plain data: any figures they mention, such as stack counts or comfort
 * bonuses, set no game value here. The text can only be looked up after Register has run.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using System.Collections.Generic;

namespace Yuletide
{
    /// <summary>
    /// Holds no fields or state and is never instantiated. Because it is internal, only code in
    /// this assembly can reach Register.
    /// </summary>
    internal static class NewTranslations
    {
        /// <summary>
        /// Builds the whole table first and passes it over in one AddTranslation call, not key by
        /// key. If building the dictionary fails, none of these strings are added. Keys follow a
        /// prefix scheme: enemy_, item_, piece_, msg_ and event_. The suffix _desc marks the
        /// description that goes with a name key. Suffixes such as _use, _ride, _sit and _hitch
        /// mark interaction prompts, and _start and _end mark the two banners of an event. Calling
        /// Register again would submit the same keys a second time.
        /// </summary>
        public static void Register()
        {
            // The localization object comes from the LocalizationManager singleton and is fetched
            // with no arguments. The language is therefore not chosen here; it is named in the
            // AddTranslation call that follows.
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            // Only the "English" table is registered, and the language is matched by that exact
            // name. The collection initializer calls Add once for each pair, so a duplicate key
            // throws an ArgumentException when Register runs; it does not quietly replace the
            // earlier entry. Search for a key before adding it. Valheim looks text up by a dollar
            // sign followed by the key, so a reference that still uses an old key name would stop
            // matching after a rename. Some values, such as the grump and goblin theft messages
            // and the bell and ticket messages, end without an object or with a colon, so they
            // read as the start of a longer line; keep that shape when rewording them. Numbers in
            // the prose, such as 12 and 24 stacks, Comfort +2 and +2 golden wool, must be kept in
            // line by hand with the real values.
            localization.AddTranslation("English", new Dictionary<string, string>
            {
                { "enemy_yule_grinch", "Mountain Grump" },
                { "item_yule_trophy_grinch", "Mountain Grump trophy" },
                { "item_yule_trophy_grinch_desc", "A sour green face with a sneer that even death couldn't wipe off. Santa pays well for it." },
                { "msg_yule_grinch_cheer", "The Mountain Grump stole your holiday cheer!" },
                { "msg_yule_grinch_stole", "The Mountain Grump snatched your" },
                { "piece_yule_grinchhoard", "Mountain Grump's hoard" },
                { "enemy_yule_embergingerbreadman", "Ember Gingerbread Man" },
                { "enemy_yule_embergingerbreadbrute", "Ember Gingerbread Brute" },
                { "event_yuleemberuprising_start", "The air smells of burnt sugar... the Ember Gingerbread are rising!" },
                { "event_yuleemberuprising_end", "The ember uprising has burnt itself out." },
                { "enemy_yule_krampus", "Krampus" },
                { "enemy_yule_krampusdemon", "Krampus demon" },
                { "enemy_yule_giftgoblin", "Gift-goblin" },
                { "enemy_yule_jackfrost", "Jack Frost" },
                { "enemy_yule_mouseking", "Mouse King" },
                { "enemy_yule_nutcracker", "Nutcracker soldier" },
                { "enemy_yule_mousesoldier", "Mouse soldier" },
                { "item_yule_trophy_krampus", "Krampus horns" },
                { "item_yule_trophy_krampus_desc", "Long black horns, still warm. Santa will pay handsomely for proof." },
                { "item_yule_trophy_jackfrost", "Jack Frost's crown" },
                { "item_yule_trophy_jackfrost_desc", "A spiky crown of ice that never melts. It hums faintly in a blizzard." },
                { "item_yule_trophy_mouseking", "Mouse King trophy" },
                { "item_yule_trophy_mouseking_desc", "The Mouse King's whiskered head, still wearing its jewelled crown and ermine collar." },
                { "msg_yule_giftgoblin_stole", "A Gift-goblin grabbed your" },
                { "piece_yule_krampusaltar", "Krampus altar" },
                { "piece_yule_krampusaltar_desc", "Black stone bound in chain, with bowls of Krampus coal. Offer a naughty list to call Krampus. Bring friends." },
                { "piece_yule_krampusaltar_use", "Offer the naughty list" },
                { "msg_yule_krampus_summoned", "Chains rattle in the dark... Krampus is coming!" },
                { "event_yulekrampusnight_start", "The fog thickens and chains rattle... it's Krampus Night!" },
                { "event_yulekrampusnight_end", "The demons slink back into the dark." },
                { "event_yulemouseking_start", "Squeaking from every corner... the Mouse King's army is coming! The nutcracker soldiers march to defend you." },
                { "event_yulemouseking_end", "The Mouse King's army has scattered." },
                { "item_yule_reindeerharness", "Reindeer harness" },
                { "item_yule_reindeerharness_desc", "A red woven halter with a brass bell. Use it next to a wild reindeer to tame it on the spot." },
                { "item_yule_sleighbell", "Sleigh bell" },
                { "item_yule_sleighbell_desc", "Ring it and every tamed reindeer within earshot comes trotting to follow you." },
                { "item_yule_naughtylist", "Naughty list" },
                { "item_yule_naughtylist_desc", "A long scroll of names, many struck through in red. Offered at the Krampus altar, it calls him. Creatures of the Deep North, and now and then of the Ashlands, carry one." },
                { "item_yuleshears", "Wool shears" },
                { "item_yuleshears_desc", "Spring-bowed iron shears. Use them on a Golden Goat to shear its wool without harming it, once a day." },
                { "msg_yule_harness_none", "There's no wild reindeer close enough." },
                { "msg_yule_harness_tamed", "The reindeer accepts the harness." },
                { "piece_yule_sledwood", "Mountain sled" },
                { "piece_yule_sledwood_desc", "Frost-bitten timber, warm furs and a snarling carved prow. One seat and a sturdy chest. Pull it yourself, or hitch a tamed reindeer at its front and ride. Glides over snow." },
                { "piece_yule_sledreinforced", "Mistlands sleigh" },
                { "piece_yule_sledreinforced_desc", "Dark wood curled like a swan's neck and inlaid with glowing crystal. Seats two on green cushions, with a rune chest behind. Carries more, and its load drags less." },
                { "piece_yule_sledroyal", "Santa's sleigh" },
                { "piece_yule_sledroyal_desc", "Red lacquer, gilded runners, candy canes and garlands. Seats three, takes two reindeer, and its gift chest is the roomiest of all. The lightest to pull." },
                { "msg_yule_sled_hitched", "Your reindeer takes the shafts." },
                { "msg_yule_sled_ride", "W/S to go and stop, A/D to steer, Jump to get off" },
                { "piece_yule_sled_storage", "Sled storage" },
                { "piece_yule_sled_ride", "Ride" },
                { "piece_yule_sled_sit", "Sit" },
                { "piece_yule_sled_hitch", "Hitch reindeer" },
                { "piece_yule_sled_unhitch", "Unhitch reindeer" },
                { "piece_yule_sled_right", "Right sled" },
                { "piece_yule_sled_tipped", "tipped over" },
                { "msg_yule_sled_noreindeer", "No tamed reindeer nearby." },
                { "msg_yule_sled_full", "Every harness on this sled is taken." },
                { "msg_yule_sled_unhitched", "The reindeer step out of the harness." },
                { "msg_yule_sled_usehitch", "Unhitch the reindeer at the front of the sled first." },
                { "msg_yule_sled_tipped", "The sled tips and you jump clear!" },
                { "msg_yule_sled_slipped", "The sled snagged and the reindeer slipped the harness." },
                { "msg_yule_sled_handpulled", "Let go of the sled before you hitch a reindeer." },
                { "msg_yule_sled_stuck", "The sled is caught, the reindeer waits for it." },
                { "msg_yule_bell_called", "Reindeer coming:" },
                { "msg_yule_bell_none", "No tamed reindeer heard the bell." },
                { "msg_yule_goat_sheared", "You shear the goat: +2 golden wool." },
                { "msg_yule_goat_shorn", "This goat was shorn today already." },
                { "item_yule_goldenticket", "Golden ticket" },
                { "item_yule_goldenticket_desc", "A shining ticket found folded inside a present. Use it for three presents' worth of your best finds and a purse of coins, or sell it to Santa." },
                { "msg_yule_goldenticket_found", "There's a golden ticket inside!" },
                { "msg_yule_goldenticket_redeemed", "Golden ticket:" },
                { "piece_yule_wreath", "Holly wreath" },
                { "piece_yule_wreath_desc", "A ring of fresh fir with pinecones, holly, little bells and a velvet bow. Hang it on a wall." },
                { "piece_yule_stocking", "Christmas stocking (valknut)" },
                { "piece_yule_stocking_desc", "A red wool stocking stitched with a valknut. It holds two things. Hang it up and Santa leaves a treat in it each morning." },
                { "piece_yule_stocking_stag", "Christmas stocking (stag)" },
                { "piece_yule_stocking_stag_desc", "A sea-green wool stocking with a stag in a knotwork ring. It holds two things. Hang it up and Santa leaves a treat in it each morning." },
                { "piece_yule_stocking_snowflake", "Christmas stocking (snowflake)" },
                { "piece_yule_stocking_snowflake_desc", "A green wool stocking with a white snowflake and a fur cuff. It holds two things. Hang it up and Santa leaves a treat in it each morning." },
                { "piece_yule_stocking_tree", "Christmas stocking (world tree)" },
                { "piece_yule_stocking_tree_desc", "A green wool stocking stitched with Yggdrasil. It holds two things. Hang it up and Santa leaves a treat in it each morning." },
                { "piece_yule_nutcracker", "Nutcracker guard" },
                { "piece_yule_nutcracker_desc", "A painted wooden nutcracker in a red coat and tall black hat, his sword drawn. He guards the door all winter." },
                { "piece_yule_nutcracker_viking", "Viking nutcracker" },
                { "piece_yule_nutcracker_viking_desc", "A carved nutcracker jarl in an antlered helm, spear and banner in hand, on a rune-cut plinth with two lanterns burning at his feet." },
                { "piece_yule_mistletoe", "Mistletoe" },
                { "piece_yule_mistletoe_desc", "A sprig of white-berried mistletoe on a short string. Hang it from a beam or ceiling; it sways in the wind and when anyone brushes past." },
                { "piece_yule_snowman", "Snowman" },
                { "piece_yule_snowman_desc", "Three balls of packed snow in a horned helm, with a fur scarf, twig arms, a round shield and a hammer charm on his rope belt. He never melts indoors." },
                { "piece_yule_advent", "Advent calendar" },
                { "piece_yule_advent_desc", "Twenty-four little doors. Open one each day for a treat; the last one is the best." },
                { "msg_yule_advent_open", "Open door" },
                { "msg_yule_advent_tomorrow", "Today's door is open. Come back tomorrow." },
                { "piece_yule_tree", "Christmas tree" },
                { "piece_yule_tree_desc", "A tall fir in a ring of stones, hung with crystal lights that twinkle through the night, under a carved horned topper. Comfort +2." },
                { "piece_yule_garland", "Fir garland" },
                { "piece_yule_garland_desc", "Four metres of fir in two swags, with bows, baubles, bells and candy canes." },
                { "piece_yule_giftchest", "Gift-box chest" },
                { "piece_yule_giftchest_desc", "A wrapped present the size of a chest. Lift the lid: it holds 12 stacks." },
                { "piece_yule_giftchestlarge", "Large gift-box chest" },
                { "piece_yule_giftchestlarge_desc", "An enormous wrapped present with a gold bow. It holds 24 stacks." },
                { "piece_yule_yuleloghearth", "Great log hearth" },
                { "piece_yule_yuleloghearth_desc", "A fieldstone hearth round a great birch log carved with runes. Burns wood, and you can cook over it. Comfort +2." },
                { "piece_yule_lanternpost", "Holly lamp post" },
                { "piece_yule_lanternpost_desc", "A timber lamp post on a stone footing, its holly-wreathed lantern hung on a chain from the arm. It never needs fuel." },
                { "piece_yule_lanternhang", "Hanging holly lantern" },
                { "piece_yule_lanternhang_desc", "A holly-wreathed lantern on a short iron chain. Hang it from a beam or ceiling; it never needs fuel and sways in the wind." },
                { "piece_yule_paintcantrap", "Paint can trap" },
                { "piece_yule_paintcantrap_desc", "A heavy can of paint hung from a gallows. When something nasty walks underneath, it swings down: BONK. The paint slows them like tar." },
                { "piece_yule_auroralights", "Aurora lights" },
                { "piece_yule_auroralights_desc", "A string of frosted glass lights that drift through the colours of the northern lights." }
            });
        }
    }
}
