/*
 * Turns each gun definition into aim settings on its ItemBehaviour and, for guns with a sight, a
 * generated reticle sprite written into private fields through Harmony's Traverse. Apply calls
 * Reticle, which fills a square pixel buffer row by row in parallel, each pixel picking its colour
 * from its distance and offset to the centre. The buffer then becomes a texture and sprite kept
 * from unloading. Glow and Max are the shared drawing helpers.
 */
using System.Threading.Tasks;
using HarmonyLib;
using UnityEngine;

namespace MoreGuns;

// Aim settings and a generated reticle picture for each gun's sight.
// Scopes ease into their zoom; every other sight uses the instant aim lens.

internal static class Sights
{
    public static void Apply(GunDef g, GameObject template)
    {
        var item = template.GetComponent<ItemBehaviour>();
        // Guns with neither a sight nor a zoom value are left untouched; a gun with only AimFov
        // still gets aiming, keeping the item's existing crosshair.
        if (item == null || (g.Sight == Sight.None && g.AimFov <= 0f)) return;
        item.aimWeapon = true;
        if (g.AimFov > 0f) item.aimFOV = g.AimFov;
        if (g.Sight != Sight.None)
        {
            var t = Traverse.Create(item);
            t.Field("aimCrosshair").SetValue(Reticle(g));
            t.Field("instantAimLens").SetValue(g.Sight != Sight.Scope);
        }
        Plugin.Dev($"  sight: {g.Sight}, zoom {item.aimFOV}");
    }

    static Sprite Reticle(GunDef g)
    {
        int size = g.Sight == Sight.Scope ? 1024 : 512;
        var px = new Color32[size * size];
        float centre = size / 2f;
        Color col = g.ReticleColor;
        // Each row writes only its own slice of px, so the parallel rows never touch the same
        // index.
        Parallel.For(0, size, y =>
        {
            for (int x = 0; x < size; x++)
            {
                // Pixels are measured from their own centres, so for size 512 pixel 255 gives dx
                // -0.5 and pixel 256 gives 0.5, keeping the picture symmetric.
                float dx = x + 0.5f - centre, dy = y + 0.5f - centre;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                Color c = Color.clear;
                switch (g.Sight)
                {
                    case Sight.RedDot:
                        c = Glow(col, r, 5f, 10f);
                        break;
                    case Sight.Holo:
                        c = Glow(col, r, 3f, 6f);
                        // ring, broken where the ticks cross it
                        float ring = Mathf.Abs(r - 70f);
                        // With radius 70 and glow 4, the ring shows between radii 66 and 74,
                        // skipped within 10 pixels of either axis so the gaps line up with the
                        // ticks at 82 to 100.
                        if (!(Mathf.Abs(dx) < 10f || Mathf.Abs(dy) < 10f))
                            c = Max(c, Glow(col, ring, 1.5f, 4f));
                        // four ticks outside the ring
                        if ((Mathf.Abs(dx) < 1.6f && Mathf.Abs(dy) > 82f && Mathf.Abs(dy) < 100f) ||
                            (Mathf.Abs(dy) < 1.6f && Mathf.Abs(dx) > 82f && Mathf.Abs(dx) < 100f))
                            c = Max(c, col);
                        break;
                    case Sight.Scope:
                        // For a scope, edge is 512 × 0.94 ≈ 481.3: beyond it is solid black,
                        // inside it the vignette darkens over the last 60 pixels.
                        float edge = centre * 0.94f;
                        if (r > edge)
                        {
                            c = Color.black;
                        }
                        else
                        {
                            // vignette towards the tube wall
                            float shade = Skins.Smooth(edge - 60f, edge, r);
                            c = new Color(0f, 0f, 0f, shade * 0.85f);
                            float ax = Mathf.Abs(dx), ay = Mathf.Abs(dy);
                            float thin = 1.4f, thick = 5f;
                            bool fine = (ax < thin && ay < edge) || (ay < thin && ax < edge);
                            // Thick posts begin at 35% of centre, about 179 pixels out, leaving
                            // only the 1.4-pixel lines near the middle.
                            bool posts = (ax < thick && ay > centre * 0.35f) || (ay < thick && ax > centre * 0.35f && dy >= -thick);
                            if (fine || posts) c = new Color(0.02f, 0.02f, 0.02f, 1f);
                            // range dots along the crosshair
                            for (int i = 1; i <= 4; i++)
                            {
                                // Dots sit 38, 76, 114 and 152 pixels out; the absolute offsets
                                // repeat them on all four arms.
                                float step = i * 38f;
                                if (Mathf.Sqrt((ax - step) * (ax - step) + ay * ay) < 3.5f ||
                                    Mathf.Sqrt(ax * ax + (ay - step) * (ay - step)) < 3.5f)
                                    c = new Color(0.02f, 0.02f, 0.02f, 1f);
                            }
                            // Glow only replaces pixels it beats in alpha, so it shows over the
                            // vignette but not over solid marks.
                            c = Max(c, Glow(col, r, 3f, 6f));
                        }
                        break;
                }
                px[y * size + x] = c;
            }
        });
        var t = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = g.Id + "_reticle", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        t.SetPixels32(px);
        // Export runs before Apply below drops the CPU copy, which encoding needs.
        if (Plugin.ExportFiles.Value) Plugin.Export($"{t.name}.png", t.EncodeToPNG());
        t.Apply(false, true);
        // These flags keep the texture and sprite through unused-asset unloading.
        t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        var sprite = Sprite.Create(t, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = t.name;
        sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return sprite;
    }

    // White-hot core fading out into the reticle colour.
    static Color Glow(Color col, float r, float core, float glow)
    {
        // Inside the core the colour is 65% white and 35% reticle colour, fully opaque.
        if (r <= core) return new Color(Mathf.Lerp(1f, col.r, 0.35f), Mathf.Lerp(1f, col.g, 0.35f), Mathf.Lerp(1f, col.b, 0.35f), 1f);
        if (r >= glow) return Color.clear;
        // Alpha falls off quadratically: with core 5 and glow 10, r 7.5 gives a 0.5 and alpha
        // 0.25.
        float a = 1f - (r - core) / (glow - core);
        return new Color(col.r, col.g, col.b, a * a);
    }

    /// <summary>
    /// Ties keep a, so the earlier layer wins when both are equally opaque.
    /// </summary>
    static Color Max(Color a, Color b) => b.a > a.a ? b : a;
}
