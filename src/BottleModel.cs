/*
 * Replaces an item drop's visuals with an animated bottle tinted for its biome. The bottle mesh
 * parts and a looping pose table are read once from an embedded binary resource and kept in static
 * fields. Seven materials per biome are cloned from the drop's own material and cached. Install
 * strips the old renderers, builds an attach hierarchy with one transform per animated track, adds
 * the parts, a hidden interior spotlight and a BottleMotion component, and resets the colliders
 * and item-stand offsets. BottleMotion then calls Sample each frame to interpolate the tracks
 * while the camera is near. A Harmony prefix limits which item stands accept these bottles.
 */
namespace TrophyGuard;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

internal static class BottleModel
{
    private static readonly Dictionary<BottleBiome, Material[]> Materials =
        new Dictionary<BottleBiome, Material[]>();
    /// <summary>
    /// Indexed with (int)biome in both the light colour and the materials, so every biome passed to
    /// Install must cast to a value from 0 to 7.
    /// </summary>
    private static readonly Color[] Palettes =
    {
        new Color(0.025f, 0.500f, 0.080f), new Color(0.028f, 0.140f, 0.640f),
        new Color(0.640f, 0.140f, 0.016f), new Color(0.015f, 0.480f, 0.600f),
        new Color(0.620f, 0.420f, 0.020f), new Color(0.220f, 0.018f, 0.560f),
        new Color(0.620f, 0.018f, 0.028f), new Color(0.600f, 0.024f, 0.230f)
    };
    private struct Pose { internal Vector3 Position, Scale; internal Quaternion Rotation; }
    /// <summary>
    /// A Track of -1 hangs the part directly under attach, and any other value picks one of the
    /// animated track transforms. Material indexes the seven-entry array from GetMaterials.
    /// </summary>
    private sealed class Part { internal int Track, Material; internal Mesh Mesh; }
    private static Part[] parts; private static Pose[,] poses;
    /// <summary>
    /// The duration is the loop length in seconds. The atlas and fade textures are built once and
    /// shared by every biome's materials.
    /// </summary>
    private static float duration; private static Texture2D atlas, fade;

