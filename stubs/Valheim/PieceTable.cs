// Stand-in for the game's PieceTable: the pieces a build tool offers, sorted into categories.
using System.Collections.Generic;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public bool m_useCategories = true;
    public bool m_canRemovePieces = true;
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public Piece.PieceCategory m_selectedCategory;

    public List<Piece> GetPiecesInCategory(Piece.PieceCategory category)
    {
        List<Piece> pieces = new List<Piece>();
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null && piece.m_enabled
                && (!m_useCategories || category == Piece.PieceCategory.All || piece.m_category == category))
            {
                pieces.Add(piece);
            }
        }
        return pieces;
    }

    public void SetCategory(int index)
    {
        if (index >= 0 && index < m_categories.Count)
        {
            m_selectedCategory = m_categories[index];
        }
    }
}
