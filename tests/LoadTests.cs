/*
 * Jobs 1 and 2: the loader adds the plug-in, which binds its settings and patches the game, and
 * the game's first filling of its weapon list builds the guns.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace MoreGuns.Tests;

[Collection("host")]
public class LoadTests
{
    readonly Host host;

    public LoadTests(Host host) { this.host = host; }

    [Fact]
    public void LoadingBindsTheSettingsAndPatchesTheGame()
    {
        // The loader logs the version and the number of guns, 18.
        Assert.Contains("[Info   :MoreGuns] MoreGuns 0.3.0 loaded: 18 guns", host.Log);
        var cfg = File.ReadAllText(Path.Combine(host.Dir, "BepInEx", "config", Plugin.Guid + ".cfg"));
        // Defaults are written next to the values the host set, and those values survive binding:
        // ExportFiles stays true and MG_Pulsar stays false.
        foreach (var entry in new[] { "[General]", "ReplaceChance = 25", "AddToRandomWeapons = true", "[Looks]", "UniqueSkins = true", "FlashlightKey = F",
            "[Debug]", "OnlyNewGuns = false", "ExportFiles = true", "[Guns]", "MG_Pulsar = false" })
            Assert.Contains(entry, cfg);
        Assert.All(Guns.All, g => Assert.Contains($"{g.Id} = ", cfg));
        // Harmony's patch list is global. Filtering by the game's assembly and this plug-in's id
        // keeps out other owners' patches and any patch on the plug-in's own methods.
        var patched = Harmony.GetAllPatchedMethods()
            .Where(m => m.DeclaringType.Assembly == typeof(SpawnerManager).Assembly && Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)).Select(m => m.Name);
        // Exactly these six game methods, compared in sorted order.
        Assert.Equal(new[] { "GetArsenalWeapons", "HitServer", "PopulateAllWeapons", "PopulateMenu", "Spawn", "TriggerAttack" }, patched.OrderBy(n => n));
    }

    [Fact]
    public void FillingTheWeaponListBuildsEveryGun()
    {
        var prefabs = host.Network.SpawnablePrefabs.Prefabs;
        foreach (var g in Guns.All)
        {
            Assert.NotNull(g.Template);
            Assert.Equal(g.Id, g.Template.name);
            Assert.Equal("MoreGuns Templates", g.Template.transform.parent.name);
            // Templates hang, inactive, under one parent, so they never show up in the scene.
            Assert.False(g.Template.activeInHierarchy);
            Assert.Equal(g.Display, g.Template.GetComponent<ItemBehaviour>().weaponName);
            Assert.Contains(g.Template.GetComponent<FishNet.Object.NetworkObject>(), prefabs);
            Assert.Contains($"Gun ready: {g.Display} (from {g.Base}", host.Log);
        }
        var cannon = Guns.ById("MG_HandCannon").Template.GetComponent<Gun>();
        Assert.Equal((4f, 5, 0.6f), (cannon.damage, cannon.currentAmmo, cannon.timeBetweenFire));
        // The hand cannon built from the Revolver gets damage 4, while the Revolver prefab keeps
        // damage 1, so the template is not the prefab itself.
        Assert.Equal(1, GamePrefabs.Weapon("Revolver").GetComponent<Gun>().damage);
        // All 18 are registered, the switched-off pulsar among them. The lost gun is not.
        Assert.Equal(host.BuiltIns + 18, prefabs.Count);
        Assert.Contains("Built 18 guns", host.Log);

        // the switched-off pulsar is built and registered but not listed
        var listed = Guns.All.Where(g => g.Id != "MG_Pulsar").ToList();
        // Built-ins plus 17 guns, since the pulsar is left out of the game's list.
        Assert.Equal(GamePrefabs.Weapons.Count + listed.Count, SpawnerManager.AllWeapons.Length);
        Assert.DoesNotContain(Guns.ById("MG_Pulsar").Template, SpawnerManager.AllWeapons);
        Assert.False(SpawnerManager.NameToIndexDict.ContainsKey("MG_Pulsar"));
        // Each listed gun's index in the map points at its own template in AllWeapons.
        Assert.All(listed, g => Assert.Same(g.Template, SpawnerManager.AllWeapons[SpawnerManager.NameToIndexDict[g.Id]]));
        Assert.Same(Guns.ById("MG_Viper").Template, SpawnerManager.NameToWeaponDict["MG_Viper"]);
    }

    [Fact]
    public void AGunWhoseBaseTheGameLacksIsLoggedAndSkipped()
    {
        // This is the gun the host slipped into the list before the first fill.
        Assert.Contains("[Error  :MoreGuns] lost gun: base weapon 'Musket' not found, skipped", host.Log);
        Assert.DoesNotContain("Gun ready: lost gun", host.Log);
        Assert.DoesNotContain(SpawnerManager.AllWeapons, w => w.name == "MG_Lost");
    }
}
