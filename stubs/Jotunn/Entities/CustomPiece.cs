// Stand-in for Jotunn's CustomPiece: a clone of a vanilla piece with its config, placed in a build table when registered.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        // Null when the base piece was not found.
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        internal PieceConfig Config { get; }

        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            Config = pieceConfig;
            PieceTable = pieceConfig.PieceTable;
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            if (PiecePrefab == null)
            {
                Logger.LogError($"CustomPiece {name}: base piece '{baseName}' not found");
                return;
            }
            Piece = PiecePrefab.GetComponent<Piece>();
            if (Piece == null)
            {
                Logger.LogError($"CustomPiece {name}: '{baseName}' has no Piece");
                return;
            }
            pieceConfig.Apply(Piece);
        }

        public bool IsValid() => PiecePrefab != null && Piece != null;

        // The station and requirements by name, looked up now that every item is known.
        internal void ResolveReferences()
        {
            Piece.m_craftingStation = RequirementConfig.Station(Config.CraftingStation, PiecePrefab.name);
            Piece.m_resources = RequirementConfig.Resolve(Config.Requirements, PiecePrefab.name);
        }
    }
}
