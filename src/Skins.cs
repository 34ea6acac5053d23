/*
 * Gives each listed gun a procedural paint job by cloning its materials, rebuilding their textures
 * from the source shading with a style's palette and pattern, and recolouring its particles and
 * line renderers to the style's accent. Apply walks the template's renderers and calls Reskin once
 * per unique material. Reskin calls Recolor once per unique texture; Recolor loads a PNG from the
 * per-build disk cache or calls Make to generate one and writes it back on a worker thread. Make
 * reads the source texels, stretches their luminance into a 0..1 shade, and calls Paint per texel,
 * which uses Hex, Fbm, Noise and Hash for the patterns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BepInEx;
using UnityEngine;

namespace MoreGuns
{
    // Procedural, pattern-based paint jobs for the guns.
    //
    // Each unique source material is cloned. Its texture is rebuilt from the source's own luminance, so the original shading detail is kept while the colour comes from a style's palette and pattern.
    //
    // Within one gun, generated textures are shared per source texture, so materials that use the same texture get one pattern.
    internal enum Pattern
    {
        Gradient,   // smooth ramp between the first two colours, with a bright sheen on the highlights
        Camo,       // blobby woodland/urban style splotches, value noise
        Tiger,      // sinusoidal stripes broken up by noise (neon tiger, stinger)
        Carbon,     // diagonal over/under fibre weave
        Veins,      // ridged multi-fractal, like lightning or marble
        Hex,        // honeycomb cells over the shading
        Hazard,     // stepped diagonal stripes (breacher)
        Panels,     // rectangular panel field with hairline seams
        Digital,    // blocky pixel camo
        Scales,     // interlocking snakeskin scales
        Pearl,      // iridescent mother of pearl: warm and cool hues blend with the shading beneath
    }

    // A paint style. Colours run dark to bright, and the luminance of the source sets where on that ramp each texel lands, so the weapon's own shading still reads through.
    internal sealed class SkinStyle
    {
        public string Name;
        public Pattern Pattern;
        /// <summary>
        /// Paint indexes this array directly, so its length must suit the pattern: Gradient and
        /// Hazard read two colours, Tiger, Carbon, Veins, Hex, Scales and Panels read index 2,
        /// Pearl reads index 3, and Camo and Digital use however many there are.
        /// </summary>
        public Color[] Colors;
        /// <summary>
        /// Make divides texel coordinates by a factor that includes this value, so 1.4 makes every
        /// feature 1.4 times as many texels wide as 1.
        /// </summary>
        public float Scale = 1f;     // pattern size multiplier
        public float Metallic;
        public float Smoothness;
        public Color Accent;         // colour for the gun's particles and line renderers
    }

    internal static class Skins
    {
        private static Color C(float r, float g, float b) => new Color(r, g, b);

        /// <summary>
        /// Keyed by GunDef.Id; a gun whose id is missing here is left with its own materials,
        /// because Apply returns at its first check.
        /// </summary>
        public static readonly Dictionary<string, SkinStyle> ById = new Dictionary<string, SkinStyle>
        {
            { "MG_HandCannon",   new SkinStyle { Name = "gold", Pattern = Pattern.Gradient,
                Colors = new[] { C(0.22f,0.13f,0.03f), C(1.0f,0.82f,0.32f) }, Metallic = 0.55f, Smoothness = 0.7f, Accent = C(1.0f,0.6f,0.15f) } },

            { "MG_BurstRifle",   new SkinStyle { Name = "urban digital camo", Pattern = Pattern.Digital, Scale = 1f,
                Colors = new[] { C(0.10f,0.12f,0.15f), C(0.30f,0.34f,0.40f), C(0.55f,0.60f,0.66f), C(0.78f,0.80f,0.83f) }, Smoothness = 0.30f, Accent = C(0.6f,0.85f,1f) } },
            { "MG_Marksman",     new SkinStyle { Name = "woodland camo", Pattern = Pattern.Camo, Scale = 1f,
                Colors = new[] { C(0.10f,0.10f,0.06f), C(0.22f,0.28f,0.12f), C(0.38f,0.30f,0.17f), C(0.50f,0.52f,0.32f) }, Smoothness = 0.15f, Accent = C(1f,0.9f,0.4f) } },
            { "MG_BulletHose",   new SkinStyle { Name = "neon tiger", Pattern = Pattern.Tiger, Scale = 1f,
                Colors = new[] { C(0.05f,0.01f,0.09f), C(0.28f,0.05f,0.40f), C(1.0f,0.30f,0.80f) }, Smoothness = 0.50f, Accent = C(1f,0.3f,0.8f) } },

            { "MG_SlugGun",      new SkinStyle { Name = "crimson carbon", Pattern = Pattern.Carbon, Scale = 1f,
                Colors = new[] { C(0.03f,0.03f,0.03f), C(0.22f,0.22f,0.24f), C(0.75f,0.05f,0.08f) }, Metallic = 0.25f, Smoothness = 0.65f, Accent = C(1f,0.2f,0.15f) } },

            { "MG_Thunderclap",  new SkinStyle { Name = "storm", Pattern = Pattern.Veins, Scale = 1f,
                Colors = new[] { C(0.03f,0.05f,0.13f), C(0.16f,0.22f,0.40f), C(0.35f,0.95f,1f) }, Smoothness = 0.45f, Accent = C(0.4f,0.9f,1f) } },

            // Mother of pearl: white, blue and lilac riding the luminance of the gun below.
            { "MG_Featherweight", new SkinStyle { Name = "pearl", Pattern = Pattern.Pearl, Scale = 1f,
                Colors = new[] { C(0.70f,0.72f,0.78f), C(1f,1f,1f), C(0.70f,0.95f,1f), C(0.92f,0.80f,1f) }, Smoothness = 0.8f, Accent = C(0.7f,0.95f,1f) } },

            { "MG_RailLance",    new SkinStyle { Name = "toxic rail", Pattern = Pattern.Veins, Scale = 0.7f,
                Colors = new[] { C(0.02f,0.02f,0.025f), C(0.13f,0.14f,0.13f), C(0.45f,1f,0.2f) }, Metallic = 0.4f, Smoothness = 0.7f, Accent = C(0.5f,1f,0.3f) } },
            { "MG_Longshot",     new SkinStyle { Name = "arctic camo", Pattern = Pattern.Camo, Scale = 1.2f,
                Colors = new[] { C(0.45f,0.50f,0.55f), C(0.70f,0.74f,0.78f), C(0.88f,0.90f,0.92f), C(0.97f,0.98f,1f) }, Smoothness = 0.25f, Accent = C(0.5f,0.8f,1f) } },

            { "MG_Viper",        new SkinStyle { Name = "viper scales", Pattern = Pattern.Scales, Scale = 1f,
                Colors = new[] { C(0.03f,0.12f,0.04f), C(0.25f,0.6f,0.12f), C(0.85f,0.9f,0.2f) }, Smoothness = 0.6f, Accent = C(0.7f,1f,0.3f) } },
            { "MG_Ghost",        new SkinStyle { Name = "phantom hex", Pattern = Pattern.Hex, Scale = 1f,
                Colors = new[] { C(0.03f,0.03f,0.04f), C(0.14f,0.13f,0.17f), C(0.65f,0.3f,1f) }, Smoothness = 0.35f, Accent = C(0.7f,0.4f,1f) } },
            { "MG_Breacher",     new SkinStyle { Name = "hazard stripes", Pattern = Pattern.Hazard, Scale = 1f,
                Colors = new[] { C(0.05f,0.05f,0.05f), C(1f,0.78f,0.05f) }, Smoothness = 0.3f, Accent = C(1f,0.8f,0.2f) } },

            { "MG_Pulsar",       new SkinStyle { Name = "sci-fi white", Pattern = Pattern.Panels, Scale = 1f,
                Colors = new[] { C(0.72f,0.74f,0.78f), C(0.97f,0.97f,0.98f), C(1f,0.5f,0.08f) }, Smoothness = 0.7f, Accent = C(1f,0.55f,0.15f) } },
            { "MG_Doombringer",  new SkinStyle { Name = "rust and copper", Pattern = Pattern.Camo, Scale = 1.4f,
                Colors = new[] { C(0.16f,0.07f,0.03f), C(0.42f,0.17f,0.06f), C(0.72f,0.38f,0.16f), C(0.85f,0.55f,0.30f) }, Metallic = 0.35f, Smoothness = 0.4f, Accent = C(1f,0.45f,0.1f) } },

            { "MG_Stinger",      new SkinStyle { Name = "wasp tiger", Pattern = Pattern.Tiger, Scale = 0.8f,
                Colors = new[] { C(0.95f,0.55f,0.05f), C(1f,0.72f,0.15f), C(0.03f,0.02f,0.01f) }, Smoothness = 0.45f, Accent = C(1f,0.65f,0.1f) } },
            { "MG_Mortar",       new SkinStyle { Name = "olive drab", Pattern = Pattern.Panels, Scale = 1.2f,
                Colors = new[] { C(0.14f,0.16f,0.08f), C(0.30f,0.33f,0.17f), C(1f,0.85f,0.1f) }, Metallic = 0.2f, Smoothness = 0.3f, Accent = C(1f,0.6f,0.15f) } },
            { "MG_Cleaver",      new SkinStyle { Name = "plasma", Pattern = Pattern.Veins, Scale = 0.8f,
                Colors = new[] { C(0.02f,0.03f,0.06f), C(0.10f,0.12f,0.20f), C(0.20f,0.75f,1f) }, Metallic = 0.5f, Smoothness = 0.75f, Accent = C(0.3f,0.8f,1f) } },

            { "MG_Gravhammer",   new SkinStyle { Name = "gravity forge", Pattern = Pattern.Hex, Scale = 1.3f,
                Colors = new[] { C(0.05f,0.05f,0.06f), C(0.20f,0.20f,0.23f), C(0.40f,0.55f,1f) }, Metallic = 0.6f, Smoothness = 0.55f, Accent = C(0.45f,0.6f,1f) } },
        };

        // The texture properties to replace, checked in this order.
        private static readonly string[] TexProps = { "_BC", "_TextureSample0", "_MainTex" };

        // Generated skin textures are cached on disk under BepInEx/cache/MoreGuns/skins_<build>. The build part is derived from this assembly's module version id, which is stable for an unchanged build but differs across rebuilds, so a rebuild gets a new directory and the old ones are swept on the next run.
        private static string cacheDir;

        // Applies a skin to a template.
        public static void Apply(GunDef g, GameObject template)
        {
            // No style for this id means no change at all to the template.
            if (!ById.TryGetValue(g.Id, out var s)) return;
            float t0 = Time.realtimeSinceStartup;
            // One skinned material per source material, and one generated texture per source texture.
            var mat = new Dictionary<Material, Material>();
            var tex = new Dictionary<Texture, Texture2D>();
            // Masking keeps the seed in 0..65535, so it is never negative and later offsets added
            // to it stay small.
            int seed = g.Id.GetHashCode() & 0xFFFF;
            // Passing true includes inactive children, so parts that are hidden at spawn are
            // reskinned too.
            foreach (var r in template.GetComponentsInChildren<MeshRenderer>(true))
            {
                // The renderer's slots are rebuilt into a new array; a null slot stays null in
                // outMats, and the whole array is assigned back at the end.
                var src = r.sharedMaterials;
                var outMats = new Material[src.Length];
                for (int i = 0; i < src.Length; i++)
                {
                    if (src[i] == null) continue;
                    // The cache lookup means two renderers that share a material also share its
                    // single clone and texture.
                    if (!mat.TryGetValue(src[i], out var m)) mat[src[i]] = m = Reskin(src[i], s, tex, seed);
                    outMats[i] = m;
                }
                r.sharedMaterials = outMats;
            }
            // The gun's particles take the accent colour, keeping their own alpha.
            foreach (var ps in template.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                float a = main.startColor.color.a;
                // A start alpha of zero or less becomes 1, so a particle system that began fully
                // transparent becomes visible in the accent colour.
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(s.Accent.r, s.Accent.g, s.Accent.b, a <= 0f ? 1f : a));
            }
            foreach (var lr in template.GetComponentsInChildren<LineRenderer>(true))
            {
                // Line renderers wear the accent colour too.
                lr.startColor = new Color(s.Accent.r, s.Accent.g, s.Accent.b, lr.startColor.a);
                lr.endColor = new Color(s.Accent.r, s.Accent.g, s.Accent.b, lr.endColor.a);
            }
            // Reports the style, how many materials and textures this gun produced, and the
            // elapsed time in milliseconds.
            Plugin.Dev($"  skin: {s.Name} ({mat.Count} materials, {tex.Count} textures, {(Time.realtimeSinceStartup - t0) * 1000f:F0} ms)");
        }

        private static Material Reskin(Material src, SkinStyle s, Dictionary<Texture, Texture2D> texs, int seed)
        {
            // A clone, so the source material stays untouched.
            var m = new Material(src) { name = src.name + "_MG", hideFlags = HideFlags.DontUnloadUnusedAsset };
            string texProp = null;
            // The first property in TexProps that the shader has wins, so a shader with both _BC
            // and _MainTex only gets _BC replaced.
            foreach (var p in TexProps) if (m.HasProperty(p)) { texProp = p; break; }
            if (texProp != null)
            {
                var srcTex = m.GetTexture(texProp);
                var key = srcTex != null ? srcTex : Texture2D.grayTexture;
                // A material with no texture is keyed by the grey texture, so all such materials
                // in one gun share one generated texture. Each new texture gets its own seed: the
                // first uses seed, the second seed + 977, and so on, so different textures in one
                // gun get different pattern layouts.
                if (!texs.TryGetValue(key, out var pt)) texs[key] = pt = Recolor(srcTex, s, seed + texs.Count * 977);
                m.SetTexture(texProp, pt);
            }
            // Leave the tint white so the pattern is the finish rather than multiplied down by the base colour.
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            // With no texture property to carry the pattern, the flat colour becomes palette index
            // 1 (index 0 for a one-colour palette), overriding the white set just above.
            if (texProp == null && m.HasProperty("_Color")) m.SetColor("_Color", s.Colors[Math.Min(1, s.Colors.Length - 1)]);
            // Turn off the shader's tint, metallic and smoothness toggles so they don't override the pattern and the style's values.
            if (m.HasProperty("_UseTint")) { m.SetFloat("_UseTint", 0f); m.DisableKeyword("_USETINT_ON"); }
            if (m.HasProperty("_UseMetallic")) { m.SetFloat("_UseMetallic", 0f); m.DisableKeyword("_USEMETALLIC_ON"); m.DisableKeyword("_METALLICGLOSSMAP"); }
            if (m.HasProperty("_UseSmoothness")) { m.SetFloat("_UseSmoothness", 0f); m.DisableKeyword("_USESMOOTHNESS_ON"); }
            // These three are set whether or not the toggles above existed, so any shader with
            // these property names takes the style's values.
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", s.Metallic);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", s.Smoothness);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", s.Smoothness);
            return m;
        }

        // The cache directory for this build, created on first use.
        private static string CacheDir()
        {
            // Computed once per process; later calls return the stored path.
            if (cacheDir != null) return cacheDir;
            string root = Path.Combine(Paths.CachePath, Plugin.Name);
            // The module version id printed as 32 hex digits is cut to its first 12 to name the
            // directory.
            string build = typeof(Skins).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 12);
            // The path is stored before the directory is created, so if creation fails it is still
            // returned and later cache reads and writes simply fail and get logged.
            cacheDir = Path.Combine(root, "skins_" + build);
            try
            {
                // The delete loop runs after the current directory exists, so it only removes
                // directories whose names differ from it.
                Directory.CreateDirectory(cacheDir);
                // A rebuild invalidates every skin at once, so the previous builds' directories are dead weight.
                foreach (var old in Directory.GetDirectories(root, "skins_*"))
                    if (!string.Equals(old, cacheDir, StringComparison.OrdinalIgnoreCase)) Directory.Delete(old, true);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Skin cache: " + e.Message); }
            // Exceptions during create or sweep are logged and swallowed; callers always get a
            // path.
            return cacheDir;
        }

        private static Texture2D Recolor(Texture src, SkinStyle s, int seed)
        {
            int w, h;
            // Example: a 2048×1024 source gives downscale 0.5 and a 1024×512 result; a 512×512
            // source gives 1, so textures are never upscaled; every side is at least 4.
            if (src != null)
            {
                // The source is capped at 1024 on its longer side.
                float downscale = Mathf.Min(1f, 1024f / Mathf.Max(src.width, src.height));
                w = Mathf.Max(4, Mathf.RoundToInt(src.width * downscale));
                h = Mathf.Max(4, Mathf.RoundToInt(src.height * downscale));
            }
            else { w = 256; h = 256; }
            // The name includes the source name, style name, seed and size, so a change to any of
            // these misses the cache; spaces become underscores, so "wasp tiger" is stored as
            // "wasp_tiger".
            string file = Path.Combine(CacheDir(), $"{(src != null ? src.name : "blank")}_{s.Name}_{seed}_{w}x{h}.png".Replace(" ", "_"));
            if (File.Exists(file))
            {
                try
                {
                    // The 2×2 size is a placeholder; LoadImage resizes the texture to the PNG's
                    // dimensions.
                    var cached = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = (src != null ? src.name : "blank") + "_MG" };
                    byte[] bytes = File.ReadAllBytes(file);
                    // A truncated or bad write should cost one regeneration and then heal, not throw at asset load.
                    if (ImageConversion.LoadImage(cached, bytes, markNonReadable: true))
                    {
                        // Wrap mode is not stored in the PNG, so it is copied from the source
                        // again here.
                        cached.wrapMode = src != null ? src.wrapMode : TextureWrapMode.Repeat;
                        cached.filterMode = FilterMode.Bilinear;
                        cached.hideFlags = HideFlags.DontUnloadUnusedAsset;
                        return cached;
                    }
                    // A failed decode destroys the placeholder and falls through to regeneration,
                    // whose write then overwrites the bad file.
                    UnityEngine.Object.Destroy(cached);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Skin cache read: " + e.Message); }
            }
            // Reached on a cache miss, an unreadable file, or a read exception.
            var tex = Make(src, s, seed, w, h, out byte[] png);
            if (png != null)
            {
                // Best effort and off the main thread: a failed write just regenerates next start.
                Task.Run(() => { try { File.WriteAllBytes(file, png); } catch (Exception e) { Plugin.Log.LogWarning("Skin cache write: " + e.Message); } });
            }
            return tex;
        }

        private static Texture2D Make(Texture src, SkinStyle s, int seed, int w, int h, out byte[] png)
        {
            Texture2D res;
            if (src != null)
            {
                // The source texture is resampled on the GPU and read back so each texel's luminance can pick its colour.
                var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // The previous active target is saved because ReadPixels reads from whatever is
                // active, and it must be restored before releasing the temporary.
                var prev = RenderTexture.active;
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                // The texture is created with mipmaps; they are built later by Apply.
                res = new Texture2D(w, h, TextureFormat.RGBA32, true);
                res.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                res.wrapMode = src.wrapMode;
            }
            else
            {
                // Without a source texture, start from flat mid grey.
                res = new Texture2D(w, h, TextureFormat.RGBA32, true);
                var grey = new Color32[w * h];
                // Only the alpha of these texels survives, because the painting loop uses a fixed
                // shade when there is no source and overwrites the colour channels.
                for (int i = 0; i < grey.Length; i++) grey[i] = new Color32(170, 170, 170, 255);
                res.SetPixels32(grey);
            }
            res.name = (src != null ? src.name : "blank") + "_MG";
            var px = res.GetPixels32();
            // Stretch the SOURCE's own luminance range rather than assuming how black or white it gets, so the result uses the whole gradient and the weapon's shadowed crevices stay dark.
            float lo = 1f, hiL = 0f;
            // Only every seventh texel is sampled for the range, so a rare extreme texel can lie
            // outside it; such texels clamp to 0 or 1 below.
            for (int i = 0; i < px.Length; i += 7) { float l = Lum(px[i]); if (l < lo) lo = l; if (l > hiL) hiL = l; }
            // The 0.05 floor keeps a nearly flat texture from amplifying tiny differences.
            // Example: lo 0.2 and hiL 0.6 give span 0.4, and a texel of luminance 0.4 gets shade
            // 0.5.
            float span = Mathf.Max(0.05f, hiL - lo);
            // Example: Scale 1 on a 512-wide texture gives sc 2, so a 90-unit camo cell covers 180
            // texels; on a 1024-wide texture it covers 90.
            float sc = s.Scale * 1024f / Mathf.Max(w, h);
            // Per row, in parallel.
            Parallel.For(0, h, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    // Each row writes only its own indices of px, so rows can run in parallel
                    // without locking.
                    int i = y * w + x;
                    // A fixed shade where there is no source texture.
                    float shade = src != null ? Mathf.Clamp01((Lum(px[i]) - lo) / span) : 0.6f;
                    // Paint receives pattern-space coordinates, not texel coordinates, so all its
                    // feature sizes are in the units set by sc.
                    var col = Paint(s, shade, x / sc, y / sc, seed);
                    // The cast truncates, so a clamped 1.0 gives 255 and anything under 1/255
                    // gives 0; the source alpha is carried through unchanged.
                    px[i] = new Color32(
                        (byte)(Mathf.Clamp01(col.r) * 255f), (byte)(Mathf.Clamp01(col.g) * 255f), (byte)(Mathf.Clamp01(col.b) * 255f),
                        px[i].a);
                }
            });
            res.SetPixels32(px);
            // Encode before Apply(makeNoLongerReadable: true) discards the CPU copy; the export uses this same buffer.
            png = ImageConversion.EncodeToPNG(res);
            // Export runs only when the option exists and is switched on.
            if (Plugin.ExportFiles != null && Plugin.ExportFiles.Value) Plugin.Export(res.name + ".png", png);
            // Builds the mipmaps and uploads, then frees the CPU copy, so no pixel reads are
            // possible on this texture afterwards.
            res.Apply(true, true);
            res.hideFlags = HideFlags.DontUnloadUnusedAsset;
            res.filterMode = FilterMode.Bilinear;
            return res;
        }

        // --------------------------------------------------------------- generators

        internal static float Smooth(float e0, float e1, float x) { float t = Mathf.Clamp01((x - e0) / (e1 - e0)); return t * t * (3f - 2f * t); }

        /// <summary>
        /// The weights sum to 1, so the result is in 0..1 for any byte colour.
        /// </summary>
        private static float Lum(Color32 c) => (0.30f * c.r + 0.59f * c.g + 0.11f * c.b) / 255f;

        // Modulates by the source's own shading brightness, so the gun's detail reads through the map.
        private static Color Shade(Color c, float shade) => c * (0.45f + 0.75f * shade);

        /// <summary>
        /// Returns an unclamped colour for one texel; channels may exceed 1 and are clamped by
        /// Make. Palettes run dark to bright, so index 0 is the shadow colour in most patterns.
        /// </summary>
        private static Color Paint(SkinStyle s, float shade, float x, float y, int seed)
        {
            var col = s.Colors;
            switch (s.Pattern)
            {
                case Pattern.Gradient:
                {
                    // SmoothStep flattens both ends of the ramp. The sheen term is tiny at mid
                    // shade and rises only near the top: shade 0.5 adds about 0.005, shade 0.9
                    // about 0.19.
                    float t = Mathf.SmoothStep(0f, 1f, shade);
                    return Color.Lerp(col[0], col[1], t) + Color.white * Mathf.Pow(shade, 6f) * 0.35f;
                }
                case Pattern.Camo:
                case Pattern.Digital:
                {
                    float u = x, v = y;
                    // Digital snaps both coordinates to a 10-unit grid, so each 10×10 block
                    // samples one noise value and turns into one flat pixel.
                    if (s.Pattern == Pattern.Digital) { u = Mathf.Floor(x / 10f) * 10f; v = Mathf.Floor(y / 10f) * 10f; }
                    float n = Fbm(u / 90f, v / 90f, seed, 3);
                    // Maps noise to a palette band. With four colours, n 0.5 gives 1.98 and band
                    // 1, n 0.8 gives 3.36 and band 3; values below zero clamp to 0.
                    int band = Mathf.Clamp((int)(n * col.Length * 1.15f - 0.08f * col.Length), 0, col.Length - 1);
                    return Shade(col[band], shade);
                }
                case Pattern.Tiger:
                {
                    // The noise, scaled by 6, shifts the stripe phase by several half-periods, so
                    // the straight stripes bend and break.
                    float n = Fbm(x / 120f, y / 120f, seed, 3) * 6f;
                    // The sine repeats every 76 units along x and 180 along y, giving stripes that
                    // slant.
                    float stripe = Mathf.Sin((x / 38f + y / 90f + n) * Mathf.PI);
                    // Below 0.25 the base shows, above 0.45 it is fully col[2], so col[2] covers
                    // the crests; in the stinger palette col[2] is the dark one, giving dark
                    // stripes on orange.
                    float edge = Smooth(0.25f, 0.45f, stripe);
                    return Color.Lerp(Color.Lerp(col[0], col[1], shade), col[2] * (0.75f + 0.4f * shade), edge);
                }
                case Pattern.Carbon:
                {
                    // Over-under weave: adjacent strips alternate direction, each a soft arch.
                    int strip = Mathf.FloorToInt(x / 12f);
                    int band = Mathf.FloorToInt(y / 12f);
                    float u = x / 12f - strip, v = y / 12f - band;
                    // The parity of strip plus band gives a checkerboard, so neighbouring cells
                    // run in opposite directions.
                    bool horiz = ((strip + band) & 1) == 0;
                    // The sine arch is 0 at the cell's two edges and 1 across its middle, giving
                    // each strand a rounded look.
                    float t = horiz ? Mathf.Sin(v * Mathf.PI) : Mathf.Sin(u * Mathf.PI);
                    var c = Color.Lerp(col[0], col[1], t * (0.35f + 0.65f * shade));
                    // Every ninth row of cells, and only on its vertical strands, is pulled toward
                    // col[2] to make the accent thread.
                    if (band % 9 == 0 && !horiz) c = Color.Lerp(c, col[2], 0.85f * t);   // accent thread
                    return c;
                }
                case Pattern.Veins:
                {
                    // Ridged noise: the ridges are where the noise crosses its midpoint.
                    float n = Fbm(x / 140f, y / 140f, seed, 4);
                    // The exponent 18 keeps ridges thin: n 0.5 gives 1, n 0.45 gives 0.9 raised to
                    // 18, about 0.15.
                    float ridge = Mathf.Pow(1f - Mathf.Abs(n * 2f - 1f), 18f);
                    // col[2] is boosted by 1.2 so the vein core can go past the palette colour
                    // before clamping.
                    return Color.Lerp(Color.Lerp(col[0], col[1], shade), col[2] * 1.2f, Mathf.Clamp01(ridge * 1.6f));
                }
                case Pattern.Hex:
                case Pattern.Scales:
                {
                    // Hex cells are 28 units across and scales 18.
                    float cell = s.Pattern == Pattern.Hex ? 28f : 18f;
                    Hex(x / cell, y / cell, out float gx, out float gy, out float edge);
                    if (s.Pattern == Pattern.Hex)
                    {
                        var body = Color.Lerp(col[0], col[1], shade);
                        // edge is 0 at a cell centre and 0.5 on its border, so this band from 0.40
                        // to 0.47 lies along the rim and blends it toward col[2].
                        float dark = Smooth(0.40f, 0.47f, edge);
                        return Color.Lerp(body, col[2] * (0.7f + 0.4f * shade), dark);
                    }
                    // Scales: brightest at the trailing edge like laid shingles, with the accent on a few.
                    float light = Mathf.Clamp01(0.5f - gy);
                    var c = Color.Lerp(col[0], col[1], light * (0.5f + 0.6f * shade));
                    // Hashing the cell's x and the row from y gives each position a fixed value;
                    // those above 0.86 are tinted 60% toward col[2].
                    if (Hash(Mathf.FloorToInt(gx * 7f + 100f), Mathf.FloorToInt(y / cell), seed) > 0.86f) c = Color.Lerp(c, col[2], 0.6f);
                    // The outline band from 0.38 to 0.48 darkens toward half of col[0].
                    return Color.Lerp(c, col[0] * 0.5f, Smooth(0.38f, 0.48f, edge));
                }
                case Pattern.Hazard:
                {
                    // Stripes repeat every 60 units along x + y; the first half of each period is
                    // col[1], the second col[0].
                    var c = Mathf.Repeat((x + y) / 60f, 1f) < 0.5f ? col[1] : col[0];
                    // Wear: scuffed, battle damaged stripes.
                    if (Fbm(x / 40f, y / 40f, seed, 3) > 0.68f) c = Color.Lerp(c, C(0.35f, 0.33f, 0.30f), 0.7f);
                    return Shade(c, shade);
                }
                case Pattern.Panels:
                {
                    // Panels in staggered rows, with hairline seams in the accent colour, a darker bevel, and a whisper of tone variation per plate.
                    float strip = Mathf.Floor(y / 70f);
                    // Each 70-unit row gets its own horizontal shift of up to 90 units, which
                    // staggers the seams between rows.
                    float off = Hash((int)strip, 7, seed) * 90f;
                    float cell = Mathf.Floor((x + off) / 90f);
                    float lx = Mathf.Repeat(x + off, 90f), ly = Mathf.Repeat(y, 70f);
                    // seam is the distance to the nearest plate edge. Example: lx 2 gives seam 2,
                    // which lands in the bevel band below.
                    float seam = Mathf.Min(Mathf.Min(lx, 90f - lx), Mathf.Min(ly, 70f - ly));
                    // The per-plate hash scales brightness between 0.93 and 1.0, so neighbouring
                    // plates differ slightly.
                    var c = Color.Lerp(col[0], col[1], 0.4f + 0.6f * shade) * (0.93f + 0.07f * Hash((int)cell, (int)strip, seed));
                    // The seam test comes before the bevel test, so the inner 1.6 units are col[2]
                    // and the ring out to 3.5 is the bevel at 75%.
                    if (seam < 1.6f) return col[2];
                    if (seam < 3.5f) return c * 0.75f;
                    return c;
                }
                case Pattern.Pearl:
                {
                    // Two hue families: a warm ramp on the luminance, tinted by a cool family that drifts with noise.
                    float n = Fbm(x / 160f, y / 160f, seed, 3);
                    var warm = Color.Lerp(col[0], col[1], Mathf.SmoothStep(0f, 1f, shade));
                    // The noise sweeps the cool colour between col[2] and col[3] over broad
                    // 160-unit areas.
                    var cool = Color.Lerp(col[2], col[3], n);
                    // Multiplying warm by cool tints it, and the 0.55 blend keeps part of the
                    // plain warm ramp.
                    return Color.Lerp(warm, warm * cool, 0.55f);
                }
            }
            // Reached only by a Pattern value without a case above; it ramps from the first to the
            // last colour.
            return Color.Lerp(col[0], col[col.Length - 1], shade);
        }

        // The nearest hexagon centre on the offset-row honeycomb, and the hexagonal distance from it.
        private static void Hex(float x, float y, out float gx, out float gy, out float edge)
        {
            // Cell centres lie on two interleaved grids, with spacing 1 in x and √3 in y, the
            // second shifted by half a cell each way. Every centre's nearest neighbours are
            // exactly 1 away.
            float rx = Mathf.Repeat(x, 1f) - 0.5f, ry = Mathf.Repeat(y, Mathf.Sqrt(3f)) - Mathf.Sqrt(3f) / 2f;
            float ox = Mathf.Repeat(x - 0.5f, 1f) - 0.5f, oy = Mathf.Repeat(y - Mathf.Sqrt(3f) / 2f, Mathf.Sqrt(3f)) - Mathf.Sqrt(3f) / 2f;
            // Whichever grid's centre is closer owns the point; gx and gy become the offset from
            // that centre.
            if ((rx * rx + ry * ry) < (ox * ox + oy * oy)) { gx = rx; gy = ry; } else { gx = ox; gy = oy; }
            float ax = Mathf.Abs(gx), ay = Mathf.Abs(gy);
            // This is the distance in hexagonal terms: 0.5 both at the side facing (1,0) and at
            // the side facing (0.5, √3/2), so the whole border sits at 0.5.
            edge = Mathf.Max(ax * 0.5f + ay * Mathf.Sqrt(3f) / 2f, ax);
            gx = x - gx; // the cell's own coordinate, so speckle stays with the cell
        }

        private static float Hash(int x, int y, int seed)
        {
            unchecked
            {
                // Multiplies the inputs by fixed constants and adds them; unchecked lets the
                // products wrap instead of throwing.
                int h = x * 374761393 + y * 668265263 + seed * 1442695041;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                // The lower 24 bits are divided by their maximum, giving a value from 0 to 1
                // inclusive.
                return ((uint)(h ^ (int)((uint)h >> 16)) & 0xFFFFFF) / 16777215f;
            }
        }

        private static float Noise(float x, float y, int seed)
        {
            // Flooring, rather than casting, keeps negative coordinates on the correct lattice
            // cell.
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            // The smoothstep weights give value noise without visible creases along the lattice
            // lines.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            float a = Hash(x0, y0, seed), b = Hash(x0 + 1, y0, seed), c = Hash(x0, y0 + 1, seed), d = Hash(x0 + 1, y0 + 1, seed);
            // The blend of the four corner hashes stays between the smallest and largest of them,
            // so it is in 0..1.
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        private static float Fbm(float x, float y, int seed, int octaves)
        {
            // Example with three octaves: weights 0.5, 0.25 and 0.125, so norm is 0.875.
            float sum = 0f, amp = 0.5f, norm = 0f;
            for (int i = 0; i < octaves; i++)
            {
                // Each octave offsets the seed by 31, so the layers are not copies of each other
                // at a different scale.
                sum += Noise(x, y, seed + i * 31) * amp;
                norm += amp;
                amp *= 0.5f;
                // Stepping frequency by 2.03 rather than 2 keeps each layer's lattice lines from
                // lining up with the last one.
                x *= 2.03f;
                y *= 2.03f;
            }
            // Dividing by the total weight keeps the result in 0..1 for any octave count of at
            // least one.
            return sum / norm;
        }
    }
}
