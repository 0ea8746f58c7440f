// Stand-in for UnityEngine's Shader: one shared shader per name, its declared properties with defaults, and stable property ids.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly List<string> IdNames = new List<string>();

        // The declared properties: colours, floats and textures, each with its default.
        internal readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();
        internal readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        internal readonly HashSet<int> Textures = new HashSet<int>();

        private Shader(string shaderName)
        {
            name = shaderName;
            Declare(shaderName);
        }

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            // Here any nonempty name gives a shader, made on the first request, while Unity's
            // Shader.Find returns null for a shader it cannot find.
            if (!Shaders.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader(name);
                Shaders[name] = shader;
            }
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id))
            {
                // Ids count up from 0 in the order names are first seen, while Unity's ids are its
                // own and can change between runs.
                id = IdNames.Count;
                Ids[name] = id;
                IdNames.Add(name);
            }
            return id;
        }

        internal bool Declares(int id) => Colors.ContainsKey(id) || Floats.ContainsKey(id) || Textures.Contains(id);

        // The property sets of the shader families this stand-in knows; any other shader has a colour and a main texture.
        private void Declare(string shaderName)
        {
            DeclareColor("_Color", Color.white);
            DeclareTexture("_MainTex");
            if (shaderName == "Standard" || shaderName.StartsWith("Custom/"))
            {
                DeclareFloat("_Cutoff", 0.5f);
                DeclareFloat("_Glossiness", 0.5f);
                DeclareFloat("_GlossMapScale", 1f);
                DeclareFloat("_Metallic", 0f);
                DeclareTexture("_MetallicGlossMap");
                DeclareFloat("_BumpScale", 1f);
                DeclareTexture("_BumpMap");
                DeclareFloat("_OcclusionStrength", 1f);
                DeclareTexture("_OcclusionMap");
                DeclareColor("_EmissionColor", Color.black);
                DeclareTexture("_EmissionMap");
                DeclareFloat("_Mode", 0f);
            }
            if (shaderName.StartsWith("Custom/"))
            {
                // The game's own lit shaders add culling and a metal layer.
                DeclareFloat("_Cull", 2f);
                DeclareFloat("_TwoSidedNormals", 0f);
                DeclareTexture("_MetallicTex");
                DeclareColor("_MetalColor", Color.white);
                DeclareFloat("_MetalGloss", 0.5f);
            }
            if (shaderName.Contains("Particles"))
            {
                DeclareColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                DeclareColor("_EmissionColor", Color.black);
            }
        }

        private void DeclareColor(string property, Color value) => Colors[PropertyToID(property)] = value;

        private void DeclareFloat(string property, float value) => Floats[PropertyToID(property)] = value;

        private void DeclareTexture(string property) => Textures.Add(PropertyToID(property));
    }
}
