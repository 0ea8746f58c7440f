// Stand-in for the game's Chair: a seat that attaches the player who uses it to its attach point in a sitting pose.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chair";
    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player player) || m_attachPoint == null)
        {
            return false;
        }
        if (Vector3.Distance(player.transform.position, m_attachPoint.position) > m_useDistance + 1f)
        {
            return false;
        }
        player.AttachStart(m_attachPoint, null, false, false, m_inShip, m_attachAnimation, m_detachOffset);
        return true;
    }

    public bool IsInUse()
    {
        foreach (Player player in Player.GetAllPlayers())
        {
            // An attached player sits exactly on his attach point.
            if (player != null && m_attachPoint != null && player.IsAttached()
                && Vector3.Distance(player.transform.position, m_attachPoint.position) < 0.05f)
            {
                return true;
            }
        }
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
