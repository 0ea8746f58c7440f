/*
 * Registers the Yuletide mod with BepInEx and Jötunn. Awake binds every configuration entry, adds
 * English strings, installs hooks and Harmony patches, and only then subscribes to two Jötunn
 * events. Items, pieces and status effects are registered when vanilla prefabs become available,
 * and creatures when vanilla creatures do. Each of those handlers unsubscribes itself at the end,
 * so it runs once. After creature registration, vanilla sounds are scrubbed from each named mob
 * prefab. A further handler is then subscribed, which binds the altar boss and logs whether each
 * mob reached ZNetScene.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Reflection;
using UnityEngine;
using Yuletide.Creatures;
using Yuletide.Items;
using Yuletide.Items.Weapons;
using Yuletide.Items.Armor;
using Yuletide.Items.Food;

namespace Yuletide
{
    /// <summary>
    /// Holds the English display strings, keyed by the token names that the items, pieces,
    /// creatures, events and status effects refer to.
    /// </summary>
    internal static class Translations
    {
        /// <summary>
        /// Called once from Awake, before any prefab or creature registration runs.
        /// </summary>
        public static void Register()
        {
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            string english = "English";
            // The language name is passed by ref, as AddTranslation requires, so it is kept in a
            // local variable.
            loc.AddTranslation(ref english, new System.Collections.Generic.Dictionary<string, string>
            {
                { "piece_yule_gingerwall", "Gingerbread wall" },
                { "piece_yule_gingerwall_desc", "A thick baked gingerbread panel, framed in piped icing." },
                { "piece_yule_gingerwallhalf", "Gingerbread half wall" },
                { "piece_yule_gingerwallhalf_desc", "Half a gingerbread wall. Still iced on both sides." },
                { "piece_yule_gingerwallsmall", "Small gingerbread wall" },
                { "piece_yule_gingerwallsmall_desc", "A one-by-one gingerbread panel for filling the odd gap." },
                { "piece_yule_gingerwindow", "Gingerbread window wall" },
                { "piece_yule_gingerwindow_desc", "A gingerbread wall with a window of red boiled-sugar glass." },
                { "piece_yule_gingerroof26", "Gingerbread roof 26°" },
                { "piece_yule_gingerroof26_desc", "Cookie shingles on a gingerbread deck, with icing dripping off the eaves." },
                { "piece_yule_gingerroof45", "Gingerbread roof 45°" },
                { "piece_yule_gingerroof45_desc", "A steep run of cookie shingles. Snow and icing slide right off." },
                { "piece_yule_gingerridge26", "Gingerbread ridge 26°" },
                { "piece_yule_gingerridge26_desc", "Roof ridge capped with piped icing and a row of gumdrops." },
                { "piece_yule_gingerridge45", "Gingerbread ridge 45°" },
                { "piece_yule_gingerridge45_desc", "Steep roof ridge capped with piped icing and a row of gumdrops." },
                { "piece_yule_gingerfloor", "Gingerbread floor" },
                { "piece_yule_gingerfloor_desc", "Four sturdy gingerbread boards, baked hard as core wood." },
                { "piece_yule_gingerstair", "Gingerbread stairs" },
                { "piece_yule_gingerstair_desc", "Gingerbread steps with iced edges, so nobody misses one." },
                { "piece_yule_gingerbeam", "Gingerbread beam" },
                { "piece_yule_gingerbeam_desc", "A square gingerbread beam trimmed with icing beads." },
                { "piece_yule_gumdroplampwall", "Gumdrop wall lamp" },
                { "piece_yule_gumdroplampwall_desc", "A glowing gumdrop on a candy cane arm. Never needs fuel." },
                { "piece_yule_gumdroplamppost", "Gumdrop lamp post" },
                { "piece_yule_gumdroplamppost_desc", "A glowing gumdrop on a peppermint post. Never needs fuel." },
                { "piece_yule_candycanefence", "Candy cane fence" },
                { "piece_yule_candycanefence_desc", "Peppermint rails on a hooked candy cane post, tied with a bow." },
                { "piece_yule_candycanegate", "Candy cane gate" },
                { "piece_yule_candycanegate_desc", "A tall gate of peppermint bars between iced gingerbread rails." },
                { "piece_yule_candycanepillar", "Candy cane pillar" },
                { "piece_yule_candycanepillar_desc", "A twisted peppermint column, as strong as iron." },
                { "piece_yule_peppermintfloor", "Peppermint floor tile" },
                { "piece_yule_peppermintfloor_desc", "Sugar-brick block topped with four peppermint swirls. Hard as stone." },
                { "item_yule_gingerroot", "Ginger root" },
                { "item_yule_gingerroot_desc", "A knobbly root that bites back. Bakers swear by it." },
                { "item_yule_sugar", "Sugar" },
                { "item_yule_sugar_desc", "A little sack of sugar, boiled down from swamp beets. Santa always has some." },
                { "item_yule_coalkrampus", "Coal of Krampus" },
                { "item_yule_coalkrampus_desc", "A lump of coal that never stops smouldering. Meant for the naughty." },
                { "item_yule_krampuschain", "Krampus chain" },
                { "item_yule_krampuschain_desc", "Rusted links from a Krampus demon's chain. Still cold to the touch." },
                { "item_yule_frostsap", "Frost-candied sap" },
                { "item_yule_frostsap_desc", "Mistlands sap boiled with sugar until it froze into amber candy." },
                { "item_yule_embergingerbread", "Ember gingerbread" },
                { "item_yule_embergingerbread_desc", "Baked in the fires of the Ashlands. The cracks still glow." },
                { "item_yule_aurorashard", "Aurora shard" },
                { "item_yule_aurorashard_desc", "A crystal that holds the northern lights. Hums faintly at night." },
                { "item_yule_santahat", "Santa hat" },
                { "item_yule_santahat_desc", "Red, warm and slightly too big. Ho ho ho." },
                { "item_yule_santabelt", "Santa belt" },
                { "item_yule_santabelt_desc", "A broad black belt built for carrying a whole sack of presents." },
                { "se_yule_santabelt_tooltip", "+50 carry weight" },
                { "npc_yule_santa", "Santa" },
                { "npc_yule_santa_talk1", "Ho ho ho! Mind the reindeer, they kick." },
                { "npc_yule_santa_talk2", "The elves ran off with half my workshop. Rogues, the lot of them." },
                { "npc_yule_santa_talk3", "Seen any gingerbread running about? They were supposed to stay on the plate." },
                { "npc_yule_santa_talk4", "I keep a list. You know the one." },
                { "npc_yule_santa_greet1", "Ho ho ho! Have you been good this year?" },
                { "npc_yule_santa_greet2", "Ah, a traveller! Warm your hands by the fire." },
                { "npc_yule_santa_bye1", "Merry Christmas!" },
                { "npc_yule_santa_bye2", "Stay off the naughty list!" },
                { "npc_yule_santa_trade1", "Let's see what's left in the sack." },
                { "npc_yule_santa_trade2", "Everything handmade. Mostly by elves." },
                { "npc_yule_santa_buy1", "A fine choice! Ho ho!" },
                { "npc_yule_santa_buy2", "Wear it well." },
                { "npc_yule_santa_sell1", "Candy canes! The elves will want these back." },
                { "npc_yule_santa_sell2", "Ooh, I'll take that." },
                { "item_yule_gingerbread", "Gingerbread" },
                { "item_yule_gingerbread_desc", "Still warm, somehow. Smells of ginger, honey and mischief." },
                { "item_yule_icing", "Icing" },
                { "item_yule_icing_desc", "Sticky sugar icing scraped off a gingerbread man. Good for decorating." },
                { "enemy_yule_gingerbreadman", "Gingerbread Man" },
                { "enemy_yule_gingerbreadwarrior", "Gingerbread Warrior" },
                { "item_yule_gumdrop", "Gumdrop" },
                { "item_yule_gumdrop_desc", "A handful of chewy gumdrops. Far too pretty to eat." },
                { "item_yule_trophy_gingerbreadwarrior", "Gingerbread Warrior trophy" },
                { "item_yule_trophy_gingerbreadwarrior_desc", "Its candy cane horns are still sticky." },
                { "enemy_yule_gingerbreadbrute", "Gingerbread Brute" },
                { "item_yule_trophy_gingerbreadbrute", "Gingerbread Brute trophy" },
                { "item_yule_trophy_gingerbreadbrute_desc", "A cracked slab of giant gingerbread. Still smells of the oven." },
                { "item_yule_present", "Wrapped present" },
                { "item_yule_present_desc", "Shake it. Something rattles. Use it to unwrap it: there's something you've found before inside." },
                { "msg_yule_present_open", "You unwrap the present:" },
                { "msg_yule_present_empty", "The present is empty. Go and discover something first!" },
                { "enemy_yule_rogueelfscout", "Rogue Elf" },
                { "enemy_yule_rogueelfarcher", "Rogue Elf Archer" },
                { "item_yule_candycane", "Candy cane" },
                { "item_yule_candycane_desc", "Striped, sticky and suspiciously sharp at one end." },
                { "item_yule_elfbell", "Elf bell" },
                { "item_yule_elfbell_desc", "A tiny brass bell from a rogue elf's hat. It still jingles." },
                { "msg_yule_elf_stole", "A Rogue Elf stole your" },
                { "enemy_yule_livingsnowman", "Living Snowman" },
                { "item_yule_snowball", "Snowball" },
                { "item_yule_snowball_desc", "Packed hard by a snowman's mittens. It never quite melts." },
                { "item_yule_tophat", "Snowman's top hat" },
                { "item_yule_tophat_desc", "Tall, black and a little frosty. Very distinguished." },
                { "enemy_yule_reindeer", "Reindeer" },
                { "item_yule_reindeerhide", "Reindeer hide" },
                { "item_yule_reindeerhide_desc", "Thick, warm and soft. Good for winter gear and harnesses." },
                { "item_yule_reindeerantler", "Reindeer antler" },
                { "item_yule_reindeerantler_desc", "A branching antler, shed in the snow." },
                { "enemy_yule_goat", "Golden Goat" },
                { "item_yule_wool", "Golden wool" },
                { "item_yule_wool_desc", "Straw-scented golden wool from a Golden Goat. Warm and itchy." },
                { "item_yule_goatmeat", "Goat meat" },
                { "item_yule_goatmeat_desc", "Raw meat from a Golden Goat. Cook it first." },
                { "item_yule_cookedgoatmeat", "Cooked goat meat" },
                { "item_yule_cookedgoatmeat_desc", "Roasted goat, smelling faintly of straw and cloves." },
                { "enemy_yule_rogueelfshaman", "Rogue Elf Shaman" },
                { "item_yule_trophy_rogueelf", "Rogue Elf trophy" },
                { "item_yule_trophy_rogueelf_desc", "A pointy-eared head in a jingling hat. It still looks smug." },
                { "item_yule_turkeyleg", "Turkey leg club" },
                { "item_yule_turkeyleg_desc", "A roast drumstick the size of your arm. Hit things with it, or while holding it press its hotbar key again (or Y) to eat it (+10 HP)." },
                { "item_yule_turkeybone", "Turkey bone" },
                { "item_yule_turkeybone_desc", "All that's left of a turkey leg club. Still good for bonking." },
                { "msg_yule_ate_turkey", "You ate the turkey leg. Delicious." },
                { "item_yule_fruitcake", "Fruitcake brick" },
                { "item_yule_fruitcake_desc", "Dense enough to stop a troll. Throw it, then go and pick it back up: it never breaks." },
                { "item_yule_iciclespear", "Icicle spear" },
                { "item_yule_iciclespear_desc", "A lance of never-melting ice. Thrown, it shatters into a spray of icicle shards." },
                { "event_yuleelfambush_start", "Bells jingle in the dark... Rogue Elves are sneaking up on your camp!" },
                { "event_yuleelfambush_end", "The elves have scattered into the night." },
                { "event_yulegingerbreaduprising_start", "Run, run, as fast as you can! The gingerbread are coming!" },
                { "event_yulegingerbreaduprising_end", "The gingerbread uprising has crumbled." },
                { "event_yulesnowstormsiege_start", "A howling snowstorm rolls in, and something is moving in it..." },
                { "event_yulesnowstormsiege_end", "The storm passes. The snowmen have melted away." },
                { "event_yuleelfwarband_start", "War bells ring! A Rogue Elf warband is marching on you!" },
                { "event_yuleelfwarband_end", "The warband retreats to its stolen workshop." },
                { "se_yule_gingerrage", "Gingerbread rage" },
                { "se_yule_gingerrage_desc", "Furious at the loss of a little one. Hits much harder." },
                { "se_yule_krampushooked", "Hooked" },
                { "se_yule_krampushooked_desc", "Krampus' chain has you. He is reeling you in." },
            });
        }
    }

    /// <summary>
    /// Jötunn is a hard dependency, so this plugin loads after it. The MobBalance GUID is a soft
    /// dependency, which orders loading after that plugin when it is installed without requiring
    /// it. EveryoneMustHaveMod with Minor strictness makes connecting peers both run the mod and
    /// match at the major.minor level, currently 0.8.
    /// </summary>
    [BepInPlugin(YuletidePlugin.PluginGUID, YuletidePlugin.PluginName, YuletidePlugin.PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency(MobBalance.PovGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    internal class YuletidePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// This GUID is also used as the Harmony instance id in Awake, and BepInEx names the
        /// plugin's config file after it.
        /// </summary>
        public const string PluginGUID = "elridor.yuletide";
        public const string PluginName = "Yuletide";
        public const string PluginVersion = "0.8.4";

        /// <summary>
        /// Assigned at the start of Awake and null before that.
        /// </summary>
        internal static YuletidePlugin Instance;
        /// <summary>
        /// Section "Gingerbread Man", key "HopAndWobble", default true. Bound in Awake, so it is
        /// null until then.
        /// </summary>
        internal static ConfigEntry<bool> GingerbreadWobble;

        private void Awake()
        {
            Instance = this;
            // Bind returns the existing value from the config file when there is one, and
            // otherwise writes the default.
            GingerbreadWobble = Config.Bind("Gingerbread Man", "HopAndWobble", true,
                "Gingerbread Men hop and wobble as they move (visual only).");
            // All configuration is bound here, before the Jötunn events are subscribed at the end
            // of Awake. This way any registration handler runs with its entries already bound.
            Items.SantaGear.BindConfig(Config);
            Santa.BindConfig(Config);
            Items.TurkeyLegClub.BindConfig(Config);
            Items.Presents.BindConfig(Config);
            Events.YuleRaids.BindConfig(Config);
            Pieces.Decorations.BindConfig(Config);
            Pieces.Sleds.BindConfig(Config);
            MobBalance.BindConfig(Config);
            NaughtyListDrops.BindConfig(Config);
            Translations.Register();
            NewTranslations.Register();
            GrinchLair.Hook();
            // PatchAll applies every Harmony patch class in this assembly under the plugin GUID.
            new Harmony(PluginGUID).PatchAll(typeof(YuletidePlugin).Assembly);
            // Attached to the plugin's own GameObject, so it shares that object's lifetime.
            SelfTest.Install(gameObject);

            // These two subscriptions come last in Awake. PrefabManager here is the same Jötunn
            // type as the unqualified PrefabManager used in the handler.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            CreatureManager.OnVanillaCreaturesAvailable += OnVanillaCreaturesAvailable;
        }

        /// <summary>
        /// Runs each registration in a fixed sequence. Custom items, status effects and weapons
        /// come before armour, gear, Santa and building pieces, and food is registered last.
        /// </summary>
        private void OnVanillaPrefabsAvailable()
        {
            YuleItems.Register();
            Grinch.RegisterItems();
            SantaExtras.RegisterItems();
            MoreMobs.RegisterItems();
            SE_GingerRage.Register();
            SE_KrampusHooked.Register();
            TurkeyLegClub.Register();
            FruitcakeBrick.Register();
            IcicleSpear.Register();
            YuleWeapons.Register();
            YuleArmor.Register();
            SantaGear.Register();
            Santa.Register();
            Pieces.GingerbreadSet.Register();
            Pieces.Decorations.Register();
            Pieces.Sleds.Register();
            SantaCamp.RegisterPieceProps();
            YuleFood.Register();
            // Unsubscribing means a later raise of this event does not register everything a
            // second time.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
        }

        /// <summary>
        /// Each creature registration is followed by a lookup that logs whether CreatureManager now
        /// knows that name. This also covers names added by MoreMobs, through MoreMobs.All.
        /// </summary>
        private void OnVanillaCreaturesAvailable()
        {
            GingerbreadMan.Register();
            LogRegistered("YuleGingerbreadMan");
            GingerbreadWarrior.Register();
            LogRegistered("YuleGingerbreadWarrior");
            GingerbreadBrute.Register();
            LogRegistered("YuleGingerbreadBrute");
            RogueElfScout.Register();
            LogRegistered("YuleRogueElfScout");
            RogueElfArcher.Register();
            LogRegistered("YuleRogueElfArcher");
            LivingSnowman.Register();
            LogRegistered("YuleLivingSnowman");
            Reindeer.Register();
            // Called right after Reindeer.Register and before the reindeer is logged.
            SantaCamp.RegisterCreatureProps();
            LogRegistered("YuleReindeer");
            YuleGoat.Register();
            LogRegistered("YuleGoat");
            RogueElfShaman.Register();
            LogRegistered("YuleRogueElfShaman");
            Grinch.Register();
            LogRegistered("YuleGrinch");
            // A single Register call that is followed by log lines for two creature names.
            EmberGingerbread.Register();
            LogRegistered("YuleEmberGingerbreadMan");
            LogRegistered("YuleEmberGingerbreadBrute");
            MoreMobs.Register();
            foreach (string n in MoreMobs.All) LogRegistered(n);
            // Unsubscribed before the sound scrubbing, so this handler does not repeat even if a
            // later step throws.
            CreatureManager.OnVanillaCreaturesAvailable -= OnVanillaCreaturesAvailable;

            // Strip vanilla sounds from the mob prefabs and log how many were removed.
            foreach (string mobName in MobPrefabNames)
            {
                // A name that was never registered returns null and is skipped without a log line.
                GameObject mobPrefab = CreatureManager.Instance.GetCreaturePrefab(mobName);
                if (mobPrefab != null)
                    Jotunn.Logger.LogInfo($"Yuletide: {mobName}: {MobFx.ScrubVanillaSounds(mobPrefab)} vanilla sounds removed");
            }

            // Subscribed only after creature registration has run, and only once, because this
            // handler has already removed itself.
            CreatureManager.OnCreaturesRegistered += OnCreaturesRegistered;
        }

        /// <summary>
        /// Used both for sound scrubbing after creature registration and for the ZNetScene presence
        /// log. Adding a mob requires adding its prefab name here for either step to cover it.
        /// </summary>
        private static readonly string[] MobPrefabNames =
        {
            "YuleGingerbreadMan", "YuleGingerbreadWarrior", "YuleGingerbreadBrute",
            "YuleRogueElfScout", "YuleRogueElfArcher", "YuleLivingSnowman",
            "YuleReindeer", "YuleGoat", "YuleRogueElfShaman", "YuleGrinch",
            "YuleEmberGingerbreadMan", "YuleEmberGingerbreadBrute",
            "YuleKrampus", "YuleKrampusDemon", "YuleGiftGoblin",
            "YuleJackFrost", "YuleMouseKing", "YuleNutcrackerSoldier",
            "YuleMouseSoldier",
        };

        /// <summary>
        /// Logs true or false for each name. A registration failure therefore shows in the log
        /// without stopping the handler.
        /// </summary>
        private static void LogRegistered(string name)
        {
            Jotunn.Logger.LogInfo($"Yuletide: {name} registered = {CreatureManager.Instance.GetCreature(name) != null}");
        }

        /// <summary>
        /// Has no unsubscribe, so it runs on every raise of the event. The altar boss binding is
        /// not guarded by the ZNetScene check.
        /// </summary>
        private static void OnCreaturesRegistered()
        {
            Pieces.Decorations.BindAltarBoss();

            // ZNetScene.instance can be null, for example outside a loaded world. In that case the
            // presence log is skipped after the altar binding has already run.
            if (ZNetScene.instance == null) return;
            foreach (string name in MobPrefabNames)
                Jotunn.Logger.LogInfo($"Yuletide: {name} in ZNetScene = {ZNetScene.instance.GetPrefab(name) != null}");
        }
    }
}
