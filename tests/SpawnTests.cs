/*
 * Jobs 3, 4 and 5: the guns stay registered with the network, map spawners hand them out, the
 * random-weapons menu counts them and the arsenal leaves them out.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace MoreGuns.Tests;

/// <summary>
/// Tests how the 18 MoreGuns prefabs stay in the network's spawnable list, how map spawners swap
/// their items for new guns, and how weapons are sorted by kind. Each test changes shared state on
/// the Host fixture or static Plugin config entries and restores it in a finally block, because
/// later tests in the collection depend on ReplaceChance being 25 and on OnlyNewGuns being off.
/// Engine.RunFor advances game time so that the plugin's periodic list check can run.
/// Host.SpawnNames spawns repeatedly from a Host.Spawner and returns the names of what came out.
/// </summary>
[Collection("host")]
public class SpawnTests
{
    readonly Host host;

    public SpawnTests(Host host) { this.host = host; }

    [Fact]
    public void AListResetToItsBuiltInSizeGetsEveryGunBack()
    {
        var list = host.Network.SpawnablePrefabs;
        // The MoreGuns prefabs sit after the first BuiltIns entries. They are kept so the test can
        // check they come back in the same order.
        var ours = list.Prefabs.Skip(host.BuiltIns).ToList();
        // Removing all of them leaves exactly the built-in count, the one size the plugin treats
        // as a reset.
        list.Prefabs.RemoveRange(host.BuiltIns, ours.Count);
        // 0.6 s of game time is enough for the check to notice the reset and append the 18 guns
        // again.
        var log = host.LogOf(() => Engine.RunFor(0.6f));
        Assert.Equal(ours, list.Prefabs.Skip(host.BuiltIns));
        Assert.Contains($"Network prefab list was reset ({host.BuiltIns} items); new guns registered again, now {host.BuiltIns + 18}", log);
    }

    [Fact]
    public void AnyOtherCountIsReportedOnceAndLeftAlone()
    {
        var list = host.Network.SpawnablePrefabs;
        var ours = list.Prefabs.Skip(host.BuiltIns).ToList();
        // Dropping 3 leaves BuiltIns + 15, which matches neither expected size, so the plugin only
        // warns.
        list.Prefabs.RemoveRange(list.Prefabs.Count - 3, 3);
        var log = host.LogOf(() => Engine.RunFor(1.6f));
        // Over 1.6 s the warning must appear on exactly one log line, so repeated checks do not
        // repeat it.
        Assert.Single(log.Split('\n'), l => l.Contains($"Network prefab list has {host.BuiltIns + 15} items, expected {host.BuiltIns} or {host.BuiltIns + 18}"));
        Assert.Equal(host.BuiltIns + 15, list.GetObjectCount());
        // Cutting the other 15 brings the list back to the built-in size, which turns the case
        // into a reset that is repaired within 0.6 s.
        list.Prefabs.RemoveRange(host.BuiltIns, 15);
        Engine.RunFor(0.6f);
        Assert.Equal(ours, list.Prefabs.Skip(host.BuiltIns));
    }

    [Fact]
    public void MapSpawnsSwapAQuarterOfTheirItemsForEnabledGunsOfTheSameKind()
    {
        foreach (var (item, kind) in new[] { ("AR15", SpawnKind.Gun), ("Flamberge", SpawnKind.Melee), ("RocketLauncher", SpawnKind.Launcher) })
        {
            var spawner = Host.Spawner(item);
            // With ReplaceChance at 25, about 100 of 400 spawns should swap. The 60 to 140 range
            // leaves room for randomness.
            var swapped = Host.SpawnNames(spawner, 400).Where(n => n != item).ToList();
            Assert.InRange(swapped.Count, 60, 140);
            Assert.All(swapped, n => Assert.Equal(kind, Guns.ById(n).Kind));
            Assert.DoesNotContain("MG_Pulsar", swapped);
            // After spawning, the spawner must still point at its stock prefab, so the swap is
            // temporary per spawn.
            Assert.Same(GamePrefabs.Weapon(item), spawner.itemToSpawn);
        }
        // Grenade has no SpawnKind, so with the normal chance its spawner is never swapped.
        Assert.All(Host.SpawnNames(Host.Spawner("Grenade"), 100), n => Assert.Equal("Grenade", n));
    }

    [Fact]
    public void NothingIsSwappedWhileTheGamesOwnRandomizerOrGunSwapIsOn()
    {
        var spawner = Host.Spawner("AR15");
        // A chance of 100 means every spawn would swap if allowed, so any AR15 in the output
        // proves the swap was suppressed.
        Plugin.ReplaceChance.Value = 100;
        try
        {
            host.Manager.randomiseWeapons = true;
            Assert.All(Host.SpawnNames(spawner, 20), n => Assert.Equal("AR15", n));
            host.Manager.randomiseWeapons = false;
            host.Manager.swapGuns = true;
            Assert.All(Host.SpawnNames(spawner, 20), n => Assert.Equal("AR15", n));
            host.Manager.swapGuns = false;
            // With both game options off again, the 100 chance swaps every spawn to an MG_ gun.
            Assert.All(Host.SpawnNames(spawner, 20), n => Assert.StartsWith("MG_", n));
        }
        finally
        {
            Plugin.ReplaceChance.Value = 25;
            host.Manager.randomiseWeapons = host.Manager.swapGuns = false;
        }
    }

    /// <summary>
    /// Used as a Harmony postfix, so it throws only after the original Spawn has run with the
    /// swapped item.
    /// </summary>
    static void Throw() => throw new InvalidOperationException("spawn failed");

    [Fact]
    public void TheOriginalItemIsPutBackEvenWhenSpawnThrows()
    {
        var spawner = Host.Spawner("AR15");
        var spawn = AccessTools.Method(typeof(ItemSpawner), nameof(ItemSpawner.Spawn));
        var harmony = new Harmony("tests.throwing-spawn");
        // The patch makes every Spawn call fail, which checks that the swap is undone on the
        // exception path too.
        harmony.Patch(spawn, postfix: new HarmonyMethod(typeof(SpawnTests), nameof(Throw)));
        Plugin.ReplaceChance.Value = 100;
        try
        {
            var log = host.LogOf(() => Assert.Throws<InvalidOperationException>(() => spawner.Spawn()));
            Assert.Contains("Map spawn: AR15 -> ", log);
            Assert.Same(GamePrefabs.Weapon("AR15"), spawner.itemToSpawn);
        }
        finally
        {
            Plugin.ReplaceChance.Value = 25;
            // UnpatchAll with this id removes only the postfix added above and leaves the plugin's
            // own patches in place.
            harmony.UnpatchAll("tests.throwing-spawn");
        }
    }

    [Fact]
    public void OnlyNewGunsSwapsEverySpawnAndFallsBackToAnyEnabledGun()
    {
        // OnlyNewGuns with a chance of 0 shows the option swaps every spawn whatever ReplaceChance
        // says.
        Plugin.OnlyNewGuns.Value = true;
        Plugin.ReplaceChance.Value = 0;
        try
        {
            var guns = Host.SpawnNames(Host.Spawner("AR15"), 300);
            Assert.All(guns, n => Assert.Equal(SpawnKind.Gun, Guns.ById(n).Kind));
            Assert.DoesNotContain("MG_Pulsar", guns);
            var forGrenades = Host.SpawnNames(Host.Spawner("Grenade"), 300);
            // Grenade has no matching kind, so its swaps fall back to any enabled gun, and melee
            // guns among them prove the kind filter is gone.
            Assert.All(forGrenades, n => Assert.True(Guns.ById(n).Enabled.Value));
            Assert.Contains(forGrenades, n => Guns.ById(n).Kind == SpawnKind.Melee);
        }
        finally
        {
            Plugin.OnlyNewGuns.Value = false;
            Plugin.ReplaceChance.Value = 25;
        }
    }

    [Fact]
    public void KindOfSortsWeaponsByTheirBaseType()
    {
        // Local helper that reads the Weapon component off the stock prefab before classifying it.
        SpawnKind Kind(string name) => GunDef.KindOf(GamePrefabs.Weapon(name).GetComponent<Weapon>());
        Assert.Equal(SpawnKind.Gun, Kind("Revolver"));
        Assert.Equal(SpawnKind.Gun, Kind("Shotgun"));
        Assert.Equal(SpawnKind.Gun, Kind("M2000"));
        Assert.Equal(SpawnKind.Gun, Kind("Kusma"));
        Assert.Equal(SpawnKind.Melee, Kind("Flamberge"));
        Assert.Equal(SpawnKind.Launcher, Kind("RocketLauncher"));
        Assert.Equal(SpawnKind.None, Kind("Grenade"));
        Assert.Equal(SpawnKind.None, GunDef.KindOf(null));
        // A copy of the rocket launcher holding 1 round classifies as None, unlike the stock
        // prefab, which classifies as Launcher.
        var singleShot = UnityEngine.Object.Instantiate(GamePrefabs.Weapon("RocketLauncher"));
        singleShot.GetComponent<DualLauncher>().currentAmmo = 1;
        Assert.Equal(SpawnKind.None, GunDef.KindOf(singleShot.GetComponent<Weapon>()));
        UnityEngine.Object.Destroy(singleShot);
    }

    [Fact]
    public void TheMenuCountsTheNewGunsAndTheArsenalLeavesThemOut()
    {
        var log = host.LogOf(host.Menu.PopulateMenu);
        // The menu counts 17 MoreGuns weapons, while the network list holds 18 prefabs.
        Assert.Contains($"Random-weapons menu: {GamePrefabs.Weapons.Count + 17} weapons, 17 of them MoreGuns", log);
        // The arsenal must list exactly the stock weapons' names in the stock order.
        Assert.Equal(GamePrefabs.Weapons.Select(w => w.GetComponent<ItemBehaviour>().weaponName), host.Settings.GetArsenalWeapons());
    }
}
