/*
 * Declares the table of added weapons. Each GunDef names an existing weapon in Base, gives a
 * display name and blurb, and maps weapon field names to new values in Stats. It can also set a
 * sight, an aim field of view, a reticle colour, a flashlight position and a Setup callback for
 * extra behaviour. Template and Enabled are left unset in the list, and Kind classifies the
 * template's Weapon into a SpawnKind group through KindOf. Guns.All keeps the list order, and ById
 * finds an entry by Id.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MoreGuns
{
    class GunDef
    {
        /// <summary>
        /// Key looked up by Guns.ById; when two entries share it, the first wins.
        /// </summary>
        public string Id;
        /// <summary>
        /// Name of the existing weapon the entry is built on, such as Revolver for the hand cannon.
        /// </summary>
        public string Base;
        public string Display;
        public string Blurb;
        /// <summary>
        /// Keys are field names like the ones DevTools reads through Traverse, such as damage,
        /// currentAmmo and timeBetweenFire. Values are boxed float, int or bool literals.
        /// </summary>
        public Dictionary<string, object> Stats;
        public ConfigEntry<bool> Enabled;
        /// <summary>
        /// Null in the list itself, and Kind reads it, so Kind returns None until a template is
        /// assigned.
        /// </summary>
        public GameObject Template;
        /// <summary>
        /// Holds default(Sight) for entries that set none.
        /// </summary>
        public Sight Sight;
        /// <summary>
        /// Zero for entries that set none.
        /// </summary>
        public float AimFov;
        public bool Flashlight;       // mounts a light at LightPos
        /// <summary>
        /// Set alongside Flashlight in every entry that has one, for example (0, 0.068, 0.345) on
        /// the bullet hose.
        /// </summary>
        public Vector3 LightPos;
        public System.Action<GameObject, Weapon> Setup;   // extra per-gun setup

        /// <summary>
        /// Recomputed on every read by searching the template, inactive children included. It is
        /// None while Template is null.
        /// </summary>
        public SpawnKind Kind => KindOf(Template != null ? Template.GetComponentInChildren<Weapon>(true) : null);

        // Classifies a weapon by its base type.
        internal static SpawnKind KindOf(Weapon w)
        {
            if (w == null) return SpawnKind.None;
            // Type checks run in this order, so a weapon matching several types falls into the
            // first group.
            if (w is Gun || w is Shotgun || w is LargeRaycastGun || w is Minigun) return SpawnKind.Gun;
            // Checked after the four gun types, so only weapons outside them reach it.
            if (w is MeleeWeapon) return SpawnKind.Melee;
            // DualLauncher also covers grenades and mines.
            if (w is DualLauncher)
            {
                // Walk up to the item root and check its name.
                var t = w.transform;
                while (t.parent != null && t.GetComponent<ItemBehaviour>() == null) t = t.parent;
                // The walk stops at the first transform with an ItemBehaviour, starting with the
                // weapon's own, or else at the top of the hierarchy. The check ignores case, so
                // roots named Grenade or LandMine both match.
                var rootName = t.name.ToLowerInvariant();
                if (rootName.Contains("grenade") || rootName.Contains("mine")) return SpawnKind.None;
                // Single-shot launchers are left out.
                if (Traverse.Create(w).Field("currentAmmo").GetValue() is int n && n <= 1) return SpawnKind.None;
                // Also reached when currentAmmo is missing or not an int, since the pattern then
                // fails.
                return SpawnKind.Launcher;
            }
            // Any other Weapon subclass gets None.
            return SpawnKind.None;
        }
        /// <summary>
        /// Stays red for entries that set no colour.
        /// </summary>
        public Color ReticleColor = Color.red;
    }

    /// <summary>
    /// All is built once when the class is first used. Its GunDef objects are shared, so fields set
    /// on them later are seen by every reader.
    /// </summary>
    static class Guns
    {
        /// <summary>
        /// Every Id carries the MG_ prefix, the same prefix DevTools.DumpParts skips in the parts
        /// listing.
        /// </summary>
        public static readonly List<GunDef> All = new List<GunDef>
        {
            new GunDef
            {
                // Each entry with a sight also sets an AimFov and a reticle colour. A lower AimFov
                // gives a narrower view, so scopes use 14 to 38 while red dots and holos use 50 to
                // 60.
                Id = "MG_HandCannon", Base = "Revolver", Display = "hand cannon .50",
                Sight = Sight.RedDot, AimFov = 55, ReticleColor = new Color(1f, 0.15f, 0.1f),
                Blurb = "Heavy revolver: 5 rounds, slow, hits twice as hard.",
                Stats = new Dictionary<string, object> { { "damage", 4f }, { "currentAmmo", 5 }, { "timeBetweenFire", 0.6f }, { "maxSpread", 0.35f }, { "ragdollEjectForce", 120f } }
            },
            new GunDef
            {
                Id = "MG_BurstRifle", Base = "AR15", Display = "burst rifle",
                Sight = Sight.Holo, AimFov = 50, ReticleColor = new Color(0.3f, 0.95f, 1f),
                Blurb = "AR turned 3-round burst: one click, three fast shots.",
                Stats = new Dictionary<string, object> { { "burstGun", true }, { "bulletsAmount", 3 }, { "timeBetweenBullets", 0.06f }, { "onePressShoot", true }, { "timeBetweenFire", 0.38f }, { "damage", 1.1f }, { "currentAmmo", 30 }, { "maxSpread", 0.08f } }
            },
            new GunDef
            {
                Id = "MG_Marksman", Base = "AK-K", Display = "marksman",
                Sight = Sight.Scope, AimFov = 22, ReticleColor = new Color(1f, 0.7f, 0.15f),
                Blurb = "Semi-auto precision rifle: 10 rounds, big damage, very accurate, rewards headshots.",
                Stats = new Dictionary<string, object> { { "onePressShoot", true }, { "damage", 2.2f }, { "headMultiplier", 3f }, { "currentAmmo", 10 }, { "timeBetweenFire", 0.28f }, { "maxSpread", 0.02f }, { "standingAccuracy", 1f }, { "walkAccuracy", 1f }, { "sprintAccuracy", 0.9f } }
            },
            new GunDef
            {
                Id = "MG_BulletHose", Base = "Mac10", Display = "bullet hose",
                Flashlight = true, LightPos = new Vector3(0f, 0.068f, 0.345f),
                Blurb = "150-round spray: very fast, weak and wild.",
                Stats = new Dictionary<string, object> { { "currentAmmo", 150 }, { "timeBetweenFire", 0.025f }, { "damage", 0.3f }, { "maxSpread", 0.6f } }
            },
            new GunDef
            {
                Id = "MG_SlugGun", Base = "Shotgun", Display = "slug gun",
                Flashlight = true, LightPos = new Vector3(0f, 0.055f, 0.665f),
                Blurb = "Shotgun firing one heavy slug instead of pellets: 6 shots, long range.",
                Stats = new Dictionary<string, object> { { "bulletAmount", 1 }, { "spread", 0.004f }, { "maxSpread", 0.01f }, { "damage", 3.5f }, { "currentAmmo", 6 }, { "timeBetweenFire", 0.5f } }
            },
            new GunDef
            {
                Id = "MG_Thunderclap", Base = "SawedOff", Display = "thunderclap",
                Blurb = "Two huge blasts of 16 pellets each, close range only.",
                Stats = new Dictionary<string, object> { { "bulletAmount", 16 }, { "spread", 0.16f }, { "maxSpread", 0.18f }, { "damage", 0.55f }, { "currentAmmo", 32 }, { "timeBetweenFire", 0.45f }, { "ragdollEjectForce", 140f } }
            },
            new GunDef
            {
                Id = "MG_Featherweight", Base = "Glock", Display = "featherweight",
                Flashlight = true, LightPos = new Vector3(0f, 0.052f, 0.265f), AimFov = 60,
                Blurb = "Full-auto pistol that makes you faster and jump higher while held.",
                Stats = new Dictionary<string, object> { { "onePressShoot", false }, { "timeBetweenFire", 0.08f }, { "damage", 0.7f }, { "currentAmmo", 24 },
                    { "movementFactor", 1.2f }, { "jumpFactor", 1.25f }, { "wallJumpFactor", 1.2f }, { "maxWallJumps", 2 } }
            },
            new GunDef
            {
                Id = "MG_RailLance", Base = "FG42", Display = "rail lance",
                Sight = Sight.Scope, AimFov = 28, ReticleColor = new Color(0.45f, 1f, 0.2f),
                Blurb = "3 shots, each one kills on a body hit; long pause between shots.",
                Stats = new Dictionary<string, object> { { "damage", 8f }, { "currentAmmo", 3 }, { "timeBetweenFire", 1.3f }, { "maxSpread", 0f } }
            },
            new GunDef
            {
                Id = "MG_Longshot", Base = "M2000", Display = "longshot",
                Sight = Sight.Scope, AimFov = 14, ReticleColor = new Color(0.4f, 0.75f, 1f),
                Blurb = "Bolt-action anti-materiel sniper: one hit anywhere kills, strongest scope, 5 rounds.",
                Stats = new Dictionary<string, object> { { "damage", 10f }, { "currentAmmo", 5 }, { "timeBetweenFire", 1.6f }, { "maxSpread", 0f }, { "movementFactor", 0.9f } }
            },
            new GunDef
            {
                Id = "MG_Viper", Base = "QCW05", Display = "viper",
                Sight = Sight.RedDot, AimFov = 58, ReticleColor = new Color(0.6f, 1f, 0.2f),
                Flashlight = true, LightPos = new Vector3(0f, 0.060f, 0.385f),
                Blurb = "Fast, light SMG with a red dot and flashlight; you move quicker while holding it.",
                Stats = new Dictionary<string, object> { { "damage", 0.55f }, { "currentAmmo", 45 }, { "timeBetweenFire", 0.07f }, { "maxSpread", 0.15f }, { "movementFactor", 1.2f } }
            },
            new GunDef
            {
                Id = "MG_Ghost", Base = "Silenzzio", Display = "ghost",
                Sight = Sight.RedDot, AimFov = 55, ReticleColor = new Color(0.75f, 0.4f, 1f),
                Blurb = "Silenced precision pistol: headshots do 4x damage.",
                Stats = new Dictionary<string, object> { { "damage", 1.4f }, { "headMultiplier", 4f }, { "currentAmmo", 12 }, { "timeBetweenFire", 0.2f }, { "maxSpread", 0.03f } }
            },
            new GunDef
            {
                Id = "MG_Breacher", Base = "Havoc", Display = "breacher",
                Sight = Sight.Holo, AimFov = 55, ReticleColor = new Color(1f, 0.8f, 0.15f),
                Flashlight = true, LightPos = new Vector3(0f, 0.095f, 0.415f),
                Blurb = "Full-auto shotgun: hold to fire 8 blasts of 7 pellets, with a flashlight.",
                Stats = new Dictionary<string, object> { { "onePressShoot", false }, { "bulletAmount", 7 }, { "damage", 0.4f }, { "currentAmmo", 56 }, { "timeBetweenFire", 0.22f } }
            },
            new GunDef
            {
                Id = "MG_Pulsar", Base = "HK_G11", Display = "pulsar",
                Sight = Sight.Holo, AimFov = 50, ReticleColor = new Color(1f, 0.55f, 0.15f),
                Blurb = "Full-auto energy rifle: steady, accurate stream of pulses.",
                Stats = new Dictionary<string, object> { { "onePressShoot", false }, { "damage", 0.8f }, { "currentAmmo", 45 }, { "timeBetweenFire", 0.09f }, { "maxSpread", 0.06f } }
            },
            new GunDef
            {
                Id = "MG_Doombringer", Base = "Kusma", Display = "doombringer",
                Flashlight = true, LightPos = new Vector3(0f, 0.075f, 0.615f),
                Blurb = "Heavy machine gun: 120 rounds of hard hits, but you move slower.",
                Stats = new Dictionary<string, object> { { "damage", 0.7f }, { "currentAmmo", 120 }, { "timeBetweenFire", 0.075f }, { "maxSpread", 0.25f }, { "movementFactor", 0.85f } }
            },
            new GunDef
            {
                Id = "MG_Stinger", Base = "GlaiveGun", Display = "stinger",
                Sight = Sight.Scope, AimFov = 38, ReticleColor = new Color(1f, 0.75f, 0.1f),
                Blurb = "2-round burst marksman rifle with a light scope.",
                Stats = new Dictionary<string, object> { { "burstGun", true }, { "bulletsAmount", 2 }, { "timeBetweenBullets", 0.07f }, { "onePressShoot", true }, { "damage", 1.4f }, { "currentAmmo", 24 }, { "timeBetweenFire", 0.32f }, { "maxSpread", 0.02f } }
            },
            // Specials on launcher and melee bases.
            new GunDef { Id = "MG_Mortar", Base = "RocketLauncher", Display = "mortar", Setup = Specials.Mortar,
                Blurb = "Lobs a slow, heavy shell in an arc: huge blast, 3 shots.",
                Stats = new Dictionary<string, object> { { "currentAmmo", 3 }, { "timeBetweenFire", 0.9f }, { "movementFactor", 0.9f } }
            },
            new GunDef { Id = "MG_Cleaver", Base = "Flamberge", Display = "plasma cleaver", Setup = Specials.Cleaver,
                Blurb = "Fast energy blade. Right-click for a dashing heavy slash.",
                Stats = new Dictionary<string, object> { { "movementFactor", 1.2f } }
            },
            new GunDef { Id = "MG_Gravhammer", Base = "BigFattyBro", Display = "gravity hammer",
                Setup = (t, w) => { Hammer.Apply(t, w); Specials.HammerSounds(t, w); },
                Blurb = "Every swing slams the ground and launches everyone in front of you.",
                Stats = new Dictionary<string, object> { }
            }
        };

        /// <summary>
        /// Linear search that returns null for an unknown id.
        /// </summary>
        public static GunDef ById(string id) => All.FirstOrDefault(g => g.Id == id);
    }
}
