/*
 * Jobs 6, 8 and 9: each gun's skin and its cache, its extra parts, and its sight.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MoreGuns.Tests;

[Collection("host")]
public class LooksTests
{
    readonly Host host;

    public LooksTests(Host host) { this.host = host; }

    string CacheRoot => Path.Combine(host.Dir, "BepInEx", "cache", "MoreGuns");

    /// <summary>
    /// Single fails if the gun has no renderer named SM_ plus its base, or has more than one.
    /// </summary>
    static Material Body(GameObject gun, string baseName) =>
        gun.GetComponentsInChildren<MeshRenderer>(true).Single(r => r.name == "SM_" + baseName).sharedMaterial;

    static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-4f, $"{expected} != {actual}");

    [Fact]
    public void EachGunIsPaintedInItsStyleAndItsSkinsAreCached()
    {
        foreach (var g in Guns.All)
        {
            var style = Skins.ById[g.Id];
            var body = Body(g.Template, g.Base);
            Assert.Equal($"M_{g.Base}_MG", body.name);
            Assert.Equal(style.Smoothness, body.GetFloat("_Glossiness"));
            Assert.Equal(style.Metallic, body.GetFloat("_Metallic"));
            var skin = (Texture2D)body.GetTexture("_MainTex");
            Assert.Equal($"T_{g.Base}_MG", skin.name);
            // At least one pixel differs from the flat 128 grey, so the skin is more than a blank
            // grey texture.
            Assert.Contains(skin.GetPixels32(), p => p.r != 128 || p.g != 128 || p.b != 128);
            // The game's own prefab keeps its original texture, so painting never reaches the base
            // weapon.
            Assert.Equal("T_" + g.Base, Body(GamePrefabs.Weapon(g.Base), g.Base).GetTexture("_MainTex").name);
            // The particle and line colours take the accent with alpha forced to 1.
            var accent = new Color(style.Accent.r, style.Accent.g, style.Accent.b, 1f);
            Assert.All(g.Template.GetComponentsInChildren<ParticleSystem>(true), p => Assert.Equal(accent, p.main.startColor.color));
            Assert.All(g.Template.GetComponentsInChildren<LineRenderer>(true), l => Assert.Equal((accent, accent), (l.startColor, l.endColor)));
            // Every gun that is not melee has particles, so the colour checks above are never
            // empty for those guns.
            Assert.True(g.Template.GetComponentsInChildren<ParticleSystem>(true).Length > 0 || g.Kind == SpawnKind.Melee);
        }
        // The old build's skins_oldbuild folder is gone, and exactly one folder, for this build,
        // remains.
        var build = Assert.Single(Directory.GetDirectories(CacheRoot));
        Assert.StartsWith("skins_", Path.GetFileName(build));
        Assert.NotEqual("skins_oldbuild", Path.GetFileName(build));
        // Cache files carry the style name with spaces turned into underscores, between
        // underscores.
        bool Cached(SkinStyle s) => Directory.GetFiles(build, $"*_{s.Name.Replace(' ', '_')}_*.png").Length > 0;
        // The skins may still be written on a background thread, so this waits up to five seconds
        // before asserting.
        Host.WaitFor(() => Skins.ById.Values.All(Cached));
        Assert.All(Skins.ById.Values, s => Assert.True(Cached(s), s.Name));
    }

    [Fact]
    public void ACachedSkinIsReadBackAndACorruptOneIsPaintedAgain()
    {
        var g = Guns.ById("MG_HandCannon");
        var file = Directory.GetFiles(Directory.GetDirectories(CacheRoot)[0], "T_Revolver_gold_*.png").Single();
        var png = new Texture2D(2, 2);
        // Waits until the cached file reads as a complete PNG, so the overwrites below do not race
        // the writer.
        Host.WaitFor(() => png.LoadImage(File.ReadAllBytes(file)));
        // Paints a fresh copy of the Revolver prefab as the hand cannon and returns the texture it
        // was given, then destroys the copy.
        Texture Skin()
        {
            var copy = Object.Instantiate(GamePrefabs.Weapon("Revolver"));
            Skins.Apply(g, copy);
            var skin = Body(copy, "Revolver").GetTexture("_MainTex");
            Object.Destroy(copy);
            return skin;
        }

        File.WriteAllBytes(file, new Texture2D(8, 8).EncodeToPNG());
        // A valid 8 by 8 PNG in the cache is taken as it is, so the skin is read back rather than
        // painted.
        Assert.Equal(8, Skin().width);

        File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
        // Bytes that are not a PNG make the skin be painted again at 64 texels, and the cache file
        // is rewritten at that size.
        Assert.Equal(64, Skin().width);
        Host.WaitFor(() => png.LoadImage(File.ReadAllBytes(file)));
        Assert.Equal(64, png.width);
    }

    [Fact]
    public void PartsHangUnderTheLargestMeshAndBorrowDonorMeshes()
    {
        var donor = GamePrefabs.Weapon("FlashLight").GetComponentInChildren<MeshFilter>(true).sharedMesh;
        // The mortar has no extra parts, so it has no holder.
        Assert.Null(Models.Holder(Guns.ById("MG_Mortar").Template));
        foreach (var g in Guns.All.Where(g => Models.ById.ContainsKey(g.Id)))
        {
            var holder = Models.Holder(g.Template);
            Assert.Equal("SM_" + g.Base, holder.parent.name);
            // The holder is the first child of the SM_ mesh of the gun's base.
            Assert.Same(holder, holder.parent.GetChild(0));
            var parts = Models.ById[g.Id];
            // The flashlight child also hangs under the holder, so it is left out of the count.
            var made = Enumerable.Range(0, holder.childCount).Select(holder.GetChild).Where(t => t.name != "MG_Flashlight").ToList();
            Assert.Equal(parts.Count, made.Count);
            // painted parts first, then glow parts, each in table order
            foreach (var (p, t) in parts.Where(p => !p.IsGlow).Concat(parts.Where(p => p.IsGlow)).Zip(made))
            {
                var r = t.GetComponent<MeshRenderer>();
                if (p.Shape == Part.Kind.Kit)
                {
                    Assert.Equal(p.KitMesh, t.GetComponent<MeshFilter>().sharedMesh.name);
                    // A part borrowed from the FlashLight prefab shares that very mesh object
                    // rather than a copy.
                    if (p.KitWeapon == "FlashLight") Assert.Same(donor, t.GetComponent<MeshFilter>().sharedMesh);
                    continue;
                }
                // Part positions are taken in the gun root's space, not the holder's.
                Near(g.Template.transform.TransformPoint(p.Pos), t.position);
                Assert.Equal(p.IsGlow ? "MG_Glow" : "MG_PartPaint_MG", r.sharedMaterial.name);
                // Glow parts cast no shadows; painted parts do.
                Assert.Equal(p.IsGlow ? UnityEngine.Rendering.ShadowCastingMode.Off : UnityEngine.Rendering.ShadowCastingMode.On, r.shadowCastingMode);
                if (p.IsGlow) Assert.Equal(p.GlowColor, r.sharedMaterial.color);
                if (p.Name != null) Assert.Equal(p.Name, t.name);
            }
        }
        var glows = Guns.All.SelectMany(g => g.Template.GetComponentsInChildren<MeshRenderer>(true))
            .Select(r => r.sharedMaterial).Where(m => m.name == "MG_Glow").Distinct().ToList();
        // Distinct glow materials never share a colour, so parts of one glow colour use one
        // material.
        Assert.Equal(glows.Count, glows.Select(m => m.color).Distinct().Count());
    }

    [Fact]
    public void SightsGetTheirZoomAndAGeneratedReticle()
    {
        foreach (var g in Guns.All)
        {
            var item = g.Template.GetComponent<ItemBehaviour>();
            // A gun aims when it has a sight or a field of view of its own.
            Assert.Equal(g.Sight != Sight.None || g.AimFov > 0f, item.aimWeapon);
            if (g.AimFov > 0f) Assert.Equal(g.AimFov, item.aimFOV);
            if (g.Sight == Sight.None) { Assert.Null(item.aimCrosshair); continue; }
            var reticle = item.aimCrosshair.texture;
            int size = g.Sight == Sight.Scope ? 1024 : 512;
            Assert.Equal((size, size), (reticle.width, reticle.height));
            Assert.Equal(g.Sight != Sight.Scope, item.instantAimLens);
            var px = reticle.GetPixels32();
            // The centre texel sits at row size/2 and column size/2. For 512 that is index 256 ×
            // 512 + 256, which is 131328, and it must be opaque.
            Assert.Equal(255, px[size / 2 * size + size / 2].a);
            // Texel 0 is the bottom-left corner: opaque for a scope, clear for every other sight.
            Assert.Equal(g.Sight == Sight.Scope ? 255 : 0, px[0].a);
        }
        // Featherweight aims with no sight, through its AimFov alone.
        Assert.True(Guns.ById("MG_Featherweight").Template.GetComponent<ItemBehaviour>().aimWeapon);
    }
}
