using System.Linq;
using UnityEngine;
using Yuletide.Util;

namespace Yuletide.Creatures;

/// <summary>
///     A slow pulse of healing for any rogue elf (Scout or Shaman) below full health within range,
///     a fixed amount each, on a fixed interval. Runs only on the peer that owns the network object.
/// </summary>
internal class ElfHealer : MonoBehaviour
{
    private Character _character;
    private ZNetView _nview;
    private float _nextHeal;
    public float Range = 15f;
    public float HealAmount = 25f;
    public float Interval = 8f;
    public EffectList HealEffects = new();

    private void Awake()
    {
        _character = GetComponent<Character>();
        _nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        // The cheap timer check comes first. A dead healer stops pulsing.
        if (Time.time < _nextHeal || _character == null || _character.IsDead()) return;
        // Only the owning peer runs the pulse, so each healer heals once per interval rather than
        // once per client.
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
        // The timer is set only after the checks pass, so a peer that gains ownership can heal at
        // once.
        _nextHeal = Time.time + Interval;

        var here = transform.position;
        // The prefab-name prefix matches both rogue elf prefabs, including the healer itself. The
        // range is inclusive, and ToList snapshots the list before any healing.
        foreach (var other in Character.GetAllCharacters().Where(c => c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject).StartsWith("YuleRogueElf") && c.GetHealth() < c.GetMaxHealth() && Vector3.Distance(here, c.transform.position) <= Range).ToList())
        {
            // With the defaults this is 25 HP every 8 s, about 3.1 HP per second for each elf in
            // range.
            other.Heal(HealAmount);
            HealEffects?.Create(other.transform.position, Quaternion.identity);
        }
    }
}
