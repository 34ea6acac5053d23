/*
 * The host that the tests share: like example/, it builds a scene over the stand-ins, loads the
 * plug-in as the loader does and lets the game fill its weapon list, once per process, since the
 * plug-in builds its guns only once. Before that it leaves what a user would leave: a settings file
 * with exports on and the pulsar switched off, a wav for the ghost, and an old build's skin cache.
 * The game's list also meets one gun whose base weapon the game lacks. Tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FishNet.Managing;
using FishNet.Object;
using MoreGuns;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MoreGuns.Tests;

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<Host> { }

public sealed class Host : IDisposable
{
    public static readonly short[] UserWav = Enumerable.Range(0, 4410).Select(i => (short)(Math.Sin(i * 0.05) * 12000)).ToArray();

    readonly StringWriter log = new StringWriter();

    public string Dir { get; }
    public NetworkManager Network { get; }
    public int BuiltIns { get; }
    public SpawnerManager Manager { get; }
    public Settings Settings { get; }
    public WeaponRandomizationMenu Menu { get; }
    public Plugin Plugin { get; }

    public Host()
    {
        Dir = Path.Combine(Path.GetTempPath(), "moreguns-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config", "MoreGuns", "sounds"));
        Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "cache", "MoreGuns", "skins_oldbuild"));
        Directory.SetCurrentDirectory(Dir);
        File.WriteAllText(Path.Combine(Dir, "BepInEx", "config", Plugin.Guid + ".cfg"), "[Debug]\nExportFiles = true\n\n[Guns]\nMG_Pulsar = false\n");
        File.WriteAllBytes(Path.Combine(Dir, "BepInEx", "config", "MoreGuns", "sounds", "MG_Ghost.wav"),
            Wav(1, 16, 1, UserWav.SelectMany(BitConverter.GetBytes).ToArray()));
        Console.SetOut(TextWriter.Synchronized(log));

        Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        foreach (var prefab in GamePrefabs.Weapons) Network.SpawnablePrefabs.AddObject(prefab.GetComponent<NetworkObject>());
        BuiltIns = Network.SpawnablePrefabs.GetObjectCount();
        var game = new GameObject("Game");
        Manager = game.AddComponent<SpawnerManager>();
        Settings = game.AddComponent<Settings>();
        Menu = game.AddComponent<WeaponRandomizationMenu>();
        game.AddComponent<UnityEngine.EventSystems.EventSystem>();

        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        var lost = new GunDef { Id = "MG_Lost", Base = "Musket", Display = "lost gun" };
        Guns.All.Add(lost);
        Manager.PopulateAllWeapons();
        Guns.All.Remove(lost);
    }

    public void Dispose()
    {
        try { Directory.Delete(Dir, true); }
        catch (IOException) { }
    }

    public string Log => log.ToString();
    public string ExportDir => Path.Combine(Dir, "BepInEx", "config", "MoreGuns", "export");

    /// <summary>Waits up to five seconds for work that the plug-in hands to a background thread.</summary>
    public static void WaitFor(Func<bool> done)
    {
        for (int i = 0; i < 50 && !done(); i++) Thread.Sleep(100);
    }

    /// <summary>Log lines written while the action ran.</summary>
    public string LogOf(Action action)
    {
        int from = Log.Length;
        action();
        return Log.Substring(from);
    }

    public static ItemSpawner Spawner(string item)
    {
        var spawner = new GameObject(item + " spawner").AddComponent<ItemSpawner>();
        spawner.itemToSpawn = GamePrefabs.Weapon(item);
        return spawner;
    }

    /// <summary>Spawns count items and removes them from the scene again, returning their names.</summary>
    public static List<string> SpawnNames(ItemSpawner spawner, int count) => Enumerable.Range(0, count).Select(_ =>
    {
        var item = spawner.Spawn();
        UnityEngine.Object.Destroy(item);
        return item.name.Replace("(Clone)", "");
    }).ToList();

    /// <summary>A RIFF wave file with one fmt and one data chunk.</summary>
    public static byte[] Wav(short format, short bits, short channels, byte[] data, int rate = 44100)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write("RIFF"u8.ToArray()); w.Write(36 + data.Length); w.Write("WAVEfmt "u8.ToArray()); w.Write(16);
        w.Write(format); w.Write(channels); w.Write(rate); w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
        w.Write("data"u8.ToArray()); w.Write(data.Length); w.Write(data);
        return ms.ToArray();
    }
}
