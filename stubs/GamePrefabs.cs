/*
 * Stand-in for the game's weapon prefabs: a blank placeholder for each weapon that the plug-in
 * builds on or borrows parts from, plus a grenade, kept under an inactive root as prefabs are. Each
 * has an item, a network object and its kind of weapon on the root, a box body with a Standard
 * material over a blank texture, and a fire clip; guns have a muzzle with particles and a tracer
 * line, melee weapons an impact effect, and the rocket launcher a rocket with a blast effect. The
 * art is blank: only names, shapes and sizes matter here.
 */
using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using UnityEngine;

public static class GamePrefabs
{
    static readonly (string Name, System.Type Kind)[] Specs =
    {
        ("Revolver", typeof(Gun)), ("AR15", typeof(Gun)), ("AK-K", typeof(Gun)), ("Mac10", typeof(Gun)),
        ("Shotgun", typeof(Shotgun)), ("SawedOff", typeof(Shotgun)), ("Glock", typeof(Gun)), ("FG42", typeof(Gun)),
        ("M2000", typeof(LargeRaycastGun)), ("QCW05", typeof(Gun)), ("Silenzzio", typeof(Gun)), ("Havoc", typeof(Shotgun)),
        ("HK_G11", typeof(Gun)), ("Kusma", typeof(Minigun)), ("GlaiveGun", typeof(Gun)), ("RocketLauncher", typeof(DualLauncher)),
        ("Flamberge", typeof(MeleeWeapon)), ("BigFattyBro", typeof(MeleeWeapon)), ("FlashLight", typeof(MeleeWeapon)),
        ("Kanye", typeof(Gun)), ("Grenade", typeof(DualLauncher)),
    };

    static GameObject root;
    static readonly List<GameObject> weapons = new List<GameObject>();

    public static IReadOnlyList<GameObject> Weapons
    {
        get
        {
            if (root == null) Load();
            return weapons;
        }
    }

    public static GameObject Weapon(string name) => Weapons.First(w => w.name == name);

    static void Load()
    {
        root = new GameObject("Prefabs");
        root.SetActive(false);
        var impact = Child(root, "Impact");
        impact.AddComponent<ParticleSystem>();
        var blast = Child(root, "Explosion");
        blast.AddComponent<ParticleSystem>();
        var rocket = Child(root, "Rocket").AddComponent<PredictedProjectile>();
        Body(rocket.gameObject, "SM_Rocket", new Vector3(0.1f, 0.1f, 0.4f), Vector3.zero);
        rocket.hitVfx = blast;

        int seed = 1;
        foreach (var (name, kind) in Specs)
        {
            var go = Child(root, name);
            go.AddComponent<ItemBehaviour>().weaponName = name.ToLowerInvariant();
            go.AddComponent<NetworkObject>();
            var w = (Weapon)go.AddComponent(kind);
            bool melee = w is MeleeWeapon;
            var size = melee ? new Vector3(0.08f, 1.4f, 0.12f) : new Vector3(0.07f, 0.16f, 0.7f);
            var center = melee ? new Vector3(0f, 0.7f, 0f) : new Vector3(0f, 0.08f, 0.25f);
            Body(go, name == "FlashLight" ? "SM_FlashLight00" : "SM_" + name, size, center);
            if (name == "Kanye") Body(go, "SM_Kanye_00_bullet", new Vector3(0.012f, 0.012f, 0.03f), new Vector3(0f, 0.1f, 0.02f));
            w.fireClip = Clip(name + "_fire", seed++);
            if (w is MeleeWeapon m) m.genericImpact = impact;
            else
            {
                var muzzle = Child(go, "Muzzle");
                muzzle.transform.localPosition = new Vector3(0f, 0.1f, 0.6f);
                muzzle.AddComponent<ParticleSystem>();
                muzzle.AddComponent<LineRenderer>();
            }
            if (w is DualLauncher launcher)
            {
                launcher.currentAmmo = name == "Grenade" ? 1 : 4;
                if (name == "RocketLauncher") launcher._projectile = rocket;
            }
            weapons.Add(go);
        }
    }

    static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    /// <summary>A child holding a box mesh of the given size, named after its mesh.</summary>
    static void Body(GameObject parent, string meshName, Vector3 size, Vector3 center)
    {
        var part = Child(parent, meshName);
        part.transform.localPosition = center;
        part.AddComponent<MeshFilter>().sharedMesh = Box(meshName, size);
        var tex = new Texture2D(64, 64) { name = "T_" + parent.name };
        tex.SetPixels32(Enumerable.Repeat(new Color32(128, 128, 128, 255), 64 * 64).ToArray());
        var mat = new Material(Shader.Find("Standard")) { name = "M_" + parent.name };
        mat.SetTexture("_MainTex", tex);
        part.AddComponent<MeshRenderer>().sharedMaterial = mat;
    }

    /// <summary>The eight corners of a box around the origin, with its twelve triangles.</summary>
    static Mesh Box(string name, Vector3 size)
    {
        var corners = new List<Vector3>();
        for (int i = 0; i < 8; i++)
            corners.Add(Vector3.Scale(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f), size));
        var mesh = new Mesh { name = name };
        mesh.SetVertices(corners);
        mesh.SetTriangles(new List<int> { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>A short noise burst that dies away, at 44.1 kHz, different for every seed.</summary>
    static AudioClip Clip(string name, int seed)
    {
        var random = new System.Random(seed);
        var data = new float[13230];
        for (int i = 0; i < data.Length; i++) data[i] = (float)(random.NextDouble() * 2 - 1) * 0.5f * Mathf.Pow(0.9995f, i);
        var clip = AudioClip.Create(name, data.Length, 1, 44100, false);
        clip.SetData(data, 0);
        return clip;
    }
}
