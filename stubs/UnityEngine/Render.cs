// Stand-in for the Unity engine's rendering (not rebuilt here): plain data holders for materials,
// textures, meshes, lights and cameras; nothing is drawn. PNG loading reads the size from the header.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Shader : Object
    {
        /// <summary>
        /// A new shader is returned for any name, never null; Unity returns null when no shader of
        /// that name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public sealed class Texture2D : Texture
    {
        private Color[] pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); }
        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
        private static Texture2D white;
        /// <summary>One shared plain white texture, made on first use.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = Color.white;
                return white;
            }
        }
        public Color GetPixel(int x, int y) => pixels[Math.Max(0, Math.Min(height - 1, y)) * width + Math.Max(0, Math.Min(width - 1, x))];
        public void SetPixels(Color[] colors) { if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels size"); pixels = (Color[])colors.Clone(); }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        /// <summary>Accepts PNG data only: the size comes from the IHDR header, the pixels stay blank.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Unity's LoadImage also decodes JPG data and fills the pixels.
            if (data == null || data.Length < 33) return false;
            for (int i = 0; i < 8; i++) if (data[i] != signature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19], h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        public Color color = Color.white;
        public Texture mainTexture;
        public Vector2 mainTextureScale = Vector2.one, mainTextureOffset;
        public int renderQueue = 2000;
        public Material(Shader shader) { this.shader = shader; foreach (string p in new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_EmissionColor", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite", "_BumpMap", "_EmissionMap" }) properties[p] = null; }
        public Material(Material source) { shader = source.shader; color = source.color; mainTexture = source.mainTexture; renderQueue = source.renderQueue; properties = new Dictionary<string, object>(source.properties); keywords = new HashSet<string>(source.keywords); }
        public string[] shaderKeywords { get { var r = new string[keywords.Count]; keywords.CopyTo(r); return r; } set { keywords.Clear(); foreach (string k in value) keywords.Add(k); } }
        /// <summary>
        /// The answer depends on the fixed list the constructor seeds, plus any name set since,
        /// whatever the shader is; in Unity it depends on the properties that the shader declares.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;
        public float GetFloat(string name) => properties.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetColor(string name, Color value) => properties[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void SetOverrideTag(string tag, string value) => properties["tag:" + tag] = value;
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices, normals;
        public Vector2[] uv;
        public int[] triangles;
        public Bounds bounds { get; private set; }
        public void RecalculateBounds()
        {
            if (vertices == null || vertices.Length == 0) { bounds = default; return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (Vector3 v in vertices) { min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z)); max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z)); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        public bool enabled = true;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];
        public bool useWorldSpace;
        public float startWidth, endWidth;
        public Color startColor, endColor;
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public Vector3 GetPosition(int index) => positions[index];
    }

    public sealed class Light : Behaviour
    {
        public LightType type;
        public Color color;
        public float intensity, range, spotAngle;
        public LightShadows shadows;
        public int cullingMask = -1;
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Unity's Camera.main is read-only and finds an enabled camera tagged MainCamera; here it
        /// is whatever the host last assigned, null until set.
        /// </summary>
        public static Camera main { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.UI
{
    public sealed class Image : Behaviour
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool preserveAspect;
        public RectTransform rectTransform => transform as RectTransform;
    }
}

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 sizeDelta = new Vector2(100, 100);
        public Rect rect => new Rect(-sizeDelta.x / 2, -sizeDelta.y / 2, sizeDelta.x, sizeDelta.y);
        public void SetSizeWithCurrentAnchors(Axis axis, float size) { if (axis == Axis.Horizontal) sizeDelta.x = size; else sizeDelta.y = size; }
    }
}
