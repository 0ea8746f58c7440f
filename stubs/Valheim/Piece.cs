// Stand-in for the game's Piece: a buildable object with its name, icon, category, costs, station, comfort and creator.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        BuildingWorkbench = 2,
        BuildingStonecutter = 3,
        Furniture = 4,
        Feasts = 5,
        Food = 6,
        Meads = 7,
        Max = 8,
        All = 100
    }

    public enum ComfortGroup
    {
        None,
        Fire,
        Bed,
        Banner,
        Chair,
        Table,
        Carpet
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_canBeRemoved = true;
    public bool m_repairPiece;
    public bool m_primaryTarget;
    public bool m_randomTarget = true;
    public EffectList m_placeEffect = new EffectList();

    [NonSerialized]
    private ZNetView m_nview;
    [NonSerialized]
    private long m_creator;

    private void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("creator", uid);
        }
    }

    public long GetCreator()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            return m_nview.GetZDO().GetLong("creator", m_creator);
        }
        return m_creator;
    }

    public bool IsPlacedByPlayer()
    {
        return GetCreator() != 0L;
    }

    public static void GetAllComfortPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (piece != null && piece.m_comfort > 0 && piece.gameObject.activeInHierarchy
                && Vector3.Distance(p, piece.transform.position) < radius)
            {
                pieces.Add(piece);
            }
        }
    }
}
