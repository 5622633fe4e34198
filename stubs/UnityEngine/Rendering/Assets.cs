// Stand-in for UnityEngine (not Unity): AssetBundle, Font, UnityEngine.Audio.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        static readonly List<AssetBundle> loaded = new();
        readonly Dictionary<string, Object> assets = new();

        public bool isStreamedSceneAssetBundle { get; set; }

        // The host makes a bundle from named assets; it counts as loaded until Unload.
        public static AssetBundle Create(string name, IDictionary<string, Object> content)
        {
            var b = new AssetBundle { name = name };
            foreach (var kv in content) b.assets[kv.Key] = kv.Value;
            loaded.Add(b);
            return b;
        }
        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => loaded.Where(b => b).ToArray();
        public T LoadAsset<T>(string name) where T : Object
            => assets.TryGetValue(name, out var a) ? a as T
             : assets.FirstOrDefault(kv => kv.Key.EndsWith("/" + name + ".prefab") || kv.Value && kv.Value.name == name).Value as T;
        public Object LoadAsset(string name) => LoadAsset<Object>(name);
        public string[] GetAllAssetNames() => assets.Keys.ToArray();
        public void Unload(bool unloadAllLoadedObjects) { loaded.Remove(this); Destroy(this); }
    }

    public sealed class Font : Object
    {
        public string[] fontNames { get; set; }
        public int fontSize { get; private set; }
        public bool dynamic => true;
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => CreateDynamicFontFromOSFont(new[] { fontname }, size);
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
            => new() { name = fontnames.Length > 0 ? fontnames[0] : "", fontNames = fontnames, fontSize = size };
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
