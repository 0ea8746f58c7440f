// Stand-in for UnityEngine's Material (shader, properties by name or id, keywords) and MaterialPropertyBlock.
using System.Collections.Generic;

namespace UnityEngine
{
    [System.Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
        EmissiveIsBlack = 4
    }

    public class Material : Object
    {
        private Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        private Dictionary<int, float> _floats = new Dictionary<int, float>();
        private Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
        // Tiling in xy, offset in zw.
        private Dictionary<int, Vector4> _textureST = new Dictionary<int, Vector4>();
        private HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            globalIlluminationFlags = source.globalIlluminationFlags;
            CopyProperties(source);
        }

        public Shader shader { get; set; }

        // The renderer whose material getter made this copy, if any.
        internal Renderer InstanceOwner;

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public bool HasProperty(int nameID)
        {
            return (shader != null && shader.Declares(nameID)) || _colors.ContainsKey(nameID)
                || _floats.ContainsKey(nameID) || _textures.ContainsKey(nameID);
        }

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        public void SetColor(int nameID, Color value) => _colors[nameID] = value;

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public Color GetColor(int nameID)
        {
            if (_colors.TryGetValue(nameID, out Color c))
            {
                return c;
            }
            return shader != null && shader.Colors.TryGetValue(nameID, out c) ? c : default;
        }

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);

        public void SetFloat(int nameID, float value) => _floats[nameID] = value;

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public float GetFloat(int nameID)
        {
            if (_floats.TryGetValue(nameID, out float f))
            {
                return f;
            }
            return shader != null && shader.Floats.TryGetValue(nameID, out f) ? f : 0f;
        }

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);

        public void SetTexture(int nameID, Texture value) => _textures[nameID] = value;

        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));

        public Texture GetTexture(int nameID) => _textures.TryGetValue(nameID, out Texture t) ? t : null;

        public void SetTextureScale(string name, Vector2 value)
        {
            Vector4 st = TextureST(Shader.PropertyToID(name));
            _textureST[Shader.PropertyToID(name)] = new Vector4(value.x, value.y, st.z, st.w);
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            Vector4 st = TextureST(Shader.PropertyToID(name));
            _textureST[Shader.PropertyToID(name)] = new Vector4(st.x, st.y, value.x, value.y);
        }

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);

        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);

        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        private Vector4 TextureST(int nameID) => _textureST.TryGetValue(nameID, out Vector4 st) ? st : new Vector4(1f, 1f, 0f, 0f);

        protected internal override void OnCloned(Object source)
        {
            InstanceOwner = null;
            CopyProperties((Material)source);
        }

        // Own copies of every property table, so this material never shares state with the source.
        internal void CopyProperties(Material source)
        {
            _colors = new Dictionary<int, Color>(source._colors);
            _floats = new Dictionary<int, float>(source._floats);
            _textures = new Dictionary<int, Texture>(source._textures);
            _textureST = new Dictionary<int, Vector4>(source._textureST);
            _keywords = new HashSet<string>(source._keywords);
        }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        public void SetColor(int nameID, Color value) => _colors[nameID] = value;

        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out Color c) ? c : default;

        internal void CopyFrom(MaterialPropertyBlock source)
        {
            _colors.Clear();
            if (source == null)
            {
                return;
            }
            foreach (KeyValuePair<int, Color> kv in source._colors)
            {
                _colors[kv.Key] = kv.Value;
            }
        }
    }
}
