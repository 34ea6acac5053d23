/*
 * Stand-in for the Unity engine's graphics types: meshes, renderers, materials and the shaders they
 * declare, lights, cameras, particles, textures that keep their pixels, render textures, Blit,
 * sprites and PNG conversion (through the BigGustave package). No renderer is rebuilt: a camera's
 * Render fills its target with its background colour, and Blit resamples pixels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BigGustave;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Length;

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();

        /// <summary>Only the first UV channel is kept: nothing here reads another.</summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }

        /// <summary>
        /// The submesh index is ignored and one list holds every triangle. Unity keeps a list per
        /// submesh and by default also recalculates the bounds here; in this stub they stay as they
        /// were.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Tangents serve only a renderer's lighting, and no renderer is rebuilt here.</summary>
        public void RecalculateTangents() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];

        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        /// <summary>Reads and writes hand over copies of the slot array, as Unity does.</summary>
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public Material sharedMaterial { get => materials.FirstOrDefault(); set => materials = new[] { value }; }
    }

    public class MeshRenderer : Renderer
    {
        /// <summary>The world-space box around the mesh's bounds as this object's transform places them.</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                var m = transform.localToWorldMatrix;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Vector3 lo = mesh.bounds.min, hi = mesh.bounds.max;
                var b = new Bounds(m.MultiplyPoint3x4(lo), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z)));
                return b;
            }
        }
    }

    public class LineRenderer : Renderer
    {
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Only these three shaders exist, each with a short property list. Unity's Standard shader
        /// declares more properties, and HasProperty answers false for those here.
        /// </summary>
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>
        {
            ["Standard"] = new Shader("Standard", "_Color", "_MainTex", "_Glossiness", "_Metallic", "_BumpMap", "_EmissionColor"),
            ["Unlit/Color"] = new Shader("Unlit/Color", "_Color"),
            ["Sprites/Default"] = new Shader("Sprites/Default", "_MainTex", "_Color"),
        };

        internal readonly HashSet<string> properties;

        Shader(string name, params string[] props)
        {
            this.name = name;
            properties = new HashSet<string>(props);
        }

        /// <summary>Null for a shader this stand-in does not have, as Unity answers for a missing one.</summary>
        public static Shader Find(string name) => known.TryGetValue(name, out var s) ? s : null;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Shader shader { get; set; }

        public Material(Shader shader)
        {
            this.shader = shader;
            // Only _Color starts with a value, so other properties read 0, clear or null. Unity
            // starts every property at the shader's default, such as 0.5 for the Standard shader's
            // _Glossiness.
            if (HasProperty("_Color")) values["_Color"] = Color.white;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public bool HasProperty(string name) => shader != null && shader.properties.Contains(name);
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetFloat(string name, float value) => values[name] = value;
        public float GetFloat(string name) => values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : Color.clear;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; }
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public class Camera : Behaviour
    {
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        /// <summary>
        /// Black here, whereas a new camera in Unity starts with a dark blue background.
        /// </summary>
        public Color backgroundColor { get; set; } = Color.black;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }

        /// <summary>Clears the target to the background colour; there is no rasterizer to draw the scene.</summary>
        public void Render()
        {
            if (targetTexture == null || clearFlags != CameraClearFlags.SolidColor) return;
            Color32 c = backgroundColor;
            Array.Fill(targetTexture.pixels, c);
        }
    }

    public class ParticleSystem : Component
    {
        MinMaxGradient startColor = new MinMaxGradient(Color.white);

        public MainModule main => new MainModule(this);

        /// <summary>A view on the system: writes go through to it, as in Unity.</summary>
        public struct MainModule
        {
            readonly ParticleSystem system;

            internal MainModule(ParticleSystem system) { this.system = system; }

            public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value; }
        }

        public struct MinMaxGradient
        {
            public Color color;

            public MinMaxGradient(Color color) { this.color = color; }
        }
    }

    public class Texture : Object
    {
        internal Color32[] pixels = new Color32[0];

        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }

        /// <summary>
        /// Always takes the nearest texel and clamps at the top and right edges. wrapMode and
        /// filterMode are never read, so Blit here never filters as Unity's bilinear sampling does.
        /// </summary>
        internal Color32 Sample(float u, float v) =>
            pixels[Mathf.Min((int)(v * height), height - 1) * width + Mathf.Min((int)(u * width), width - 1)];
    }

    /// <summary>Keeps its pixels in memory, row 0 at the bottom as in Unity.</summary>
    public class Texture2D : Texture
    {
        static Texture2D gray;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// Format and mip chain are ignored and every texture keeps four channels, so an RGB24
        /// texture here keeps the alpha that Unity drops.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        public static Texture2D grayTexture
        {
            get
            {
                if (gray != null) return gray;
                gray = new Texture2D(4, 4) { name = "UnityGrey" };
                Array.Fill(gray.pixels, new Color32(128, 128, 128, 255));
                return gray;
            }
        }

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, pixels.Length);
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        /// <summary>Copies a block of the active render texture into this texture at destX, destY.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // With no active render texture Unity reads from the screen; this stub throws instead.
            var rt = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels needs an active render texture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = rt.pixels[((int)source.y + y) * rt.width + (int)source.x + x];
        }

        /// <summary>Uploads to the GPU in Unity; the pixels stay here, since no GPU is rebuilt.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) { Resize(width, height); }

        /// <summary>
        /// Each call makes a new texture and ignores format and readWrite. Unity hands back pooled
        /// textures that ReleaseTemporary returned.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) =>
            new RenderTexture(width, height, depthBuffer);

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        /// <summary>Resamples source into dest, nearest texel first.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // RenderTexture.active is left as it was, whereas Unity's Blit leaves dest as the
            // active render target.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>Only the texture is kept: the sprite's area, pivot and scale matter to a renderer alone.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }

    /// <summary>PNG in and out through BigGustave; PNG rows run top down, Unity's bottom up.</summary>
    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var png = PngBuilder.Create(tex.width, tex.height, true);
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    var p = tex.pixels[(tex.height - 1 - y) * tex.width + x];
                    png.SetPixel(new Pixel(p.r, p.g, p.b, p.a, false), x, y);
                }
            return png.Save();
        }

        /// <summary>Resizes tex to the image and fills it; false, with tex unchanged, for bytes that are no PNG.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            Png png;
            // Only PNG is read, so JPG bytes, which Unity accepts, give false here.
            try { png = Png.Open(data); }
            catch (Exception) { return false; }
            tex.Resize(png.Width, png.Height);
            for (int y = 0; y < png.Height; y++)
                for (int x = 0; x < png.Width; x++)
                {
                    var p = png.GetPixel(x, y);
                    tex.pixels[(png.Height - 1 - y) * png.Width + x] = new Color32(p.R, p.G, p.B, p.A);
                }
            return true;
        }
    }
}
