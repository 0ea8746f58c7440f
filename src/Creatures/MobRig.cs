using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Yuletide.Creatures
{
    /// <summary>
    /// Drives a mob whose body MobSkin replaced with a new skinned model. Every frame, after the
    /// Animator, each vanilla bone takes the turn the animation gives it away from the vanilla
    /// rest pose and carries it onto the new model's rest pose, so the vanilla clips move the new
    /// body. Per bone, flex is the share of its own animated turn it follows (1 all of it, 0 none:
    /// it rides rigidly on its parent); stance and Extra are fixed turns added on top, which the
    /// bones below inherit. Dangles are extra bones hanging in chains from mob bones: spring
    /// points under gravity that swing with the body and are kept out of the capsules around it.
    /// </summary>
    internal class MobRig : MonoBehaviour
    {
        private const float Gravity = 9.81f;
        /// <summary>In rest mode the idle pose is captured this long after spawning at the soonest.</summary>
        private const float CaptureDelay = 0.5f;

        /// <summary>The vanilla skin bones, in the body's bone order.</summary>
        public Transform[] Bones;
        /// <summary>
        /// Per bone (same index as Bones), a local turn added after the stance; a zero quaternion
        /// (default) adds none. Set by scripts running before this one.
        /// </summary>
        public Quaternion[] Extra;
        /// <summary>Clips whose names start with this drive every bone fully (flex 1).</summary>
        public string WholeBodyClips;

        /// <summary>
        /// While it returns true the hips are held at their last pose recorded while it was false.
        /// Set on each instance.
        /// </summary>
        public Func<bool> HoldRoot;
        /// <summary>In rest mode the idle pose is captured only on a frame where this is true (or unset).</summary>
        public Func<bool> CaptureOk;

        /// <summary>
        /// The dangling bones, chain after chain; chain k starts at DangleChainStart[k] and runs to
        /// the next start. Each bone's parent is the one before it, the first one's a mob bone.
        /// </summary>
        public Transform[] DangleBones;
        public int[] DangleChainStart;
        /// <summary>Per dangle, the share of the way back to its rest pose it is pulled over 1/60 s.</summary>
        public float[] DangleStiff;
        /// <summary>Share of a dangle's velocity kept over 1/60 s.</summary>
        public float DangleKeep = 0.9f;
        /// <summary>Share of the body's own travel each frame the dangles are carried along with.</summary>
        public float DangleInert = 0.5f;
        /// <summary>Fastest a dangle moves, in metres per second.</summary>
        public float DangleMaxSpeed = 10f;
        /// <summary>Length and collision passes per frame.</summary>
        public int DangleIters = 3;
        /// <summary>When true the chains also push each other apart, DangleThick each.</summary>
        public bool DangleShared;
        /// <summary>Stiffness added to every dangle while the mob attacks.</summary>
        public float DangleAttackStiff;
        /// <summary>A dangle's own radius, kept clear of the capsules.</summary>
        public float DangleThick = 0.02f;

        [Serializable]
        private class Rule
        {
            public string Clip;
            public float Flex;
            public int[] Bones;
        }

        [SerializeField] private SkinnedMeshRenderer _body;
        [SerializeField] private Quaternion[] _restV;   // per bone, vanilla rest rotation in body space
        [SerializeField] private Quaternion[] _restN;   // per bone, the new model's rest rotation
        [SerializeField] private Vector3[] _posV;       // per bone, vanilla rest position in body space
        [SerializeField] private Vector3[] _posN;       // per bone, the new model's rest position
        [SerializeField] private Vector3[] _localV;     // per bone, vanilla rest position under its parent bone
        [SerializeField] private Vector3[] _localN;     // per bone, the new model's
        [SerializeField] private bool[] _underParent;   // the bone's transform parent is its parent bone
        [SerializeField] private int[] _parent;         // nearest ancestor among Bones, or -1
        [SerializeField] private int[] _order;          // parents before children
        [SerializeField] private float[] _flex;
        [SerializeField] private Quaternion[] _stance;
        [SerializeField] private float _rootScale = 1f;
        [SerializeField] private bool _restMode;
        [SerializeField] private int _hips = -1;
        [SerializeField] private List<Rule> _rules = new List<Rule>();
        [SerializeField] private Vector3[] _dRestPos;
        [SerializeField] private Quaternion[] _dRestRot;
        [SerializeField] private Vector3[] _dTip;       // per dangle, its far end in its own space
        [SerializeField] private Transform[] _capA, _capB;
        [SerializeField] private float[] _capR;

        [NonSerialized] private Animator _an;
        [NonSerialized] private Character _ch;
        [NonSerialized] private Quaternion[] _inRot, _outRot, _anim, _cap, _delta, _deltaOut, _wb, _w;
        [NonSerialized] private Vector3[] _inPos, _outPos;
        [NonSerialized] private float[] _flexNow;
        [NonSerialized] private bool _wrote, _captured, _haveHold;
        [NonSerialized] private float _age;
        [NonSerialized] private Vector3 _holdPos;
        [NonSerialized] private Quaternion _holdRot;
        [NonSerialized] private readonly List<AnimatorClipInfo> _infos = new List<AnimatorClipInfo>();
        [NonSerialized] private Vector3[] _dp, _dPrev, _dTarget;
        [NonSerialized] private float[] _dLen;
        [NonSerialized] private bool _dInit;
        [NonSerialized] private Vector3 _lastRoot;

        /// <summary>
        /// bones are the vanilla skin bones, vanillaBind their vanilla bind poses and bind the new
        /// model's (longer when it has dangles; only the first bones.Length are used here).
        /// rootScale scales the bones' animated travel; restMode means the model was
        /// made in the mob's idle pose, which is then captured live and used as the rest pose.
        /// </summary>
        public void Setup(SkinnedMeshRenderer body, Transform[] bones, Matrix4x4[] vanillaBind, Matrix4x4[] bind,
            float[] flex, float rootScale, bool restMode)
        {
            _body = body;
            Bones = bones;
            int n = bones.Length;
            _rootScale = rootScale > 0f ? rootScale : 1f;
            _restMode = restMode;
            _restV = new Quaternion[n];
            _restN = new Quaternion[n];
            _posV = new Vector3[n];
            _posN = new Vector3[n];
            _localV = new Vector3[n];
            _localN = new Vector3[n];
            _underParent = new bool[n];
            _parent = new int[n];
            _flex = new float[n];
            var index = new Dictionary<Transform, int>();
            for (int i = 0; i < n; i++)
                if (bones[i] != null && !index.ContainsKey(bones[i])) index[bones[i]] = i;

            for (int i = 0; i < n; i++)
            {
                // A bind pose maps body space into the bone's space at rest, so its inverse is the
                // bone's rest placement in body space. Without a new bind pose the vanilla one
                // stands.
                Matrix4x4 v = i < vanillaBind.Length ? vanillaBind[i].inverse : Matrix4x4.identity;
                Matrix4x4 w = i < bind.Length ? bind[i].inverse : v;
                _restV[i] = RotationOf(v);
                _restN[i] = RotationOf(w);
                _posV[i] = v.GetColumn(3);
                _posN[i] = w.GetColumn(3);
                _flex[i] = flex != null && i < flex.Length ? flex[i] : 1f;
                _parent[i] = -1;
                if (bones[i] == null) continue;
                for (Transform t = bones[i].parent; t != null; t = t.parent)
                    if (index.TryGetValue(t, out int p))
                    {
                        _parent[i] = p;
                        break;
                    }
                int pi = _parent[i];
                if (pi >= 0 && bones[i].parent == bones[pi] && Mathf.Max(i, pi) < Mathf.Min(bind.Length, vanillaBind.Length))
                {
                    // The child's rest offset in its parent's space: parent bind times the
                    // child's inverse bind, translation column.
                    _underParent[i] = true;
                    _localV[i] = (vanillaBind[pi] * vanillaBind[i].inverse).GetColumn(3);
                    _localN[i] = (bind[pi] * bind[i].inverse).GetColumn(3);
                }
            }

            int Depth(int i)
            {
                int d = 0;
                for (int p = _parent[i]; p >= 0 && d <= n; p = _parent[p]) d++;
                return d;
            }
            _order = Enumerable.Range(0, n).OrderBy(Depth).ToArray();
            _hips = Array.FindIndex(bones, b => b != null && b.name == "Hips");
            if (_hips < 0) _hips = Array.FindIndex(_parent, p => p < 0);
        }

        /// <summary>Per bone, a fixed local turn of the model's standing pose; null or zero entries add none.</summary>
        public void SetStance(Quaternion[] stance)
        {
            _stance = stance;
        }

        /// <summary>
        /// While a clip of this name plays the named bones follow only flex of their animated
        /// turn, eased in and out with the clip's weight.
        /// </summary>
        public void FlexRule(string clip, float flex, string[] bones)
        {
            var idx = new List<int>();
            foreach (string name in bones)
            {
                int i = Bones == null ? -1 : Array.FindIndex(Bones, b => b != null && b.name == name);
                if (i >= 0) idx.Add(i);
                else Logger.LogWarning($"{name}: no such bone for the '{clip}' flex rule on {gameObject.name}");
            }
            _rules.Add(new Rule { Clip = clip, Flex = flex, Bones = idx.ToArray() });
        }

        /// <summary>The dangling bones as MobSkin made them, with their rest poses.</summary>
        public void SetupDangles(Transform[] dangles, int[] chainStart, float[] stiff)
        {
            DangleBones = dangles;
            DangleChainStart = chainStart;
            DangleStiff = stiff;
            int m = dangles.Length;
            _dRestPos = new Vector3[m];
            _dRestRot = new Quaternion[m];
            _dTip = new Vector3[m];
            for (int j = 0; j < m; j++)
            {
                _dRestPos[j] = dangles[j].localPosition;
                _dRestRot[j] = dangles[j].localRotation;
                // The last piece of a chain has no child to aim with, so its far end continues its
                // own offset from its parent by the same length.
                _dTip[j] = Quaternion.Inverse(_dRestRot[j]) * _dRestPos[j];
            }
        }

        /// <summary>
        /// Capsules the dangles keep out of, each from bone from[i] to bone to[i] with radius[i].
        /// Pairs naming a bone the mob lacks are left out.
        /// </summary>
        public void DangleCapsules(string[] from, string[] to, float[] radius)
        {
            var a = new List<Transform>();
            var b = new List<Transform>();
            var r = new List<float>();
            int n = Mathf.Min(from.Length, Mathf.Min(to.Length, radius.Length));
            for (int i = 0; i < n; i++)
            {
                Transform ta = FindBone(from[i]), tb = FindBone(to[i]);
                if (ta == null || tb == null)
                {
                    Logger.LogWarning($"{gameObject.name}: dangle capsule {from[i]}-{to[i]} has a missing bone, left out");
                    continue;
                }
                a.Add(ta);
                b.Add(tb);
                r.Add(radius[i]);
            }
            _capA = a.ToArray();
            _capB = b.ToArray();
            _capR = r.ToArray();
        }

        private Transform FindBone(string name)
        {
            Transform t = Bones?.FirstOrDefault(x => x != null && x.name == name);
            return t != null ? t : MobPose.Find(transform, name);
        }

        /// <summary>The rotation part of a placement matrix, scale left out.</summary>
        public static Quaternion RotationOfPublic(Matrix4x4 m) => RotationOf(m);

        private static Quaternion RotationOf(Matrix4x4 m)
        {
            Vector3 forward = m.GetColumn(2), up = m.GetColumn(1);
            if (forward.sqrMagnitude < 1e-12f || up.sqrMagnitude < 1e-12f) return Quaternion.identity;
            return Quaternion.LookRotation(forward, up);
        }

        private static bool IsSet(Quaternion q) => q.x != 0f || q.y != 0f || q.z != 0f || q.w != 0f;

        private void Awake()
        {
            _an = GetComponentInChildren<Animator>();
            _ch = GetComponent<Character>();
        }

        private void LateUpdate()
        {
            if (_body == null || Bones == null || _order == null) return;
            int n = Bones.Length;
            if (_inRot == null || _inRot.Length != n)
            {
                _inRot = new Quaternion[n]; _outRot = new Quaternion[n]; _anim = new Quaternion[n];
                _cap = new Quaternion[n]; _delta = new Quaternion[n]; _deltaOut = new Quaternion[n];
                _wb = new Quaternion[n]; _w = new Quaternion[n];
                _inPos = new Vector3[n]; _outPos = new Vector3[n];
                _flexNow = new float[n];
                _wrote = false;
            }
            float dt = Time.deltaTime;
            _age += dt;

            // A bone the Animator left alone this frame still holds what was written last frame;
            // it is put back to last frame's animated pose, so the turns are not added twice.
            if (_wrote)
                for (int i = 0; i < n; i++)
                {
                    Transform b = Bones[i];
                    if (b == null) continue;
                    if (b.localRotation == _outRot[i]) b.localRotation = _inRot[i];
                    if (b.localPosition == _outPos[i]) b.localPosition = _inPos[i];
                }

            // The hips are pinned during the clips HoldRoot names, and recorded otherwise.
            Transform hips = _hips >= 0 ? Bones[_hips] : null;
            if (hips != null && HoldRoot != null)
            {
                if (HoldRoot())
                {
                    if (_haveHold)
                    {
                        hips.localPosition = _holdPos;
                        hips.localRotation = _holdRot;
                    }
                }
                else
                {
                    _holdPos = hips.localPosition;
                    _holdRot = hips.localRotation;
                    _haveHold = true;
                }
            }

            // The animated pose, in body space.
            Transform body = _body.transform;
            Quaternion bodyRot = body.rotation;
            Quaternion toBody = Quaternion.Inverse(bodyRot);
            for (int i = 0; i < n; i++)
            {
                Transform b = Bones[i];
                if (b == null) continue;
                _inRot[i] = b.localRotation;
                _inPos[i] = b.localPosition;
                _anim[i] = toBody * b.rotation;
            }
            if (_restMode && !_captured && _age >= CaptureDelay && (CaptureOk == null || CaptureOk()))
            {
                Array.Copy(_anim, _cap, n);
                _captured = true;
            }
            FlexNow();

            foreach (int i in _order)
            {
                Transform b = Bones[i];
                if (b == null) continue;
                Quaternion rest = _restMode && _captured ? _cap[i] : _restV[i];
                // d is the animation's turn of this bone away from rest; only the part beyond its
                // parent's turn is scaled by flex.
                Quaternion d = _anim[i] * Quaternion.Inverse(rest);
                int p = _parent[i];
                Quaternion own = p >= 0 ? Quaternion.Inverse(_delta[p]) * d : d;
                Quaternion dOut = (p >= 0 ? _deltaOut[p] : Quaternion.identity) *
                    Quaternion.Slerp(Quaternion.identity, own, _flexNow[i]);
                _delta[i] = d;
                _deltaOut[i] = dOut;
                _wb[i] = dOut * _restN[i];
                Quaternion add = Quaternion.identity;
                if (_stance != null && i < _stance.Length && IsSet(_stance[i])) add = _stance[i];
                if (Extra != null && i < Extra.Length && IsSet(Extra[i])) add *= Extra[i];
                // The parent's added turns carry down to this bone.
                _w[i] = (p >= 0 ? _w[p] * Quaternion.Inverse(_wb[p]) : Quaternion.identity) * _wb[i] * add;
                b.rotation = bodyRot * _w[i];
                // A bone keeps the animation's travel away from its vanilla rest, scaled, around
                // the new model's rest, so the new proportions hold while the hips still bob.
                if (_underParent[i])
                {
                    b.localPosition = _localN[i] + (_inPos[i] - _localV[i]) * _rootScale;
                }
                else if (p < 0)
                {
                    Matrix4x4 toLocal = (b.parent != null ? b.parent.worldToLocalMatrix : Matrix4x4.identity) * body.localToWorldMatrix;
                    b.localPosition = toLocal.MultiplyPoint3x4(_posN[i]) +
                        (_inPos[i] - toLocal.MultiplyPoint3x4(_posV[i])) * _rootScale;
                }
                _outRot[i] = b.localRotation;
                _outPos[i] = b.localPosition;
            }
            _wrote = true;

            Dangles(Mathf.Min(dt, 0.05f));
        }

        /// <summary>This frame's flex per bone: the bone's own, overridden by the rules of the clips playing.</summary>
        private void FlexNow()
        {
            int n = _flexNow.Length;
            for (int i = 0; i < n; i++) _flexNow[i] = i < _flex.Length ? _flex[i] : 1f;
            if (_an == null) return;
            foreach (Rule rule in _rules)
            {
                float w = Playing(name => name == rule.Clip);
                if (w <= 0f) continue;
                foreach (int i in rule.Bones)
                    if (i < n) _flexNow[i] = Mathf.Lerp(_flexNow[i], rule.Flex, w);
            }
            if (!string.IsNullOrEmpty(WholeBodyClips))
            {
                float w = Playing(name => name.StartsWith(WholeBodyClips, StringComparison.Ordinal));
                if (w > 0f)
                    for (int i = 0; i < n; i++) _flexNow[i] = Mathf.Lerp(_flexNow[i], 1f, w);
            }
        }

        /// <summary>The largest weight of a playing clip that matches, on either side of a cross fade.</summary>
        private float Playing(Func<string, bool> match)
        {
            float w = 0f;
            _an.GetCurrentAnimatorClipInfo(0, _infos);
            foreach (AnimatorClipInfo k in _infos)
                if (k.clip != null && match(k.clip.name)) w = Mathf.Max(w, k.weight);
            if (_an.IsInTransition(0))
            {
                _an.GetNextAnimatorClipInfo(0, _infos);
                foreach (AnimatorClipInfo k in _infos)
                    if (k.clip != null && match(k.clip.name)) w = Mathf.Max(w, k.weight);
            }
            return Mathf.Clamp01(w);
        }

        private int ChainEnd(int k) => k + 1 < DangleChainStart.Length ? DangleChainStart[k + 1] : DangleBones.Length;

        /// <summary>Where dangle j's far end is: the next piece of its chain, or its own tip.</summary>
        private Vector3 FarEnd(int j, bool last) =>
            last ? DangleBones[j].TransformPoint(_dTip[j]) : DangleBones[j + 1].position;

        /// <summary>
        /// Verlet points at each dangle's far end: carried partly with the body, pulled down and
        /// back towards the animated rest pose, kept at their lengths and out of the capsules;
        /// then each dangle is turned to point at its point.
        /// </summary>
        private void Dangles(float dt)
        {
            if (DangleBones == null || DangleBones.Length == 0 || DangleChainStart == null || _dRestPos == null) return;
            int m = DangleBones.Length;
            if (_dp == null || _dp.Length != m)
            {
                _dp = new Vector3[m]; _dPrev = new Vector3[m]; _dTarget = new Vector3[m]; _dLen = new float[m];
                _dInit = false;
            }
            // Each frame starts from the rest pose under the freshly posed mob bones.
            for (int j = 0; j < m; j++)
            {
                if (DangleBones[j] == null) return;
                DangleBones[j].localPosition = _dRestPos[j];
                DangleBones[j].localRotation = _dRestRot[j];
            }
            for (int k = 0; k < DangleChainStart.Length; k++)
            {
                int end = ChainEnd(k);
                for (int j = DangleChainStart[k]; j < end; j++)
                {
                    _dTarget[j] = FarEnd(j, j == end - 1);
                    _dLen[j] = (_dTarget[j] - DangleBones[j].position).magnitude;
                }
            }

            Vector3 move = transform.position - _lastRoot;
            _lastRoot = transform.position;
            // The first frame and jumps of more than 2 m start from rest.
            if (!_dInit || move.sqrMagnitude > 4f)
            {
                Array.Copy(_dTarget, _dp, m);
                Array.Copy(_dTarget, _dPrev, m);
                _dInit = true;
                move = Vector3.zero;
            }

            if (dt > 0f)
            {
                bool attacking = _ch != null && _ch.InAttack();
                float keep = Mathf.Pow(Mathf.Clamp01(DangleKeep), dt * 60f);
                float maxStep = DangleMaxSpeed * dt;
                Vector3 carry = move * DangleInert;
                Vector3 fall = Vector3.down * (Gravity * dt * dt);
                for (int j = 0; j < m; j++)
                {
                    Vector3 v = (_dp[j] - _dPrev[j]) * keep;
                    if (v.magnitude > maxStep) v = v.normalized * maxStep;
                    _dPrev[j] = _dp[j] + carry;
                    _dp[j] += carry + v + fall;
                    float stiff = (DangleStiff != null && j < DangleStiff.Length ? DangleStiff[j] : 0f) +
                        (attacking ? DangleAttackStiff : 0f);
                    _dp[j] = Vector3.Lerp(_dp[j], _dTarget[j], 1f - Mathf.Pow(1f - Mathf.Clamp01(stiff), dt * 60f));
                }
            }

            for (int it = 0; it < Mathf.Max(1, DangleIters); it++)
            {
                for (int k = 0; k < DangleChainStart.Length; k++)
                {
                    int start = DangleChainStart[k], end = ChainEnd(k);
                    for (int j = start; j < end; j++)
                    {
                        // Each point hangs at its piece's length from the point before it; the
                        // first piece's joint is fixed on its mob bone.
                        Vector3 joint = j == start ? DangleBones[start].position : _dp[j - 1];
                        Vector3 dir = _dp[j] - joint;
                        if (dir.sqrMagnitude > 1e-12f) _dp[j] = joint + dir.normalized * _dLen[j];
                        _dp[j] += OutOfCapsules(_dp[j]);
                    }
                }
                if (DangleShared) Apart();
            }

            // Each piece is turned, parent first, so its far end lies towards its point.
            for (int k = 0; k < DangleChainStart.Length; k++)
            {
                int end = ChainEnd(k);
                for (int j = DangleChainStart[k]; j < end; j++)
                {
                    Transform b = DangleBones[j];
                    Vector3 cur = FarEnd(j, j == end - 1) - b.position, want = _dp[j] - b.position;
                    if (cur.sqrMagnitude < 1e-12f || want.sqrMagnitude < 1e-12f) continue;
                    b.rotation = Quaternion.FromToRotation(cur, want) * b.rotation;
                }
            }
        }

        private Vector3 OutOfCapsules(Vector3 x)
        {
            if (_capA == null) return Vector3.zero;
            Vector3 push = Vector3.zero;
            for (int c = 0; c < _capA.Length; c++)
            {
                if (_capA[c] == null || _capB[c] == null) continue;
                Vector3 a = _capA[c].position, d = _capB[c].position - a;
                float t = Mathf.Clamp01(Vector3.Dot(x - a, d) / Mathf.Max(1e-6f, d.sqrMagnitude));
                Vector3 e = x + push - (a + d * t);
                float el = e.magnitude, need = _capR[c] + DangleThick;
                if (el < need && el > 1e-6f) push += e / el * (need - el);
            }
            return push;
        }

        /// <summary>Points of different chains closer than two thicknesses move apart, half each.</summary>
        private void Apart()
        {
            float min = DangleThick * 2f;
            if (min <= 0f) return;
            for (int k = 0; k < DangleChainStart.Length; k++)
                for (int l = k + 1; l < DangleChainStart.Length; l++)
                    for (int i = DangleChainStart[k]; i < ChainEnd(k); i++)
                        for (int j = DangleChainStart[l]; j < ChainEnd(l); j++)
                        {
                            Vector3 d = _dp[j] - _dp[i];
                            float dl = d.magnitude;
                            if (dl >= min || dl < 1e-6f) continue;
                            Vector3 fix = d / dl * ((min - dl) * 0.5f);
                            _dp[i] -= fix;
                            _dp[j] += fix;
                        }
        }
    }
}
