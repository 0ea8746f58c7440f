// Stand-in for the game's SE_Rested: the Rested effect, lasting longer the more comfort is around the player.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;

    private const float ComfortRadius = 10f;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (character is Player player)
        {
            int comfort = CalculateComfortLevel(player);
            m_ttl = m_baseTTL + Mathf.Max(0, comfort - 1) * m_TTLPerComfortLevel;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int CalculateComfortLevel(Player player)
    {
        if (player == null)
        {
            return 0;
        }
        // This stub ignores shelter. The game's SE_Rested adds one level for being sheltered and
        // counts comfort pieces only then.
        List<Piece> pieces = new List<Piece>();
        Piece.GetAllComfortPiecesInRadius(player.transform.position, ComfortRadius, pieces);
        Dictionary<Piece.ComfortGroup, int> best = new Dictionary<Piece.ComfortGroup, int>();
        int ungrouped = 0;
        foreach (Piece piece in pieces)
        {
            if (piece.m_comfortGroup == Piece.ComfortGroup.None)
            {
                ungrouped += piece.m_comfort;
                continue;
            }
            best.TryGetValue(piece.m_comfortGroup, out int have);
            best[piece.m_comfortGroup] = Mathf.Max(have, piece.m_comfort);
        }
        int level = 1 + ungrouped;
        foreach (int value in best.Values)
        {
            level += value;
        }
        return level;
    }
}
