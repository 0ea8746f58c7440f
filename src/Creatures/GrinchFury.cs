/*
 * Speeds up the boss once it falls below Below (34%) of its health. The owning client detects the
 * threshold and records it in the ZDO. Other clients follow that flag, so every copy applies the
 * boost and plays FuryEffects.
 */
using UnityEngine;
using Jotunn.Managers;

namespace Yuletide.Creatures
{
    internal class GrinchFury : MonoBehaviour
    {
        private const string FuryKey = "yule_grinch_fury";
        private Humanoid _h;
        private ZNetView _nview;
        private bool _furious;
        public float Below = 0.34f;
        public float SpeedUp = 1.35f;
        public EffectList FuryEffects = new EffectList();

        private void Awake()
        {
            _h = GetComponent<Humanoid>();
            _nview = GetComponent<ZNetView>();
        }

        private void Update()
        {
            if (_h == null || _nview == null || !_nview.IsValid() || _h.IsDead()) return;
            bool furious = _nview.GetZDO().GetBool(FuryKey, false);
            // _furious latches locally, so each instance multiplies its speeds only once. A client
            // that loads the Grinch after the flag is set applies the boost on its first Update.
            if (!_furious && (furious || (_nview.IsOwner() && _h.GetHealthPercentage() < Below)))
            {
                _furious = true;
                _h.m_speed *= SpeedUp;
                _h.m_runSpeed *= SpeedUp;
                _h.m_walkSpeed *= SpeedUp;
                if (_nview.IsOwner() && !furious) _nview.GetZDO().Set(FuryKey, true);
                FuryEffects?.Create(transform.position, Quaternion.identity);    // the fury effects, for all
            }
        }
    }
}
