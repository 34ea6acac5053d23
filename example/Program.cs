/*
 * The host's part: builds a small scene over the stand-ins in stubs/, loads the plug-in as the
 * BepInEx loader does, and makes the game's calls in the order a match makes them. Each "Host:"
 * line says what the game sees after a call; the plug-in's own log lines say the rest. Works in the
 * current directory: settings in BepInEx/config/moreguns.straftat.cfg, the skin cache in
 * BepInEx/cache, exports in BepInEx/config/MoreGuns/export.
 */
using System;
using System.Linq;
using FishNet.Managing;
using FishNet.Object;
using MoreGuns;
using UnityEngine;
using UnityEngine.InputSystem;

// Builds a small test scene, loads the plug-in, then makes the game's calls in match order and
// prints what each one leaves behind. The network manager, spawner manager, settings, menu, four
// map spawners and five players are created before Plugin is added, so the plug-in starts on a
// finished scene. After that the weapon lists, menu and arsenal are filled, and each spawner is
// tried. Last, the gravity hammer, bullet hose and slug gun are handed out by name, and a step is
// skipped when its name is missing from NameToWeaponDict.
var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
// AddObject sets each prefab's PrefabId to its place in the list, so the 21 game weapons take ids
// 0 to 20 in GamePrefabs order.
foreach (var prefab in GamePrefabs.Weapons) network.SpawnablePrefabs.AddObject(prefab.GetComponent<NetworkObject>());
var game = new GameObject("Game");
var spawnerManager = game.AddComponent<SpawnerManager>();
var settings = game.AddComponent<Settings>();
var menu = game.AddComponent<WeaponRandomizationMenu>();
// Spawners sit at x = 10 + 3i on z = 10, so AR15 is at (10, 0, 10) and Grenade at (19, 0, 10),
// away from the players near the origin.
var spawners = new[] { "AR15", "Flamberge", "RocketLauncher", "Grenade" }.Select((name, i) =>
{
    var spawner = new GameObject(name + " spawner").AddComponent<ItemSpawner>();
    spawner.transform.position = new Vector3(10f + 3f * i, 0f, 10f);
    spawner.itemToSpawn = GamePrefabs.Weapon(name);
    return spawner;
}).ToArray();
// Only "you" is local, so only it gets layer 8 and an owning PlayerController; team 1 is shared
// with the teammate, and team 2 is the enemies.
var you = Game.SpawnPlayer("you", Vector3.zero, 1, true);
var players = new[]
{
    you,
    Game.SpawnPlayer("enemy in front", new Vector3(0f, 0f, 2f), 2, false),
    Game.SpawnPlayer("enemy in front, right", new Vector3(1f, 0f, 3f), 2, false),
    Game.SpawnPlayer("teammate beside", new Vector3(1.5f, 0f, 0.5f), 1, false),
    Game.SpawnPlayer("enemy behind", new Vector3(0f, 0f, -4f), 2, false),
};
// Every player starts at 150 health instead of the default 100.
foreach (var p in players) p.health = 150f;
Console.WriteLine($"Host: scene built, {network.SpawnablePrefabs.GetObjectCount()} network prefabs, {players.Length} players");

var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

// The prefab counts printed before this call and after it show whether anything joined the network
// list while the weapons were listed.
spawnerManager.PopulateAllWeapons();
Console.WriteLine($"Host: weapon list filled: {SpawnerManager.AllWeapons.Length} weapons, {network.SpawnablePrefabs.GetObjectCount()} network prefabs");

Engine.RunFor(1f);
Console.WriteLine($"Host: one second later, {network.SpawnablePrefabs.GetObjectCount()} network prefabs");

menu.PopulateMenu();
Console.WriteLine($"Host: random-weapons menu opened with {SpawnerManager.weaponInfo.Count} entries");
var arsenal = settings.GetArsenalWeapons();
Console.WriteLine($"Host: arsenal lists {arsenal.Length} weapons: {string.Join(", ", arsenal)}");

foreach (var spawner in spawners)
{
    // Each spawner is called eight times; "(Clone)" is stripped from the names for printing, and
    // the copies are destroyed so that none stays in the scene.
    var items = Enumerable.Range(0, 8).Select(_ => spawner.Spawn()).ToArray();
    Console.WriteLine($"Host: {spawner.name} spawned {string.Join(", ", items.Select(i => i.name.Replace("(Clone)", "")))}");
    foreach (var item in items) UnityEngine.Object.Destroy(item);
}

void ShowPlayers(string after)
{
    Console.WriteLine($"Host: after the {after}:");
    foreach (var p in players)
        Console.WriteLine($"Host:   {p.name,-22} health {p.health,5:F0}{(p.isKilled ? " (killed)" : "")}  at {p.transform.position}");
}

GameObject Give(PlayerHealth player, string name, string what)
{
    // A name missing from the dictionary gives null, and the callers skip their step on null
    // through ?. and their null checks.
    if (SpawnerManager.NameToWeaponDict.TryGetValue(name, out var weapon)) return Game.Give(player, weapon);
    Console.WriteLine($"Host: {what} is switched off, so that step is skipped");
    return null;
}

var hammer = Give(you, "MG_Gravhammer", "the gravity hammer")?.GetComponent<MeleeWeapon>();
if (hammer != null)
{
    // The first swing uses the base attack's damage and push, and the second swing, two seconds
    // later, uses the second attack's.
    hammer.TriggerAttack(false);
    ShowPlayers("first swing of the gravity hammer");
    Engine.RunFor(2f);
    hammer.TriggerAttack(true);
    ShowPlayers("second swing of the gravity hammer");
    UnityEngine.Object.Destroy(hammer.gameObject);
}

// Inactive children are searched too, so a lamp that exists but is disabled reports "off" rather
// than "no lamp".
string Lamp(GameObject gun) => gun.GetComponentInChildren<Light>(true) is { } lamp ? $"its lamp is {(lamp.enabled ? "on" : "off")}" : "it has no lamp";

var yourGun = Give(you, "MG_BulletHose", "the bullet hose");
if (yourGun != null)
{
    Engine.RunFrames(2);
    Console.WriteLine($"Host: you hold the bullet hose, {Lamp(yourGun)}");
    // If this key is already bound as a string, Bind returns that entry with its value; otherwise
    // it is created with F as its default.
    var keyName = plugin.Config.Bind("Looks", "FlashlightKey", "F", "").Value;
    // The key name is matched case-insensitively, and text that names no Key falls back to F.
    var key = Enum.TryParse(keyName, true, out Key parsed) ? parsed : Key.F;
    Keyboard.current.Press(key);
    Engine.RunFrames(2);
    Console.WriteLine($"Host: you pressed {key}, {Lamp(yourGun)}");
}
// The enemy in front is not local, so its copy has IsOwner false, which shows how the lamp behaves
// on a gun the local player does not own.
var theirGun = Give(players[1], "MG_SlugGun", "the slug gun");
if (theirGun != null)
{
    Engine.RunFrames(2);
    Console.WriteLine($"Host: the enemy in front holds the slug gun, {Lamp(theirGun)}");
}
