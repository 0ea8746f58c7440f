// Stand-in for Jotunn's CraftingStations and PieceTables: the prefab names of the game's stations and build tables.
namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
        public const string Forge = "forge";
        public const string Stonecutter = "piece_stonecutter";
        public const string Cauldron = "piece_cauldron";
        public const string BlackForge = "blackforge";
        public const string GaldrTable = "piece_magetable";
    }

    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
        public const string Cultivator = "_CultivatorPieceTable";
    }
}
