// Stand-in for UnityEngine's animation types: an Animator holds its parameters, controller and playing state; it does not pose bones.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullUpdateTransforms = 1
    }

    public enum AnimatorUpdateMode
    {
        Normal = 0,
        Fixed = 1,
        UnscaledTime = 2
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public enum HumanBodyBones
    {
        Hips = 0, Head = 10, RightHand = 18
    }

    [Serializable]
    public class AnimationEvent
    {
        public float time;
        public string stringParameter = "";
        public int intParameter;
        public Object objectReferenceParameter;
    }

    public class AnimationClip : Object
    {
        private readonly List<(string path, Type type, string property, AnimationCurve curve)> _curves = new List<(string, Type, string, AnimationCurve)>();
        /// <summary>
        /// Nothing in this class adds to this list, so a clip's length here comes from its curves
        /// alone; Unity's clips take events through AddEvent, which this stub lacks.
        /// </summary>
        private readonly List<AnimationEvent> _events = new List<AnimationEvent>();

        // As long as its longest curve (or its last event).
        public float length
        {
            get
            {
                float end = 0f;
                foreach (var c in _curves)
                {
                    if (c.curve != null && c.curve.length > 0)
                    {
                        end = Mathf.Max(end, c.curve[c.curve.length - 1].time);
                    }
                }
                foreach (AnimationEvent e in _events)
                {
                    end = Mathf.Max(end, e.time);
                }
                return end;
            }
        }

        /// <summary>
        /// Each call appends an entry, so setting the same path, type and property twice keeps both
        /// curves, and a null curve stays listed, though length skips it; Unity replaces an
        /// existing curve for that property and removes it when the curve is null.
        /// </summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            _curves.Add((relativePath, type, propertyName, curve));
        }
    }

    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type = AnimatorControllerParameterType.Float;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;

        public int nameHash => Animator.StringToHash(name);
    }

    // A controller with one layer whose states are its clips, named after them; the first is the default state.
    // A trigger parameter may start a state, which goes back to the default state once its clip has played.
    public class RuntimeAnimatorController : Object
    {
        private readonly List<AnimationClip> _clips = new List<AnimationClip>();
        private readonly List<AnimatorControllerParameter> _parameters = new List<AnimatorControllerParameter>();
        private readonly Dictionary<int, string> _triggers = new Dictionary<int, string>();

        public virtual AnimationClip[] animationClips => _clips.ToArray();

        public void AddMotion(AnimationClip clip)
        {
            if (clip != null)
            {
                _clips.Add(clip);
            }
        }

        public void AddParameter(string name, AnimatorControllerParameterType type)
        {
            _parameters.RemoveAll(p => p.name == name);
            _parameters.Add(new AnimatorControllerParameter { name = name, type = type });
        }

        public void AddTrigger(string trigger, string state)
        {
            _triggers[Animator.StringToHash(trigger)] = state;
        }

        internal virtual List<AnimatorControllerParameter> Parameters => _parameters;

        // The state a trigger parameter starts, if any.
        internal virtual string StateFor(int trigger) =>
            _triggers.TryGetValue(trigger, out string state) && _parameters.Any(p => p.nameHash == trigger) ? state : null;

        // The state names of the layer, in order.
        internal virtual List<string> States => _clips.Where(c => c != null).Select(c => c.name).ToList();

        // The clip a state plays.
        internal virtual AnimationClip Resolve(string state) => _clips.FirstOrDefault(c => c != null && c.name == state);
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private RuntimeAnimatorController _base;
        // Original clip to the clip that plays in its place.
        private readonly Dictionary<AnimationClip, AnimationClip> _overrides = new Dictionary<AnimationClip, AnimationClip>();

        public AnimatorOverrideController()
        {
        }

        public AnimatorOverrideController(RuntimeAnimatorController controller)
        {
            runtimeAnimatorController = controller;
        }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get { return _base; }
            set { _base = value; _overrides.Clear(); }
        }

        private List<AnimationClip> Originals() => _base != null ? _base.animationClips.Where(c => c != null).Distinct().ToList() : new List<AnimationClip>();

        public AnimationClip this[string name]
        {
            get
            {
                AnimationClip original = Originals().FirstOrDefault(c => c.name == name);
                return original != null ? this[original] : null;
            }
            set
            {
                AnimationClip original = Originals().FirstOrDefault(c => c.name == name);
                if (original != null) this[original] = value;
            }
        }

        public AnimationClip this[AnimationClip clip]
        {
            get
            {
                if (clip == null) return null;
                return _overrides.TryGetValue(clip, out AnimationClip o) && o != null ? o : clip;
            }
            set
            {
                if (clip == null || !Originals().Contains(clip)) return;
                if (value == null) _overrides.Remove(clip); else _overrides[clip] = value;
            }
        }

        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            overrides.Clear();
            foreach (AnimationClip original in Originals())
            {
                overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(original, _overrides.TryGetValue(original, out AnimationClip o) ? o : null));
            }
        }

        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            foreach (var pair in overrides)
            {
                this[pair.Key] = pair.Value;
            }
        }

        public override AnimationClip[] animationClips => Originals().Select(c => this[c]).ToArray();

        internal override List<AnimatorControllerParameter> Parameters => _base != null ? _base.Parameters : new List<AnimatorControllerParameter>();

        internal override List<string> States => _base != null ? _base.States : new List<string>();

        internal override string StateFor(int trigger) => _base != null ? _base.StateFor(trigger) : null;

        internal override AnimationClip Resolve(string state)
        {
            AnimationClip clip = _base != null ? _base.Resolve(state) : null;
            return this[clip];
        }
    }

    // A humanoid avatar maps the human bones to transforms of the rig by name.
    public class Avatar : Object
    {
        internal readonly Dictionary<HumanBodyBones, string> Bones = new Dictionary<HumanBodyBones, string>();

        public bool isHuman => Bones.Count > 0;
    }

    public struct AnimatorStateInfo
    {
        internal string m_Name;
        internal float m_Time;
        internal float m_Length;
        internal float m_Speed;

        public float normalizedTime => m_Length > 0f ? m_Time / m_Length : 0f;
    }

    public struct AnimatorClipInfo
    {
        internal AnimationClip m_Clip;
        internal float m_Weight;

        public AnimationClip clip => m_Clip;
        public float weight => m_Weight;
    }

    public class Animator : Behaviour
    {
        public float speed = 1f;
        public bool applyRootMotion;
        public AnimatorCullingMode cullingMode = AnimatorCullingMode.AlwaysAnimate;
        public AnimatorUpdateMode updateMode = AnimatorUpdateMode.Normal;
        public Avatar avatar;

        [SerializeField] private RuntimeAnimatorController m_Controller;

        // Parameter values by name hash; the playing state, and the state it fades into.
        [NonSerialized] private Dictionary<int, float> _floats = new Dictionary<int, float>();
        [NonSerialized] private Dictionary<int, int> _ints = new Dictionary<int, int>();
        [NonSerialized] private Dictionary<int, bool> _bools = new Dictionary<int, bool>();
        [NonSerialized] private string _state;
        [NonSerialized] private float _time;
        [NonSerialized] private string _next;
        [NonSerialized] private float _nextTime;
        [NonSerialized] private float _fade;
        [NonSerialized] private float _faded;
        [NonSerialized] private RuntimeAnimatorController _boundTo;
        // The playing state was started by a trigger.
        [NonSerialized] private bool _triggered;

        private static readonly List<Animator> All = new List<Animator>();

        public Animator()
        {
            All.Add(this);
        }

        // Animators advance once a frame after Update (or with each fixed step in Fixed mode).
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Hook()
        {
            EngineLoop.FrameUpdate += () => Advance(AnimatorUpdateMode.Normal);
            EngineLoop.FixedStep += () => Advance(AnimatorUpdateMode.Fixed);
        }

        private static void Advance(AnimatorUpdateMode phase)
        {
            All.RemoveAll(a => a == null);
            foreach (Animator a in All.ToArray())
            {
                bool fixedMode = a.updateMode == AnimatorUpdateMode.Fixed;
                if (a.isActiveAndEnabled && fixedMode == (phase == AnimatorUpdateMode.Fixed))
                {
                    a.Update(a.updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime);
                }
            }
        }

        public static int StringToHash(string name)
        {
            // CRC-32 of the name, as Unity hashes state and parameter names.
            uint crc = 0xFFFFFFFFu;
            foreach (char ch in name ?? "")
            {
                crc ^= (byte)ch;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
                }
            }
            return (int)~crc;
        }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get { return m_Controller; }
            set { m_Controller = value; Bind(); }
        }

        public bool isHuman => avatar != null && avatar.isHuman;

        public AnimatorControllerParameter[] parameters => m_Controller != null ? m_Controller.Parameters.ToArray() : new AnimatorControllerParameter[0];

        // Takes up a controller newly given (or copied in): a state it does not have starts over from the default.
        private void Bind()
        {
            if (ReferenceEquals(_boundTo, m_Controller))
            {
                return;
            }
            if (m_Controller == null || _state == null || !m_Controller.States.Contains(_state))
            {
                Rebind();
            }
            _boundTo = m_Controller;
        }

        private void Awake()
        {
            Bind();
        }

        // Back to the default state with the controller's parameter defaults.
        public void Rebind()
        {
            _boundTo = m_Controller;
            _floats.Clear();
            _ints.Clear();
            _bools.Clear();
            _state = m_Controller?.States.FirstOrDefault();
            _time = 0f;
            _next = null;
            if (m_Controller == null) return;
            foreach (AnimatorControllerParameter p in m_Controller.Parameters)
            {
                int h = p.nameHash;
                switch (p.type)
                {
                    case AnimatorControllerParameterType.Float: _floats[h] = p.defaultFloat; break;
                    case AnimatorControllerParameterType.Int: _ints[h] = p.defaultInt; break;
                    default: _bools[h] = p.defaultBool; break;
                }
            }
        }

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        /// <summary>
        /// Any id is stored here, even one the controller has no parameter for; Unity warns that
        /// the parameter does not exist and changes nothing.
        /// </summary>
        public void SetFloat(int id, float value) { Bind(); _floats[id] = value; }

        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) { Bind(); _bools[id] = value; }

        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        /// <summary>
        /// The trigger's bool stays true after it starts its state, since nothing here clears it,
        /// and the state switch is immediate with no fade; in Unity a transition consumes the
        /// trigger and resets it to false. A trigger with no state mapped, or one the controller
        /// has no parameter for, only sets the bool.
        /// </summary>
        public void SetTrigger(int id)
        {
            Bind();
            _bools[id] = true;
            string state = m_Controller != null ? m_Controller.StateFor(id) : null;
            if (state != null)
            {
                _triggered = true;
                _state = state;
                _time = 0f;
                _next = null;
            }
        }

        private AnimationClip Clip(string state) => state != null && m_Controller != null ? m_Controller.Resolve(state) : null;

        private float Length(string state)
        {
            AnimationClip clip = Clip(state);
            return clip != null ? clip.length : 0f;
        }

        // Moves the playing states on by deltaTime, times the speed, and ends a finished fade.
        public void Update(float deltaTime)
        {
            Bind();
            float dt = deltaTime * speed;
            _time += dt;
            if (_triggered && _next == null && _time >= Length(_state))
            {
                _triggered = false;
                _state = m_Controller?.States.FirstOrDefault();
                _time = 0f;
            }
            if (_next == null) return;
            _nextTime += dt;
            _faded += Mathf.Abs(dt);
            if (_faded >= _fade)
            {
                _state = _next;
                _time = _nextTime;
                _next = null;
            }
        }

        /// <summary>
        /// Nothing in this class ever gives _next a state, so this stub always returns false and
        /// the next-state queries give default or empty results; Unity returns true while a
        /// transition runs. The layer index is ignored.
        /// </summary>
        public bool IsInTransition(int layerIndex)
        {
            Bind();
            return _next != null;
        }

        /// <summary>
        /// Every layerIndex reads the single layer here, where Unity reads the layer the index
        /// names.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            Bind();
            return new AnimatorStateInfo { m_Name = _state, m_Time = _time, m_Length = Length(_state), m_Speed = speed };
        }

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex)
        {
            Bind();
            return _next == null ? default : new AnimatorStateInfo { m_Name = _next, m_Time = _nextTime, m_Length = Length(_next), m_Speed = speed };
        }

        private float FadeShare => _next != null && _fade > 0f ? Mathf.Clamp01(_faded / _fade) : 0f;

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            Bind();
            AnimationClip clip = Clip(_state);
            return clip == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo { m_Clip = clip, m_Weight = 1f - FadeShare } };
        }

        public void GetCurrentAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips)
        {
            clips.Clear();
            clips.AddRange(GetCurrentAnimatorClipInfo(layerIndex));
        }

        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex)
        {
            Bind();
            AnimationClip clip = Clip(_next);
            return clip == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo { m_Clip = clip, m_Weight = FadeShare } };
        }

        public void GetNextAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips)
        {
            clips.Clear();
            clips.AddRange(GetNextAnimatorClipInfo(layerIndex));
        }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman || !avatar.Bones.TryGetValue(humanBoneId, out string boneName))
            {
                return null;
            }
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name == boneName) return t;
            }
            return null;
        }
    }
}
