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
            // Unity's Find gives null for a name it cannot find; here a cached shader that tests
            // false is also replaced by a new one.
            if (!found.TryGetValue(name, out var s) || !s) found[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) { ids[name] = id = idNames.Count; idNames.Add(name); }
            return id;
        }
        internal static string NameOf(int id) => id >= 0 && id < idNames.Count ? idNames[id] : "#" + id;
    }

    public class Material : Object
    {
        readonly MaterialPropertyBlock values = new();
        readonly HashSet<string> keywords = new();
        int queue = -1;

        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            source.values.CopyTo(values);
            keywords.UnionWith(source.keywords);
            queue = source.queue;
        }

        public Shader shader { get; set; }
        public int renderQueue { get => queue >= 0 ? queue : shader ? shader.renderQueue : 2000; set => queue = value; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => values.Has(name) || (shader && (shader.properties == null || shader.properties.Contains(name)));

        public void SetColor(string name, Color c) => values.SetColor(name, c);
        public void SetFloat(string name, float f) => values.Set(name, f);
        public float GetFloat(string name) => values.Get<float>(name);
        public void SetTexture(string name, Texture t) => values.Set(name, t);
        public Texture GetTexture(string name) => values.Get<Texture>(name);

        public void EnableKeyword(string k) => keywords.Add(k);
    }

    // The property store; a Material keeps its values in one as well.
    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> values = new();
        public void Clear() => values.Clear();
        public void SetColor(string name, Color c) => values[name] = c;
        public void SetColor(int id, Color c) => SetColor(Shader.NameOf(id), c);
        internal void Set(string name, object value) => values[name] = value;
        internal T Get<T>(string name) => values.TryGetValue(name, out var v) && v is T t ? t : default;
        internal bool Has(string name) => values.ContainsKey(name);
        internal void CopyTo(MaterialPropertyBlock o) { o.values.Clear(); foreach (var kv in values) o.values[kv.Key] = kv.Value; }
    }
}
