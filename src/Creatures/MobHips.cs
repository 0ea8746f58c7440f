/*
 * Holds a creature's Hips bone in the last pose seen under other clips while the creature's own
 * clips play. When a MobRig is present, it instead hands the rig its own-clip check and a capture
 * condition (no Character, or not attacking and moving under 0.3 m/s), and LateUpdate does
 * nothing. The negative execution order runs its LateUpdate ahead of scripts with the default
 * order.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Yuletide.Creatures
{
    [DefaultExecutionOrder(-200)]
    internal class MobHips : MonoBehaviour
    {
        private Animator _an;
        private Transform _hips;
        private Vector3 _pos;
        private Quaternion _rot;
        private bool _have;
        private MobRig _rig;

        private readonly List<AnimatorClipInfo> _infos = new List<AnimatorClipInfo>();

        public static void Ensure(GameObject mob)
        {
            // A component is added only when none exists, so each mob has one however often this
            // is called.
            if (mob.GetComponent<MobHips>() == null)
                mob.AddComponent<MobHips>();
        }
        private void Awake()
        {
            _an = GetComponentInChildren<Animator>();
            if (_an != null)
                _hips = MobPose.Find(_an.transform, "Hips");
            _rig = GetComponentInChildren<MobRig>();
            Character ch = GetComponent<Character>();
            if (_rig != null && _an != null)
            {
                _rig.HoldRoot = Own;
                _rig.CaptureOk = () => ch == null || (!ch.InAttack() && ch.GetVelocity().magnitude < 0.3f);
            }
        }
        // Own clips only, in the current state or the one being transitioned to.
        private bool Own()
        {
            // The clip list is reused on each call instead of being allocated again.
            _an.GetCurrentAnimatorClipInfo(0, _infos);
            foreach (AnimatorClipInfo k in _infos)
                if (k.clip != null && IsOwn(k.clip.name))
                    return true;
            if (!_an.IsInTransition(0))
                return false;
            _an.GetNextAnimatorClipInfo(0, _infos);
            foreach (AnimatorClipInfo k in _infos)
                if (k.clip != null && IsOwn(k.clip.name))
                    return true;
            return false;
        }
        private static bool IsOwn(string clip)
        {
            // The match is an ordinal prefix test, so any clip starting with YuleKrampus_ counts,
            // plus the single clip YuleDemon_Cast.
            return clip.StartsWith("YuleKrampus_", StringComparison.Ordinal) || clip == "YuleDemon_Cast";
        }
        private void LateUpdate()
        {
            if (_an == null || _hips == null || _rig != null)
                return;
            // Outside own clips the pose is recorded every frame. Inside them the pose is written
            // back, but only once a pose has been recorded.
            if (!Own())
            {
                _pos = _hips.localPosition;
                _rot = _hips.localRotation;
                _have = true;
                return;
            }
            if (_have)
            {
                _hips.localPosition = _pos;
                _hips.localRotation = _rot;
            }
        }
    }
}
