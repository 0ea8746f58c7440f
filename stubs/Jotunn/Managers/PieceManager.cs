// Stand-in for Jotunn's PieceManager: the mod's pieces, put into their build tool's PieceTable under their
// category (custom categories such as "Festive" get their own tab), with stations and requirements looked up.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();
        private readonly Dictionary<string, Piece.PieceCategory> _categories = new Dictionary<string, Piece.PieceCategory>();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || !customPiece.IsValid())
            {
                Logger.LogWarning("Piece not added: it has no prefab or no Piece");
                return false;
            }
            if (GetPiece(customPiece.PiecePrefab.name) != null)
            {
                Logger.LogWarning($"Piece {customPiece.PiecePrefab.name} not added: one of that name is already added");
                return false;
            }
            _pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            return true;
        }

        public CustomPiece GetPiece(string pieceName)
        {
            return _pieces.Find(piece => piece.PiecePrefab != null && piece.PiecePrefab.name == pieceName);
        }

        // A vanilla category by its name, or a new one after the vanilla ones.
        internal Piece.PieceCategory AddPieceCategory(string name)
        {
            if (Enum.TryParse(name, out Piece.PieceCategory vanilla) && Enum.IsDefined(typeof(Piece.PieceCategory), vanilla))
            {
                return vanilla;
            }
            if (!_categories.TryGetValue(name, out Piece.PieceCategory custom))
            {
                custom = Piece.PieceCategory.Max + 1 + _categories.Count;
                _categories[name] = custom;
            }
            return custom;
        }

        // Each piece gets its station, requirements and category and joins its table once.
        internal void RegisterAll(ObjectDB db)
        {
            foreach (CustomPiece piece in _pieces)
            {
                PieceTable table = FindPieceTable(db, piece.PieceTable);
                if (table == null)
                {
                    Logger.LogWarning($"Piece {piece.PiecePrefab.name}: piece table '{piece.PieceTable}' not found");
                    continue;
                }
                piece.ResolveReferences();
                if (!string.IsNullOrEmpty(piece.Config.Category))
                {
                    piece.Piece.m_category = AddPieceCategory(piece.Config.Category);
                    if (!table.m_categories.Contains(piece.Piece.m_category))
                    {
                        table.m_categories.Add(piece.Piece.m_category);
                        table.m_categoryLabels.Add(piece.Config.Category);
                    }
                }
                if (!table.m_pieces.Contains(piece.PiecePrefab))
                {
                    table.m_pieces.Add(piece.PiecePrefab);
                }
            }
        }

        // A table by its prefab name ("_HammerPieceTable"): a loaded prefab, or the table a tool in the ObjectDB carries.
        private static PieceTable FindPieceTable(ObjectDB db, string name)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab != null && prefab.TryGetComponent(out PieceTable table))
            {
                return table;
            }
            foreach (GameObject item in db.m_items)
            {
                PieceTable carried = item != null && item.TryGetComponent(out ItemDrop tool)
                    ? tool.m_itemData.m_shared.m_buildPieces : null;
                if (carried != null && carried.name == name)
                {
                    return carried;
                }
            }
            return null;
        }
    }
}
