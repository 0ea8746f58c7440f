using System.Linq;
using UnityEngine;

namespace Yuletide.Creatures
{
    // Bow stance for a bone-driven archer, applied after the animator in LateUpdate during bow
    // attacks: the body and head turn toward the aim, the left arm reaches forward with the bow
    // held upright through the LeftHand attach, and the right hand is drawn by two-bone IK to
    // an anchor by the neck, with a short snap back at the release. The pose is weighted in
    // over DrawStart and out after the hold.
    [DefaultExecutionOrder(1000)]
    internal class ArcherBowPose : MonoBehaviour
    {
        private Character _character;
        private Transform _spine2, _spine3, _neck, _head, _lUp, _lLo, _lHand, _lMid,
            _rUp, _rLo, _rHand, _rMid, _lAttach;
        private bool _ok;
        private bool _wasAttacking;
        private MobClips _clips;
        private float _t0;
        private float _weight;

        // The hand's rest grip on the prebuilt bow.
        public Quaternion BowInHand = Quaternion.identity;
        public float DrawStart = 0.12f, DrawEnd = 0.55f, Release = 0.62f, Hold = 0.95f;

        private void Awake()
        {
            _character = GetComponent<Character>();
            _clips = GetComponent<MobClips>();
            var visual = transform.Find("Visual");
            var all = (visual != null ? visual : transform).GetComponentsInChildren<Transform>(true);
            Transform F(string n) => all.FirstOrDefault(t => t.name == n);
            _spine2 = F("spine2"); _spine3 = F("spine3"); _neck = F("neck"); _head = F("head");
            _lUp = F("l_upperarm"); _lLo = F("l_lowerarm"); _lHand = F("l_hand"); _lMid = F("l_middle1");
            _rUp = F("r_upperarm"); _rLo = F("r_lowerarm"); _rHand = F("r_hand"); _rMid = F("r_middle1");
            _lAttach = F("LeftHand_Attach");
            // Any missing bone disables the pose entirely.
            _ok = new[] { _spine2, _spine3, _neck, _head, _lUp, _lLo, _lHand, _lMid, _rUp, _rLo, _rHand, _rMid, _lAttach }.All(t => t != null);
            if (!_ok)
            {
                Jotunn.Logger.LogWarning("Yuletide: ArcherBowPose: Fuling bones not found, keeping the clip's pose");
            }
        }

        private static float Smooth(float e0, float e1, float x)
        {
            float v = Mathf.Clamp01((x - e0) / (e1 - e0));
            return v * v * (3f - 2f * v);
        }

        // Rotate a bone so its child aims along dir, blended.
        private static void Aim(Transform bone, Transform child, Vector3 dir, float w)
        {
            Vector3 cur = child.position - bone.position;
            // FromToRotation has no defined result for a zero vector, so the bone is left as it
            // is.
            if (cur.sqrMagnitude < 1e-10f || dir.sqrMagnitude < 1e-10f)
            {
                return;
            }
            var rot = Quaternion.FromToRotation(cur, dir) * bone.rotation;
            bone.rotation = Quaternion.Slerp(bone.rotation, rot, w);
        }

        // Blended world-space twist of a bone.
        private static void Turn(Transform bone, Quaternion worldDelta, float w)
        {
            bone.rotation = Quaternion.Slerp(bone.rotation, worldDelta * bone.rotation, w);
        }

