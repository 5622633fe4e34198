/*
 * Loads PNG skill icons embedded in the assembly as "RiftSurvivor.icons.<name>.png", turns them
 * into sprites and caches each one by its requested name. Each sprite gets a display name built
 * from a prefix mapping. Icons that are missing or cannot be decoded throw, and they are not
 * cached.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RiftSurvivor
{
    internal static class GymIcons
    {
        static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();
        internal static Sprite Get(string name)
        {
            // A cache hit returns the same Sprite instance on every call.
            if (icons.TryGetValue(name, out var cached)) return cached;
            using (var s = typeof(GymIcons).Assembly.GetManifestResourceStream("RiftSurvivor.icons." + name + ".png"))
            using (var ms = new MemoryStream())
            {
            // Because this throws before anything is cached, a later call for the same name tries
            // the load again.
            if (s == null) throw new System.IO.FileNotFoundException("Missing skill icon", name);
            s.CopyTo(ms);
            // The 2×2 size is only a placeholder; LoadImage resizes the texture to the PNG's
            // dimensions. No mipmaps are created.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(texture, ms.ToArray())) throw new System.IO.InvalidDataException(name);
            texture.wrapMode = TextureWrapMode.Clamp;
            // The sprite covers the whole texture, with its pivot at the centre.
            cached = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            // Known prefixes are swapped for a label, e.g. "wei-dash" becomes "WeiGe_dash". A name
            // with no listed prefix keeps its full text after "CuiGe_".
            if (name.StartsWith("wei-", System.StringComparison.Ordinal)) cached.name = "WeiGe_" + name.Substring(4);
            else if (name.StartsWith("jie-", System.StringComparison.Ordinal)) cached.name = "JieGe_" + name.Substring(4);
            else if (name.StartsWith("xh-", System.StringComparison.Ordinal)) cached.name = "Xiaohei_" + name.Substring(3);
            else cached.name = "CuiGe_" + name;
            // The cache key is the requested resource name, not the renamed sprite name.
            icons.Add(name, cached); return cached;
            }
        }
    }
}
