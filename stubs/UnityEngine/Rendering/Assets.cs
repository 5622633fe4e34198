// Stand-in for UnityEngine (not Unity): AssetBundle, Font, UnityEngine.Audio.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        public bool isStreamedSceneAssetBundle { get; set; }

        // The stand-in loads no asset bundle.
        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => new AssetBundle[0];
        /// <summary>
        /// Always null here, where Unity returns the named asset when the bundle holds it.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object => null;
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
