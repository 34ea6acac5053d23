/*
 * Job 14: with ExportFiles on, the build leaves its listings, previews, reticles, skins and shots
 * in the export folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace MoreGuns.Tests;

[Collection("host")]
public class ExportTests
{
    readonly Host host;

    public ExportTests(Host host) { this.host = host; }

    /// <summary>
    /// The 2 by 2 size is replaced by the image's own. If a file is not PNG, the assertion fails
    /// with the file name as its message.
    /// </summary>
    Texture2D Png(string file)
    {
        var tex = new Texture2D(2, 2);
        Assert.True(tex.LoadImage(File.ReadAllBytes(Path.Combine(host.ExportDir, file))), file);
        return tex;
    }

    [Fact]
    public void TheBuildExportsListingsPreviewsReticlesSkinsAndShots()
    {
        var parts = File.ReadAllLines(Path.Combine(host.ExportDir, "parts.txt"));
        Assert.Contains("Revolver\tRevolver/SM_Revolver\tSM_Revolver\tv=8\tsize=(0.070,0.160,0.700)\tcenter=(0.000,0.080,0.250)\tmats=M_Revolver", parts);
        // One line for each weapon the game ships, plus one more line.
        Assert.Equal(GamePrefabs.Weapons.Count + 1, parts.Length);
        var weapons = File.ReadAllLines(Path.Combine(host.ExportDir, "weapons.txt"));
        Assert.Contains("RocketLauncher\tDualLauncher\tdmg=1\tammo=4\tfire=0.15\tspread=0.1\tonePress=True\tburst=False\tpellets=1\tmove=1\tname=rocketlauncher", weapons);
        Assert.Equal(GamePrefabs.Weapons.Count, weapons.Length);

        // The implicit conversion to Color32 gives bytes, so the first pixel (bottom left) must
        // match the background byte for byte.
        Color32 background = new Color(0.35f, 0.37f, 0.4f);
        foreach (var g in Guns.All)
        {
            var preview = Png($"preview_{g.Id}.png");
            Assert.Equal((1800, 400), (preview.width, preview.height));
            Assert.Equal(background, preview.GetPixels32()[0]);
            if (g.Sight != Sight.None) Assert.Equal(g.Sight == Sight.Scope ? 1024 : 512, Png($"{g.Id}_reticle.png").width);
            Assert.Equal(64, Png($"T_{g.Base}_MG.png").width);
            var wav = File.ReadAllBytes(Path.Combine(host.ExportDir, g.Id + ".wav"));
            // Two bytes per sample plus the 44-byte header that the RIFF layout in Host.Wav
            // produces. For example, 4410 samples make 8864 bytes.
            Assert.Equal(g.Template.GetComponent<Weapon>().fireClip.samples * 2 + 44, wav.Length);
        }
        // Featherweight aims without a sight (see LooksTests), so no reticle is written for it.
        Assert.False(File.Exists(Path.Combine(host.ExportDir, "MG_Featherweight_reticle.png")));
    }

    static readonly List<Material> markMaterials = new List<Material>();
    /// <summary>
    /// Harmony passes a prefix the patched method's arguments by parameter name. Record therefore
    /// sees Mark's material only through a parameter called m.
    /// </summary>
    static void Record(Material m) => markMaterials.Add(m);

    [Fact]
    public void APreviewLeavesNoMaterialBehind()
    {
        var harmony = new Harmony("tests.preview-marks");
        harmony.Patch(AccessTools.Method(typeof(DevTools), "Mark"), prefix: new HarmonyMethod(typeof(ExportTests), nameof(Record)));
        // Unpatching in finally keeps later calls to Mark from being recorded, even if Preview
        // throws.
        try { DevTools.Preview("MG_Viper", Guns.ById("MG_Viper").Template); }
        finally { harmony.UnpatchAll("tests.preview-marks"); }
        Assert.Equal(2, markMaterials.Distinct().Count());
        // Relies on Object's implicit bool, which in Unity is false once the object has been
        // destroyed. So both marked materials must be gone after Preview.
        Assert.All(markMaterials, m => Assert.False(m));
    }
}
