/*
 * Jobs 11, 12 and 13: the gravity hammer's slam, the mortar's shell and the plasma cleaver.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MoreGuns.Tests;

/// <summary>
/// Tests the three special weapons: the gravity hammer's slam, the mortar's shell and the plasma
/// cleaver. Player spawns players at positions offset by 100 on x, sets their health to 150 and
/// records them in scene, and Dispose destroys everything recorded there. xUnit builds a new
/// instance for each test and disposes it afterwards, so each test starts with an empty scene list.
/// Impacts counts live "Impact(Clone)" particle systems, so a test can read how many effects a
/// swing created.
/// </summary>
[Collection("host")]
public sealed class SpecialsTests : System.IDisposable
{
    readonly Host host;
    readonly List<GameObject> scene = new List<GameObject>();

    public SpecialsTests(Host host) { this.host = host; }

    public void Dispose()
    {
        foreach (var go in scene) Object.Destroy(go);
    }

    PlayerHealth Player(string name, float x, float z, int team, bool local = false)
    {
        var p = Game.SpawnPlayer(name, new Vector3(100f + x, 0f, z), team, local);
        p.health = 150f;
        scene.Add(p.gameObject);
        return p;
    }

    /// <summary>
    /// Counts every active ParticleSystem named "Impact(Clone)". Tests take a count before a swing
    /// and compare it after, because effects from earlier tests may still exist.
    /// </summary>
    static int Impacts() => Object.FindObjectsOfType<ParticleSystem>().Count(p => p.name == "Impact(Clone)");

    [Fact]
    public void EverySwingOfTheHammerSlamsTheEnemiesAheadAndSparesTheRest()
    {
        var template = Guns.ById("MG_Gravhammer").Template.GetComponent<MeleeWeapon>();
        Assert.Equal((1.2f, 1.8f, 0.25f, 0.4f), (template.timeBetweenBaseAttack, template.timeBetweenSecondAttack, template.baseAttackDuration, template.secondAttackDuration));
        Assert.Equal((100f, 100f, 45f, 25f, true, 3), (template.baseAttackDamage, template.secondAttackDamage, template.repulseForce, template.playerKnockback, template.bounceHolder, template.hitsAmount));
        Assert.Equal((150f, 1.8f), (template.ragdollEjectForce, template.strength));
        Assert.NotNull(template.GetComponent<GravityHammer>());
        // The stock BigFattyBro does 1 base damage, so the 100 checked above comes from the
        // gravity hammer's own setup.
        Assert.Equal(1f, GamePrefabs.Weapon("BigFattyBro").GetComponent<MeleeWeapon>().baseAttackDamage);

        var you = Player("you", 0f, 0f, 1, true);
        // Both enemies stand within 1 unit sideways and 3 units ahead of the local player at the
        // origin, inside the base slam's reach.
        var front = new[] { Player("front", 0f, 2f, 2), Player("front right", 1f, 3f, 2) };
        // Each of these is left out of the slam for a different reason: the wielder, a teammate,
        // an enemy 4 units behind, one 5.5 units ahead, and one whose graphics are hidden.
        var spared = new[] { you, Player("teammate", 1.5f, 0.5f, 1), Player("behind", 0f, -4f, 2), Player("far", 0f, 5.5f, 2), Player("hidden", 0f, 1f, 2) };
        var dead = Player("dead", -0.5f, 2f, 2);
        dead.health = 0f;
        dead.isKilled = true;
        spared[4].graphics.SetActive(false);
        // Positions are recorded so the test can prove that the slam moved none of the spared or
        // dead players.
        var places = spared.Append(dead).Select(p => p.transform.position).ToList();
        var hammer = Game.Give(you, template.gameObject).GetComponent<MeleeWeapon>();
        scene.Add(hammer.gameObject);
        int impacts = Impacts();

        var log = host.LogOf(() => hammer.TriggerAttack(false));

        Assert.Contains("Gravity hammer slam hit 2 player(s)", log);
        foreach (var p in front)
        {
            // 100 damage takes each front player from 150 to 50, and the slam must also lift them
            // and push them farther ahead.
            Assert.Equal(50f, p.health);
            Assert.True(p.transform.position.y > 0.5f && p.transform.position.z > 2f, p.name + " not bumped away");
        }
        Assert.All(spared, p => Assert.Equal(150f, p.health));
        Assert.Equal(0f, dead.health);
        Assert.Equal(places, spared.Append(dead).Select(p => p.transform.position));
        // The slam on two players leaves three more Impact effects than there were before the
        // swing.
        Assert.Equal(impacts + 3, Impacts());
        // The weapon's repulseForce and base damage are back at their template values after the
        // slam.
        Assert.Equal((45f, 100f), (hammer.repulseForce, hammer.baseAttackDamage));
    }

    [Fact]
    public void TheSecondAttackReachesFartherAndRepeatHitsOnSlammedPlayersDropFor1Point2Seconds()
    {
        var you = Player("you", 0f, 0f, 1, true);
        var front = Player("front", 0f, 2f, 2);
        var far = Player("far", 0f, 5.5f, 2);
        var behind = Player("behind", 0f, -4f, 2);
        var hammer = Game.Give(you, Guns.ById("MG_Gravhammer").Template).GetComponent<MeleeWeapon>();
        scene.Add(hammer.gameObject);

        // The second attack hits the enemy 5.5 units away, which the base swing in the previous
        // test spared, and still skips the player behind.
        hammer.TriggerAttack(true);
        Assert.Equal((50f, 50f, 150f), (front.health, far.health, behind.health));

        Engine.RunFor(0.6f);
        // 0.6 s after the slam, a hit on the slammed front player leaves it at 50 health, while
        // the unslammed player behind takes the full 100.
        hammer.HitServer(front, Vector3.zero, Vector3.up, "Body");
        hammer.HitServer(behind, Vector3.zero, Vector3.up, "Body");
        Assert.Equal((50f, 50f), (front.health, behind.health));

        Engine.RunFor(0.7f);
        // At 1.3 s the 1.2 s window has passed, so the same hit does its full 100 and kills a
        // player on 50.
        hammer.HitServer(front, Vector3.zero, Vector3.up, "Body");
        Assert.True(front.isKilled);

        // a slam by a swing that is not its owner's does nothing
        hammer.IsOwner = false;
        hammer.TriggerAttack(false);
        Assert.Equal(50f, far.health);
    }

    [Fact]
    public void TheMortarFiresACloneOfTheRocketAsASlowDroppingShellWithABiggerBlast()
    {
        // The stock rocket is kept so the test can show that building the mortar changed a copy
        // and not the shared projectile.
        var stock = GamePrefabs.Weapon("RocketLauncher").GetComponent<DualLauncher>()._projectile;
        var mortar = Guns.ById("MG_Mortar").Template.GetComponent<DualLauncher>();
        var shell = mortar._projectile;
        Assert.NotSame(stock, shell);
        Assert.Equal("MG_Mortar_Shell", shell.name);
        // The shell moves at 28 without physics and drops under its own gravity of 12, which
        // starts at 0.
        Assert.Equal((28f, false, true, 0f, 12f), (shell.MOVE_RATE, shell.usePhysics, shell.useGravity, shell.gravityStart, shell.gravity));
        Assert.Equal((6f, 36f, 9f), (shell.explosionRadius, shell.maxStrength, shell.minStrength));
        Assert.NotSame(stock.hitVfx, shell.hitVfx);
        Assert.Equal(Vector3.one * 1.8f, shell.hitVfx.transform.localScale);
        Assert.Equal((0f, 3), (mortar.playerKnockback, mortar.currentAmmo));

        // The stock rocket must keep its speed, physics, 3-unit radius and unscaled hit effect.
        Assert.Equal((40f, true, 3f), (stock.MOVE_RATE, stock.usePhysics, stock.explosionRadius));
        Assert.Equal(Vector3.one, stock.hitVfx.transform.localScale);
        var spawned = Object.Instantiate(Guns.ById("MG_Mortar").Template);
        scene.Add(spawned);
        // A spawned mortar points at the same shell object as its template, so the shell is not
        // cloned again for each copy.
        Assert.Same(shell, spawned.GetComponent<DualLauncher>()._projectile);
    }

    [Fact]
    public void TheCleaverSwingsFasterAndItsSecondAttackHitsHarderAndPropels()
    {
        var stock = GamePrefabs.Weapon("Flamberge").GetComponent<MeleeWeapon>();
        var cleaver = Guns.ById("MG_Cleaver").Template.GetComponent<MeleeWeapon>();
        // Near compares within 1e-5 because values such as 0.06 may not come back bit for bit.
        Assert.Equal((0.3f, 0.16f, 0.06f, 0.8f), (cleaver.timeBetweenBaseAttack, cleaver.baseAttackDuration, cleaver.firstAttackDelay, cleaver.timeBetweenSecondAttack), new Near());
        Assert.Equal((2.5f, true, 18f, 1.2f), (cleaver.secondAttackDamage, cleaver.propulsion, cleaver.secondPropulsionAmount, cleaver.movementFactor));
        Assert.Equal((0.5f, false), (stock.timeBetweenBaseAttack, stock.propulsion));

        var you = Player("you", 0f, 0f, 1, true);
        var enemy = Player("enemy", 0f, 1f, 2);
        var held = Game.Give(you, cleaver.gameObject).GetComponent<MeleeWeapon>();
        scene.Add(held.gameObject);
        held.TriggerAttack(true);
        held.HitServer(enemy, enemy.transform.position, Vector3.back, "Body");
        // The second attack's 2.5 damage takes the enemy from 150 to 147.5.
        Assert.Equal(147.5f, enemy.health);
        // The second attack's propulsion of 18 moves the wielder 18 × 0.02 = 0.36 units along z
        // and leaves the other axes as they were.
        Assert.Equal(new Vector3(100f, 0f, 18f * 0.02f), you.transform.position);

        // a base that propels on its own keeps its own push
        var propelling = Object.Instantiate(stock.gameObject);
        scene.Add(propelling);
        propelling.GetComponent<MeleeWeapon>().secondPropulsionAmount = 5f;
        // The base copy has a second-attack push of 5, and after Cleaver runs on it, it still
        // shows 5 with propulsion off.
        Specials.Cleaver(propelling, propelling.GetComponent<MeleeWeapon>());
        Assert.Equal((false, 5f), (propelling.GetComponent<MeleeWeapon>().propulsion, propelling.GetComponent<MeleeWeapon>().secondPropulsionAmount));
    }

    /// <summary>
    /// Equality with a tolerance for the four-float tuples compared above.
    /// </summary>
    sealed class Near : IEqualityComparer<(float, float, float, float)>
    {
        public bool Equals((float, float, float, float) a, (float, float, float, float) b) =>
            new[] { a.Item1 - b.Item1, a.Item2 - b.Item2, a.Item3 - b.Item3, a.Item4 - b.Item4 }.All(d => System.Math.Abs(d) < 1e-5f);
        /// <summary>
        /// A constant hash puts every tuple in one bucket, so Equals with its tolerance alone
        /// decides the match.
        /// </summary>
        public int GetHashCode((float, float, float, float) a) => 0;
    }
}
