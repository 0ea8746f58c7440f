using System.IO;
using Xunit;
using Yuletide.Example;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Yuletide.Tests
{
    /// <summary>The plugin started once, through the example host's start, with a world loaded.</summary>
    public sealed class GameFixture
    {
        public string Root { get; }

        public GameFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "yuletide-tests-" + System.Guid.NewGuid().ToString("N"), "BepInEx");
            // A player's own setting, read at the start: bosses get twice their health.
            Directory.CreateDirectory(Path.Combine(Root, "config"));
            File.WriteAllText(Path.Combine(Root, "config", "elridor.yuletide.cfg"), "[Mob balance]\nVanilla: boss health multiplier = 2\n");
            Host.Start(Root);
            Host.EnterWorld();
            // The creatures the tests bring in must not kill or stagger the one player they share.
            Player.m_localPlayer.SetGodMode(true);
        }
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }
}
