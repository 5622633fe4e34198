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

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => loaded.Where(b => b).ToArray();
        public T LoadAsset<T>(string name) where T : Object
            => assets.TryGetValue(name, out var a) ? a as T
             : assets.FirstOrDefault(kv => kv.Key.EndsWith("/" + name + ".prefab") || kv.Value && kv.Value.name == name).Value as T;
    }

    public sealed class Font : Object
    {
        public string[] fontNames { get; set; }
        public int fontSize { get; private set; }
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
            => new() { name = fontnames.Length > 0 ? fontnames[0] : "", fontNames = fontnames, fontSize = size };
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