    internal static void Install(ItemDrop drop, BottleBiome biome)
    {
        // Load must run first because the track count below comes from the pose table it fills.
        Load();
        GameObject source = drop.gameObject;
        // Materials are built before the renderers are destroyed because GetMaterials copies the
        // source's existing MeshRenderer material.
        Material[] materials = GetMaterials(source, biome);
        foreach (Renderer renderer in source.GetComponentsInChildren<Renderer>(true))
            UnityEngine.Object.DestroyImmediate(renderer);
        foreach (MeshFilter filter in source.GetComponentsInChildren<MeshFilter>(true))
            UnityEngine.Object.DestroyImmediate(filter);
        Transform old = source.transform.Find("attach");
        // DestroyImmediate removes the old attach now, so the new child of the same name below is
        // the only one a later Find can return.
        if (old) UnityEngine.Object.DestroyImmediate(old.gameObject);
        Transform attach = Child(source.transform, "attach", source.layer);
        Transform[] tracks = new Transform[poses.GetLength(1)];
        for (int index = 0; index < tracks.Length; index++)
            tracks[index] = Child(attach, "Motion_" + index, source.layer);
        foreach (Part item in parts)
        {
            GameObject child = Child(item.Track < 0 ? attach : tracks[item.Track],
                item.Mesh.name, source.layer).gameObject;
            child.AddComponent<MeshFilter>().sharedMesh = item.Mesh;
            MeshRenderer renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = materials[item.Material];
            // Materials 0, 5 and 6 are the translucent ones in GetMaterials, so they neither cast
            // nor receive shadows.
            bool translucent = item.Material == 0 || item.Material >= 5;
            renderer.shadowCastingMode = translucent ? UnityEngine.Rendering.ShadowCastingMode.Off :
                UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = !translucent;
        }
        // Posing the tracks at time zero keeps the bottle in frame 0 until BottleMotion starts
        // animating it.
        Sample(tracks, 0);
        Transform light = Child(attach, "Interior_light", source.layer);
        light.localPosition = new Vector3(0f, 0.073f, -0.032f);
        light.localRotation = Quaternion.LookRotation(new Vector3(0f, 0.095f, 0.021f));
        Light interior = light.gameObject.AddComponent<Light>();
        interior.type = LightType.Spot; interior.color = Palettes[(int)biome].gamma;
        interior.intensity = 0.8f; interior.range = 0.28f; interior.spotAngle = 95f;
        // The light stays disabled until BottleMotion sees the camera close. Its culling mask
        // limits it to objects on the item's own layer.
        interior.shadows = LightShadows.None; interior.cullingMask = 1 << source.layer;
        interior.enabled = false;
        attach.gameObject.AddComponent<BottleMotion>().Configure(tracks, interior);
        foreach (BoxCollider collider in source.GetComponentsInChildren<BoxCollider>(true))
        {
            collider.transform.localPosition = Vector3.zero;
            collider.transform.localRotation = Quaternion.identity;
            collider.transform.localScale = Vector3.one;
            collider.center = new Vector3(0f, 0.1745f, 0f);
            // The box is 0.343 tall and centred at 0.1745, so it spans about 0.003 to 0.346 above
            // the item's origin.
            collider.size = new Vector3(0.156f, 0.343f, 0.156f);
        }
        drop.m_itemData.m_shared.m_itemStandOffsets = new List<ItemStand.OrientationSettings>
        {
            new ItemStand.OrientationSettings { m_orientations = ItemStand.Orientation.Down,
                m_position = new Vector3(0f, 0.05f, 0f) },
            new ItemStand.OrientationSettings { m_orientations = ItemStand.Orientation.Wall,
                m_position = new Vector3(0f, 0f, -0.1745f), m_rotation = new Vector3(90f, 0f, 0f) }
        };
    }

    private static Transform Child(Transform parent, string name, int layer)
    {
        GameObject value = new GameObject(name) { layer = layer };
        // Passing false to SetParent keeps the child's local transform at identity under its
        // parent, without compensating for world position.
        value.transform.SetParent(parent, false);
        return value.transform;
    }

    /// <summary>
    /// With 97 frames there are 96 intervals across the 8-second loop, or 12 per second. Time 9.3
    /// wraps to 1.3, scales to 15.6, and blends frame 15 toward frame 16 by 0.6. The Min clamp
    /// keeps second within the table if rounding makes scaled reach 96. The method returns silently
    /// until the pose table is loaded or when the track count differs.
    /// </summary>
    internal static void Sample(Transform[] tracks, float time)
    {
        if (poses == null || tracks == null || tracks.Length != poses.GetLength(1)) return;
        int frames = poses.GetLength(0) - 1;
        float scaled = Mathf.Repeat(time, duration) * frames / duration;
        int first = Mathf.Min((int)scaled, frames - 1), second = first + 1;
        float amount = scaled - first;
        for (int index = 0; index < tracks.Length; index++)
        {
            Pose before = poses[first, index], after = poses[second, index];
            tracks[index].localPosition = Vector3.LerpUnclamped(before.Position, after.Position, amount);
            tracks[index].localRotation = Quaternion.SlerpUnclamped(before.Rotation, after.Rotation, amount);
            tracks[index].localScale = Vector3.LerpUnclamped(before.Scale, after.Scale, amount);
        }
    }

    private static Vector3 Vector(BinaryReader reader) =>
        new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

