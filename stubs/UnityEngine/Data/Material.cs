// Stand-in for UnityEngine (not Unity): Shader, Material, MaterialPropertyBlock.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new();
        static readonly Dictionary<string, int> ids = new();
        static readonly List<string> idNames = new();

        // The property names this shader declares; null declares every name (a shader nobody described).
        public HashSet<string> properties;
        public int renderQueue { get; set; } = 2000;

        // Any name gives a shader, the same object for the same name.
        public static Shader Find(string name)
        {
            if (!found.TryGetValue(name, out var s) || !s) found[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) { ids[name] = id = idNames.Count; idNames.Add(name); }
            return id;
        }
        internal static string NameOf(int id) => id >= 0 && id < idNames.Count ? idNames[id] : "#" + id;
        public static void EnableKeyword(string keyword) { }
        public static void DisableKeyword(string keyword) { }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new();
        readonly HashSet<string> keywords = new();
        int queue = -1;

        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
            queue = source.queue;
        }

        public Shader shader { get; set; }
        public int renderQueue { get => queue >= 0 ? queue : shader ? shader.renderQueue : 2000; set => queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public string[] shaderKeywords { get => new List<string>(keywords).ToArray(); set { keywords.Clear(); keywords.UnionWith(value); } }

        public bool HasProperty(string name) => values.ContainsKey(name) || (shader && (shader.properties == null || shader.properties.Contains(name)));
        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id));

        public void SetColor(string name, Color c) => values[name] = c;
        public void SetColor(int id, Color c) => SetColor(Shader.NameOf(id), c);
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public Color GetColor(int id) => GetColor(Shader.NameOf(id));
        public void SetFloat(string name, float f) => values[name] = f;
        public void SetFloat(int id, float f) => SetFloat(Shader.NameOf(id), f);
        public float GetFloat(string name) => values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public float GetFloat(int id) => GetFloat(Shader.NameOf(id));
        public void SetInt(string name, int i) => SetFloat(name, i);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetVector(string name, Vector4 v) => values[name] = v;
        public Vector4 GetVector(string name) => values.TryGetValue(name, out var v) && v is Vector4 x ? x : default;
        public void SetTexture(string name, Texture t) => values[name] = t;
        public void SetTexture(int id, Texture t) => SetTexture(Shader.NameOf(id), t);
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;
        public Texture GetTexture(int id) => GetTexture(Shader.NameOf(id));

        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        public void CopyPropertiesFromMaterial(Material m) { foreach (var kv in m.values) values[kv.Key] = kv.Value; }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> values = new();
        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();
        public void SetColor(string name, Color c) => values[name] = c;
        public void SetColor(int id, Color c) => SetColor(Shader.NameOf(id), c);
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public Color GetColor(int id) => GetColor(Shader.NameOf(id));
        public void SetFloat(string name, float f) => values[name] = f;
        public void SetFloat(int id, float f) => SetFloat(Shader.NameOf(id), f);
        public float GetFloat(string name) => values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetTexture(string name, Texture t) => values[name] = t;
        internal void CopyTo(MaterialPropertyBlock o) { o.values.Clear(); foreach (var kv in values) o.values[kv.Key] = kv.Value; }
    }
}
