/*
 * Stand-in for the game that the plug-in is made for, in the global namespace as the game declares
 * its classes: the spawner manager and its weapon lists, map item spawners, the random-weapons
 * menu, the arsenal, items and weapons with the fields the plug-in reads and writes by name, melee
 * attacks and hits, launchers and their projectiles, and players. Written from the plug-in's calls;
 * the game's server and its network messages are not rebuilt. The methods that the plug-in patches
 * are kept from being inlined, so their patches always run.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FishNet.Object;
using UnityEngine;

public class SpawnerManager : MonoBehaviour
{
    public static SpawnerManager Instance;
    public static GameObject[] AllWeapons;
    public static readonly Dictionary<string, GameObject> NameToWeaponDict = new Dictionary<string, GameObject>();
    public static readonly Dictionary<string, int> NameToIndexDict = new Dictionary<string, int>();
    /// <summary>The random-weapons menu's entries by weapon name, true while switched on.</summary>
    public static readonly Dictionary<string, bool> weaponInfo = new Dictionary<string, bool>();

    public bool randomiseWeapons;
    public bool swapGuns;

    void Awake() => Instance = this;

    /// <summary>Lists the game's weapon prefabs in AllWeapons and in both dictionaries.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PopulateAllWeapons()
    {
        AllWeapons = GamePrefabs.Weapons.ToArray();
        NameToWeaponDict.Clear();
        NameToIndexDict.Clear();
        for (int i = 0; i < AllWeapons.Length; i++)
        {
            NameToWeaponDict[AllWeapons[i].name] = AllWeapons[i];
            NameToIndexDict[AllWeapons[i].name] = i;
        }
    }
}

public class ItemSpawner : MonoBehaviour
{
    public GameObject itemToSpawn;

    /// <summary>Places a copy of the item at the spawner and returns it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject Spawn()
    {
        var item = Instantiate(itemToSpawn);
        item.transform.position = transform.position;
        return item;
    }
}

public class WeaponRandomizationMenu : MonoBehaviour
{
    /// <summary>One entry per listed weapon, each switched on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PopulateMenu()
    {
        SpawnerManager.weaponInfo.Clear();
        foreach (var w in SpawnerManager.AllWeapons) SpawnerManager.weaponInfo[w.name] = true;
    }
}

public class Settings : MonoBehaviour
{
    /// <summary>The display names of the listed weapons, for the arsenal screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string[] GetArsenalWeapons() => SpawnerManager.AllWeapons.Select(w => w.GetComponent<ItemBehaviour>().weaponName).ToArray();
}

public class ItemBehaviour : NetworkBehaviour
{
    public string weaponName;
    public bool aimWeapon;
    public float aimFOV = 60f;
    public Sprite aimCrosshair;
    public bool instantAimLens;
}

public class Weapon : NetworkBehaviour
{
    public float damage = 1f;
    public int currentAmmo = 12;
    public float timeBetweenFire = 0.15f;
    public bool onePressShoot = true;
    public bool burstGun;
    public int bulletsAmount = 1;
    public float timeBetweenBullets = 0.1f;
    public int bulletAmount = 1;
    public float spread = 0.05f;
    public float maxSpread = 0.1f;
    public float headMultiplier = 2f;
    public float standingAccuracy = 0.9f, walkAccuracy = 0.7f, sprintAccuracy = 0.5f;
    public float movementFactor = 1f, jumpFactor = 1f, wallJumpFactor = 1f;
    public int maxWallJumps = 1;
    public float ragdollEjectForce = 60f;
    public float playerKnockback = 5f;
    public float strength = 1f;
    public float duration = 0.2f;
    public AudioClip fireClip;
}

public class Gun : Weapon { }
public class Shotgun : Weapon { }
public class LargeRaycastGun : Weapon { }
public class Minigun : Weapon { }

public class DualLauncher : Weapon
{
    public PredictedProjectile _projectile;
    public float launchForce = 10f;
}

public class PredictedProjectile : NetworkBehaviour
{
    public float MOVE_RATE = 40f;
    public bool usePhysics = true;
    public bool useGravity;
    public float gravityStart = 1f;
    public float gravity;
    public float friction;
    public float explosionRadius = 3f;
    public float damage = 5f;
    public float maxStrength = 20f, minStrength = 5f;
    public float duration = 0.5f;
    public GameObject hitVfx;
}

public class MeleeWeapon : Weapon
{
    public float timeBetweenBaseAttack = 0.5f, timeBetweenSecondAttack = 1f;
    public float baseAttackDuration = 0.2f, secondAttackDuration = 0.35f;
    public float firstAttackDelay = 0.1f, secondAttackDelay = 0.2f;
    public float baseAttackDamage = 1f, secondAttackDamage = 2f;
    public float repulseForce = 10f;
    public bool propulsion;
    public float basePropulsionAmount, secondPropulsionAmount;
    public bool bounceHolder;
    public int hitsAmount = 1;
    public bool secondAttackPlaying;
    public AudioClip secondAttackClip;
    public Camera cam;
    public PlayerController playerController;
    public GameObject rootObject;
    public GameObject genericImpact;

    /// <summary>Starts the first or the second attack; with propulsion on, the holder is pushed along the view.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerAttack(bool secondAttack)
    {
        secondAttackPlaying = secondAttack;
        float push = secondAttack ? secondPropulsionAmount : basePropulsionAmount;
        if (propulsion && push > 0f && playerController != null && cam != null) Push(playerController.transform, cam.transform.forward, push);
    }

    /// <summary>Takes the playing attack's damage off the player's health; at zero the player is killed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitServer(PlayerHealth enemyHealth, Vector3 hitPoint, Vector3 hitNormal, string hitPart) =>
        enemyHealth.TakeDamage(secondAttackPlaying ? secondAttackDamage : baseAttackDamage);

    public void BumpPlayerServer(Vector3 direction, float force, PlayerHealth target) => Push(target.transform, direction, force);

    public void SpawnVFXServer(int index, Vector3 position, Vector3 normal, string surface, Transform parent) =>
        Instantiate(genericImpact, parent).transform.position = position;

    /// <summary>True when the player is on the weapon holder's team.</summary>
    public bool FriendlyFireCheck(PlayerHealth enemyHealth)
    {
        var own = rootObject != null ? rootObject.GetComponent<PlayerHealth>() : null;
        return own != null && own.team == enemyHealth.team;
    }

    /// <summary>A push holds the force as a speed for one physics step of 0.02 s.</summary>
    static void Push(Transform target, Vector3 direction, float force) => target.position += direction.normalized * force * 0.02f;
}

/// <summary>The synced values are read through the accessors that FishNet's code generation adds to the game.</summary>
public class PlayerHealth : NetworkBehaviour
{
    public float health = 100f;
    public bool isKilled;
    public int team;
    public PlayerValues playerValues;
    public GameObject graphics;

    public float sync___get_value_health() => health;
    public bool sync___get_value_isKilled() => isKilled;
    public PlayerValues sync___get_value_playerValues() => playerValues;

    internal void TakeDamage(float amount)
    {
        health = Mathf.Max(0f, health - amount);
        if (health <= 0f) isKilled = true;
    }
}

public class PlayerValues : NetworkBehaviour
{
    public ClientInstance playerClient;

    public ClientInstance sync___get_value_playerClient() => playerClient;
}

public class ClientInstance : NetworkBehaviour { }

public class PlayerController : NetworkBehaviour { }

/// <summary>What the game does for its players: spawning one and putting a weapon in its hands.</summary>
public static class Game
{
    /// <summary>The local player's objects sit on layer 8, everyone else's on layer 9.</summary>
    public static PlayerHealth SpawnPlayer(string name, Vector3 position, int team, bool local)
    {
        var root = new GameObject(name) { layer = local ? 8 : 9 };
        root.transform.position = position;
        var graphics = new GameObject("Graphics");
        graphics.transform.SetParent(root.transform, false);
        var cam = new GameObject("Camera").AddComponent<Camera>();
        cam.transform.SetParent(root.transform, false);
        cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        var values = root.AddComponent<PlayerValues>();
        values.playerClient = root.AddComponent<ClientInstance>();
        root.AddComponent<PlayerController>().IsOwner = local;
        var health = root.AddComponent<PlayerHealth>();
        health.team = team;
        health.playerValues = values;
        health.graphics = graphics;
        return health;
    }

    /// <summary>A copy of the weapon in the player's view, on the player's layer; the local player owns it.</summary>
    public static GameObject Give(PlayerHealth player, GameObject weapon)
    {
        var cam = player.GetComponentInChildren<Camera>();
        var held = Object.Instantiate(weapon, cam.transform);
        foreach (var t in held.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = player.gameObject.layer;
        var controller = player.GetComponent<PlayerController>();
        foreach (var w in held.GetComponentsInChildren<Weapon>(true))
        {
            w.IsOwner = controller.IsOwner;
            if (w is not MeleeWeapon melee) continue;
            melee.cam = cam;
            melee.playerController = controller;
            melee.rootObject = player.gameObject;
        }
        return held;
    }
}