        private void LateUpdate()
        {
            if (!_ok || _character == null)
            {
                return;
            }
            bool attacking = _character.InAttack() && !_character.IsDead();
            var cur = _clips != null ? _clips.Current : null;
            // With MobClips present and enabled, only clips flagged Bow get the pose. Without it,
            // any attack does.
            if (_clips != null && _clips.enabled && (cur == null || !cur.Bow))
            {
                attacking = false;                      // bow pose is for bow attacks only
            }
            float drawEnd = DrawEnd, release = Release, hold = Hold;
            if (cur != null && cur.Bow)
            {
                drawEnd = cur.BowDrawEnd; release = cur.BowRelease; hold = cur.BowHold;
            }
            // _t0 is set only when an attack begins, so t counts from the start of the current
            // attack.
            if (attacking && !_wasAttacking)
            {
                _t0 = Time.time;
            }
            _wasAttacking = attacking;
            float t = Time.time - _t0;
            // Weight ramps from 0 to 1 over DrawStart seconds from the attack start, then falls to
            // 0 between hold and hold + 0.25. With the default Hold of 0.95 it starts dropping at
            // 0.95 s and reaches 0 at 1.2 s.
            float target = attacking ? Smooth(0f, DrawStart, t) * (1f - Smooth(hold, hold + 0.25f, t)) : 0f;
            // Limits how fast the weight changes: 8 per second while attacking, 5 per second
            // after. An interrupted attack fades out over about 0.2 s instead of snapping back to
            // the clip.
            _weight = Mathf.MoveTowards(_weight, target, Time.deltaTime * (attacking ? 8f : 5f));
            float W = _weight;
            // At near-zero weight the animator's pose is left untouched.
            if (W <= 0.001f)
            {
                return;
            }

            Vector3 up = Vector3.up;
            // Tilts the aim slightly above horizontal.
            Vector3 facing = (transform.forward + up * 0.06f).normalized;
            Vector3 right = Vector3.Cross(up, facing).normalized;

            // Body and head to face the aim.
            Turn(_spine2, Quaternion.AngleAxis(22f, up), W);
            Turn(_spine3, Quaternion.AngleAxis(26f, up) * Quaternion.AngleAxis(-6f, right), W);
            Turn(_head, Quaternion.AngleAxis(-40f, up), W);

            // Left arm reaches forward; the hand turns the bow upright through the attach point.
            Aim(_lUp, _lLo, facing - right * 0.04f, W);
            Aim(_lLo, _lHand, facing, W);
            {
                Vector3 dir = (up + facing * 0.05f).normalized;
                Vector3 level = Vector3.ProjectOnPlane(-facing, dir).normalized;
                // The hand is set so that its child attach, rotated by BowInHand, ends at
                // LookRotation(dir, …). A bow resting at BowInHand under the attach then points up
                // with its back toward the archer's rear.
                Quaternion grip = Quaternion.LookRotation(dir, Vector3.Cross(dir, level)) * Quaternion.Inverse(BowInHand) * Quaternion.Inverse(_lAttach.localRotation);
                _lHand.rotation = Quaternion.Slerp(_lHand.rotation, grip, W);
            }

            // Right hand: drawn from the bow to an anchor by the neck, with a short snap back
            // and up at the release.
            float dr = Smooth(DrawStart, drawEnd, t);                                  // hand goes to the anchor
            // Release offset rises over 0.08 s and decays between release + 0.12 and release +
            // 0.30. At full strength it moves the hand 0.10 back and 0.03 up.
            float ro = Smooth(release, release + 0.08f, t) * (1f - Smooth(release + 0.12f, release + 0.30f, t));
            Vector3 bp = _lHand.position;
            Vector3 anchor = _neck.position + up * 0.05f + facing * 0.03f + right * 0.02f;
            Vector3 pos = Vector3.Lerp(bp - facing * 0.05f, anchor, dr)
                - facing * (0.10f * ro) + up * (0.03f * ro);
            // Pole places the elbow out to the right, a little up and behind.
            Vector3 pole = right + up * 0.4f - facing * 0.6f;
            TwoBone(_rUp, _rLo, _rHand, pos, pole, W);
            Aim(_rHand, _rMid, facing, W);
        }

        // Classic analytic two-bone IK: upper+mid (+ hand) reach target, pole kept sensible.
        private static void TwoBone(Transform upper, Transform mid, Transform end, Vector3 target, Vector3 pole, float w)
        {
            float la = Vector3.Distance(upper.position, mid.position);
            float lb = Vector3.Distance(mid.position, end.position);
            Vector3 root = upper.position;
            Vector3 d = target - root;
            // Keeps the target distance inside what the two bones can span, so the triangle always
            // exists. For la 0.3 and lb 0.25 it is held within 0.0501 to 0.5499.
            float dist = Mathf.Clamp(d.magnitude, Mathf.Abs(la - lb) + 1e-4f, la + lb - 1e-4f);
            Vector3 axis = d.normalized;
            // Law of cosines: cosine of the angle at the root between the target axis and the
            // upper bone.
            float cos = Mathf.Clamp((la * la + dist * dist - lb * lb) / (2f * la * dist), -1f, 1f);
            float h = Mathf.Sqrt(Mathf.Max(0f, 1f - cos * cos));
            Vector3 bendDir = Vector3.ProjectOnPlane(pole, axis).normalized;
            Vector3 newMid = root + axis * (la * cos) + bendDir * (la * h);
            Aim(upper, mid, newMid - root, w);
            // Must run after the upper bone's Aim, because it reads the mid position that Aim has
            // just moved.
            Aim(mid, end, root + axis * dist - mid.position, w);
        }
    }
}
