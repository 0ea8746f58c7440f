using UnityEngine;

namespace Yuletide.Pieces;

/// <summary>
/// A beam stuck to the seat-side board of the sled: walk round to it while the sled lies
/// the wrong way up, press E, and it stands back up on its runners.
/// </summary>
internal class SledRightZone : MonoBehaviour, Hoverable, Interactable
{
    private SledStability _st;

    private void Awake() => _st = GetComponentInParent<SledStability>();

    private string Title() => GetComponentInParent<Piece>() is { } p ? p.m_name : "$piece_yule_sledwood";

    public string GetHoverName() => Localization.instance.Localize(Title());
    public string GetHoverText() => _st == null || !_st.Tipped || _st.Righting
        ? ""
        : Localization.instance.Localize($"{Title()} ($piece_yule_sled_tipped)\n[<color=yellow><b>$KEY_Use</b></color>] $piece_yule_sled_right");

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || _st == null || !_st.Tipped || _st.Righting) return false;
        _st.RequestRight();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public float GetHoverOffset() => 0f;
}
