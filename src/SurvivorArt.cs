/*
 * Decodes the PNG embedded in the assembly into a texture, once, on the first access of Portrait.
 */
namespace RiftSurvivor;

using System.IO;
using UnityEngine;

internal static class SurvivorArt
{
    internal static Texture2D Portrait { get; } = LoadPortrait();

    private static Texture2D LoadPortrait()
    {
        using var stream = typeof(SurvivorArt).Assembly
            .GetManifestResourceStream("RiftSurvivor.portrait.png");
        using MemoryStream image = new();
        stream.CopyTo(image);
        Texture2D portrait = new(2, 2, TextureFormat.RGBA32, false);
        // LoadImage resizes the 2×2 placeholder; because this runs in a static initializer,
        // failure surfaces as a type initialization exception.
        if (!portrait.LoadImage(image.ToArray()))
        {
            throw new InvalidDataException("Unable to decode the survivor portrait.");
        }
        portrait.name = "RiftRunnerPortrait";
        portrait.wrapMode = TextureWrapMode.Clamp;
        return portrait;
    }
}
