/*
 * Loads the inventory sprite for each bottle biome from a PNG embedded in the assembly, builds it
 * once and caches it per biome. The biome maps to a file stem, which is combined with a resource
 * prefix and ".png". The bytes are decoded into a texture, a centred sprite is wrapped around it,
 * and the sprite is stored for later calls.
 */
namespace TrophyGuard;

using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

internal static class BottleIcon
{
    private static readonly Dictionary<BottleBiome, Sprite> Icons = new Dictionary<BottleBiome, Sprite>();
    private static readonly Dictionary<BottleBiome, string> Files = new Dictionary<BottleBiome, string>
    {
        { BottleBiome.Meadows, "frasco_praderas" },
        { BottleBiome.BlackForest, "frasco_bosque_negro" },
        { BottleBiome.Swamp, "frasco_pantano" },
        { BottleBiome.Mountain, "frasco_montanas" },
        { BottleBiome.Plains, "frasco_llanuras" },
        { BottleBiome.Mistlands, "frasco_tierras_brumosas" },
        { BottleBiome.AshLands, "frasco_tierras_ceniza" },
        { BottleBiome.DeepNorth, "frasco_norte_profundo" }
    };

    internal static Sprite Get(BottleBiome biome)
    {
        // The sprite's Unity truth test fails once the sprite is destroyed, so a destroyed cached
        // sprite is rebuilt instead of returned.
        if (Icons.TryGetValue(biome, out Sprite sprite) && sprite) return sprite;
        if (!Files.TryGetValue(biome, out string file))
            throw new ArgumentOutOfRangeException("biome");
        const string prefix = "TrophyGuard.Assets.Biomes.";
        using (Stream stream = typeof(BottleIcon).Assembly.GetManifestResourceStream(prefix + file + ".png"))
        using (MemoryStream buffer = new MemoryStream())
        {
            if (stream == null) throw new InvalidDataException("Missing guardian bottle icon: " + file);
            stream.CopyTo(buffer);
            // The 2x2 size is only a starting size. LoadImage resizes the texture to the PNG's
            // real dimensions, which the sprite rectangle then covers.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                name = "TG_" + file,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            if (!Jotunn.Utils.AssetUtils.LoadImage(texture, buffer.ToArray()))
            {
                // The failed texture is destroyed so that a bad PNG does not leave an orphaned
                // texture behind.
                UnityEngine.Object.Destroy(texture);
                throw new InvalidDataException("Invalid guardian bottle PNG: " + file);
            }
            sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            sprite.name = "TG_" + file;
            // Apply with makeNoLongerReadable set uploads the pixels and drops the CPU copy, after
            // the sprite has already taken the texture's size.
            texture.Apply(false, true);
            Icons[biome] = sprite;
            return sprite;
        }
    }
}
