/*
 * Checks what the fixture's single start left behind. It looks for the config file with the
 * plugin's sections and defaults, an item, a recipe, a status effect, the festive hammer category
 * and pieces, every listed creature prefab, the local player, and English text for two keys.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Yuletide.Tests
{
    [Collection("game")]
    public class StartTests
    {
        /// <summary>
        /// Kept only for Root, where the fixture wrote and then read the config.
        /// </summary>
        private readonly GameFixture _game;

        public StartTests(GameFixture game) { _game = game; }

        /// <summary>
        /// Every creature prefab expected in ZNetScene after start.
        /// </summary>
        private static readonly string[] Creatures =
        {
            "YuleGingerbreadMan", "YuleGingerbreadWarrior", "YuleGingerbreadBrute", "YuleRogueElfScout",
            "YuleRogueElfArcher", "YuleLivingSnowman", "YuleReindeer", "YuleGoat", "YuleRogueElfShaman",
            "YuleGrinch", "YuleEmberGingerbreadMan", "YuleEmberGingerbreadBrute", "YuleKrampus",
            "YuleKrampusDemon", "YuleGiftGoblin", "YuleJackFrost", "YuleMouseKing", "YuleNutcrackerSoldier",
            "YuleMouseSoldier",
        };

        [Fact]
        public void StartBindsConfigAndRegistersEverythingIntoTheGame()
        {
            // The fixture seeded this file with a single boss setting; start must add the plugin's
            // own sections and defaults beside it.
            string cfg = File.ReadAllText(Path.Combine(_game.Root, "config", "elridor.yuletide.cfg"));
            Assert.Contains("[Gingerbread Man]", cfg);
            Assert.Contains("HopAndWobble = true", cfg);

            ObjectDB db = ObjectDB.instance;
            Assert.NotNull(db.GetItemPrefab("YuleGingerbread"));
            Assert.Contains(db.m_recipes, r => r.m_item != null && r.m_item.name == "YuleTurkeyLegClub");
            // Status effects are looked up by the stable hash of their name.
            Assert.NotNull(db.GetStatusEffect("SE_YuleGingerRage".GetStableHashCode()));

            PieceTable hammer = db.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Assert.Contains("Festive", hammer.m_categoryLabels);
            Assert.Contains(hammer.m_pieces, p => p.name == "YuleGingerWall");

            foreach (string name in Creatures)
                Assert.True(ZNetScene.instance.GetPrefab(name) != null, name + " not in ZNetScene");
            Assert.NotNull(Player.m_localPlayer);

            Assert.Equal("Gingerbread", Localization.instance.Localize("$item_yule_gingerbread"));
            Assert.Equal("Rogue Elf Shaman", Localization.instance.Localize("$enemy_yule_rogueelfshaman"));
        }
    }
}
