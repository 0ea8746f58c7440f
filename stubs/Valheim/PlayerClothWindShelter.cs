// Stand-in for the game's PlayerClothWindShelter: tells a worn cloth how much wind reaches its player (none under a roof).
using System;
using UnityEngine;

public class PlayerClothWindShelter : MonoBehaviour
{
    [NonSerialized]
    private Player m_player;

    public void SetPlayer(Player player)
    {
        m_player = player;
    }
}