    /// <summary>
    /// The parts field doubles as the loaded flag. It is assigned only after the whole resource
    /// validates, so a throw leaves it null and the next Install tries again.
    /// </summary>
    private static void Load()
    {
        if (parts != null) return;
        using (Stream stream = typeof(BottleModel).Assembly.GetManifestResourceStream(
            "TrophyGuard.Assets.Runtime.bottle.bin") ??
            throw new InvalidDataException("Missing bottle mesh"))
        using (BinaryReader r = new BinaryReader(stream))
        {
            if (r.ReadInt32() != 0x4D474239 || r.ReadInt32() != 1)
                throw new InvalidDataException("Bottle mesh version");
            int tracks = r.ReadInt32(), poseTracks = r.ReadInt32(), frames = r.ReadInt32();
            duration = r.ReadSingle();
            // Here tracks counts mesh parts. The pose layout must be exactly 10 tracks by 97
            // frames over 8 seconds, because Sample and the material and track indices depend on
            // it.
            if (tracks < 1 || tracks > 32 || poseTracks != 10 || frames != 97 || duration != 8f)
                throw new InvalidDataException("Bottle mesh header");
            Part[] loaded = new Part[tracks];
            for (int index = 0; index < tracks; index++)
            {
                int track = r.ReadInt32(), material = r.ReadInt32();
                int vertices = r.ReadInt32(), indices = r.ReadInt32();
                // Indices form a triangle list, so their count must be a multiple of three.
                if (track < -1 || track >= poseTracks || material < 0 || material > 6 ||
                    vertices < 3 || vertices > 16000 || indices < 3 || indices > 48000 ||
                    indices % 3 != 0) throw new InvalidDataException("Bottle mesh counts");
                Vector3[] positions = new Vector3[vertices], normals = new Vector3[vertices];
                Vector2[] uvs = new Vector2[vertices];
                for (int vertex = 0; vertex < vertices; vertex++)
                {
                    positions[vertex] = Vector(r); normals[vertex] = Vector(r);
                    uvs[vertex] = new Vector2(r.ReadSingle(), r.ReadSingle());
                }
                int[] triangles = new int[indices];
                for (int corner = 0; corner < indices; corner++)
                {
                    triangles[corner] = r.ReadInt32();
                    // Each index is checked against this part's own vertex count before the mesh
                    // is built.
                    if (triangles[corner] < 0 || triangles[corner] >= vertices)
                        throw new InvalidDataException("Bottle mesh index");
                }
                Mesh mesh = new Mesh { name = "Bottle_part_" + index, vertices = positions,
                    normals = normals, uv = uvs, triangles = triangles };
                // Bounds are computed before UploadMeshData(true) frees the CPU-side copy of the
                // mesh.
                mesh.RecalculateBounds(); mesh.UploadMeshData(true);
                loaded[index] = new Part { Track = track, Material = material, Mesh = mesh };
            }
            // The pose table follows every part. It is stored frame by frame, ten floats per
            // track: position, quaternion x, y, z, w, then scale.
            poses = new Pose[frames, poseTracks];
            for (int frame = 0; frame < frames; frame++)
                for (int track = 0; track < poseTracks; track++)
                    poses[frame, track] = new Pose
                    {
                        Position = Vector(r), Rotation = new Quaternion(r.ReadSingle(),
                        r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                        Scale = Vector(r)
                    };
            // Any bytes left after the pose table mean the layout did not match, so the resource
            // is rejected.
            if (stream.Position != stream.Length) throw new InvalidDataException("Trailing bottle mesh data");
            parts = loaded;
        }
    }

    private static Material[] GetMaterials(GameObject source, BottleBiome biome)
    {
        if (Materials.TryGetValue(biome, out Material[] cached)) return cached;
        // The atlas and fade textures are built once on the first call and then reused for every
        // later biome.
        if (!atlas)
        {
            const string prefix = "TrophyGuard.Assets.Runtime.";
            using (Stream stream = typeof(BottleModel).Assembly.GetManifestResourceStream(prefix + "bottle_atlas.png"))
            using (MemoryStream bytes = new MemoryStream())
            {
                if (stream == null) throw new InvalidDataException("Missing bottle atlas");
                stream.CopyTo(bytes);
                Texture2D image = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                try
                {
                    if (!Jotunn.Utils.AssetUtils.LoadImage(image, bytes.ToArray()))
                        throw new InvalidDataException("Invalid bottle atlas");
                    atlas = new Texture2D(128, 128, TextureFormat.RGBA32, false)
                    { name = "Bottle_atlas", filterMode = FilterMode.Point,
                        wrapMode = TextureWrapMode.Clamp };
                    Color[] pixels = new Color[128 * 128];
                    // The atlas is resampled to 128x128 by reading pixel centres. For a 256-wide
                    // source, x 0 reads column 1 and x 127 reads column 255.
                    for (int y = 0; y < 128; y++)
                        for (int x = 0; x < 128; x++)
                            pixels[y * 128 + x] = image.GetPixel(
                                (int)((x + 0.5f) * image.width / 128f),
                                (int)((y + 0.5f) * image.height / 128f));
                    // The source image is destroyed in the finally block, and only the resampled
                    // copy is kept, made non-readable by Apply.
                    atlas.SetPixels(pixels); atlas.Apply(false, true);
                }
                finally { UnityEngine.Object.Destroy(image); }
            }
            fade = new Texture2D(256, 1, TextureFormat.RGBA32, false)
            { name = "Bottle_mist_fade", filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp };
            Color[] values = new Color[256];
            // The fade is a horizontal alpha ramp from 0 at the left to 1 at pixel 255.
            for (int index = 0; index < values.Length; index++)
                values[index] = new Color(1f, 1f, 1f, index / 255f);
            fade.SetPixels(values); fade.Apply(false, true);
        }
        // Every clone starts from this material, so it keeps the source's shader.
        Material surface = source.GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
        Material[] result = new Material[7];
        Color accent = Palettes[(int)biome];
        for (int index = 0; index < result.Length; index++)
        {
            Material material = new Material(surface)
            { name = "Bottle_" + biome + "_" + index };
            material.shaderKeywords = Array.Empty<string>();
            // Detail, normal and emission maps are cleared so that only the main texture, colour
            // and emission colour below set the look.
            foreach (string texture in new[] { "_BumpMap", "_DetailNormalMap", "_DetailAlbedoMap",
                "_MetallicGlossMap", "_OcclusionMap", "_ParallaxMap", "_EmissionMap" })
                if (material.HasProperty(texture)) material.SetTexture(texture, null);
            // Materials 0 to 3 sample the atlas, material 4 is plain white, and materials 5 and 6
            // use the fade ramp.
            material.mainTexture = index < 4 ? atlas : index >= 5 ? fade : Texture2D.whiteTexture;
            material.mainTextureScale = Vector2.one; material.mainTextureOffset = Vector2.zero;
            Color paint = index switch
            {
                0 => Color.Lerp(new Color(0.75f, 0.83f, 0.80f), accent, 0.12f),
                1 => new Color(0.72f, 0.75f, 0.71f),
                2 => new Color(0.88f, 0.73f, 0.55f),
                3 => Color.Lerp(new Color(0.16f, 0.16f, 0.18f), accent, 0.25f),
                4 => Color.Lerp(accent, Color.white, 0.18f),
                _ => accent
            };
            material.color = paint.gamma;
            // Only material 0 gets a partial alpha of 0.19, on top of the gamma-converted colour.
            if (index == 0) { Color tint = material.color; tint.a = 0.19f; material.color = tint; }
            Set(material, "_Glossiness", index == 0 ? 0.24f : 0.08f);
            Set(material, "_Metallic", index == 1 ? 0.18f : 0f);
            Set(material, "_BumpScale", 0f); Set(material, "_ValueNoise", 0f);
            Set(material, "_AddRain", 0f); Set(material, "_MoveableObject", 1f);
            // Material 4 glows at 2.8 times its paint, materials 5 and 6 at 1.35 and 2 times the
            // accent, and materials 0 and 3 faintly. Materials 1 and 2 get black, which keeps the
            // emission keyword off for them.
            Color emissive = index == 4 ? paint * 2.8f : index == 3 ? accent * 0.02f :
                index == 0 ? accent * 0.025f : index < 5 ? Color.black :
                accent * (index == 5 ? 1.35f : 2f);
            material.SetColor("_EmissionColor", emissive);
            if (emissive.maxColorComponent > 0) material.EnableKeyword("_EMISSION");
            bool translucent = index == 0 || index >= 5;
            Set(material, "_Mode", translucent ? 2 : 0);
            // The values 5 and 10 are Unity's BlendMode SrcAlpha and OneMinusSrcAlpha, which give
            // ordinary alpha blending with depth writes off for the translucent materials.
            Set(material, "_SrcBlend", translucent ? 5 : 1);
            Set(material, "_DstBlend", translucent ? 10 : 0);
            Set(material, "_ZWrite", translucent ? 0 : 1);
            material.SetOverrideTag("RenderType", translucent ? "Transparent" : "Opaque");
            if (translucent) material.EnableKeyword("_ALPHABLEND_ON");
            // Material 0 at queue 3010 draws after the other translucent parts at 3000.
            material.renderQueue = index == 0 ? 3010 : translucent ? 3000 : 2000;
            result[index] = material;
        }
        Materials[biome] = result;
        return result;
    }
    private static void Set(Material material, string name, float value)
    { if (material.HasProperty(name)) material.SetFloat(name, value); }
}

public sealed class BottleMotion : MonoBehaviour
{
    [SerializeField] private Transform[] tracks;
    [SerializeField] private Light interiorLight;
    /// <summary>
    /// The camera and the frame it was looked up in are static, so all bottles share one
    /// Camera.main lookup per frame.
    /// </summary>
    private static int cameraFrame = -1;
    private static Camera camera;
    private float nextCheck, phase;
    private bool animate;
    internal void Configure(Transform[] targets, Light light)
    { tracks = targets; interiorLight = light; }
    private void OnEnable()
    { phase = (GetInstanceID() & 1023) / 128f; nextCheck = 0; }
    private void OnDisable()
    { if (interiorLight) interiorLight.enabled = false; }
    private void LateUpdate()
    {
        if (Time.unscaledTime >= nextCheck)
        {
            // The distance is rechecked every 0.3 seconds of unscaled time, while the animation
            // itself follows scaled Time.time.
            nextCheck = Time.unscaledTime + 0.3f;
            if (cameraFrame != Time.frameCount)
            {
                if (!camera || !camera.isActiveAndEnabled) camera = Camera.main;
                cameraFrame = Time.frameCount;
            }
            float distance = camera ? (camera.transform.position - transform.position).sqrMagnitude :
                float.PositiveInfinity;
            // These are squared distances, so animation runs within 30 units and the light within
            // 6. Without a camera the distance is infinite, which turns both off.
            animate = distance < 900f;
            if (interiorLight) interiorLight.enabled = distance < 36f;
        }
        if (animate) BottleModel.Sample(tracks, Time.time + phase);
    }
}

[HarmonyLib.HarmonyPatch(typeof(ItemStand), "CanAttach")]
internal static class BottleStand
{
    /// <summary>
    /// This applies only to items Catalog.FromItem recognises, placed on the "itemstand" or
    /// "itemstandh" stands. For those, the result is whether the item has an attach prefab, and the
    /// original method is skipped. Other items and stands return true and run the original.
    /// </summary>
    private static bool Prefix(ItemStand __instance, ItemDrop.ItemData item, ref bool __result)
    {
        if (Catalog.FromItem(item) == null) return true;
        string stand = __instance.gameObject.name.Replace("(Clone)", "");
        if (stand != "itemstand" && stand != "itemstandh")
            return true;
        __result = ItemStand.GetAttachPrefab(item.m_dropPrefab) != null;
        return false;
    }
}
