/*
 * Turns copied weapons into special variants by editing their private fields through Harmony's
 * Traverse. Mortar clones the weapon's rocket and its hit effect, retunes the clone into a slower,
 * dropping shell with a bigger blast, and points the weapon at it. Cleaver speeds up a melee
 * weapon's swings, strengthens its second attack and attaches an alternate sound. All field access
 * goes through F and S, so a missing field reads as 0 or is logged and skipped rather than
 * throwing.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MoreGuns;

internal static class Specials
{
    // ----- small reflection helpers -----
    private static float F(Traverse t, string n)
        => t.Field(n).FieldExists() ? Convert.ToSingle(t.Field(n).GetValue()) : 0f;

    /// <summary>
    /// Converts the value to the field's declared type first, because reflection refuses to store,
    /// say, a boxed float into an int field.
    /// </summary>
    private static void S(Traverse t, string n, object v, string who)
    {
        var f = t.Field(n);
        if (!f.FieldExists())
        {
            Plugin.Log.LogWarning($"{who}: no field {n}");
            return;
        }

        f.SetValue(Convert.ChangeType(v, f.GetValueType()));
    }

    // Multiply a numeric field.
    private static void Mul(Traverse t, string n, float m, string who)
        => S(t, n, F(t, n) * m, who);

    // ===== mortar: instance copy of the launcher's rocket promoted to a shell =====
    // (never mutate the shared prefab - keep everything on clones)

    internal static void Mortar(GameObject g, Weapon w)
    {
        var root = Traverse.Create(w);
        // The launcher's current projectile; the weapon keeps firing it until _projectile is
        // replaced below.
        var baseRocket = root.Field("_projectile").GetValue<PredictedProjectile>();
        if (baseRocket == null)
        {
            Plugin.Log.LogError($"{g.name}: base launcher has no rocket");
            return;
        }

        var bt = Traverse.Create(baseRocket);
        Plugin.Dev($"{g.name} base rocket: speed={bt.Field("MOVE_RATE").GetValue()} physics={bt.Field("usePhysics").GetValue()} " +
            $"gravity={bt.Field("useGravity").GetValue()}/{bt.Field("gravity").GetValue()} radius={bt.Field("explosionRadius").GetValue()} dmg={bt.Field("damage").GetValue()} " +
            $"launchForce={root.Field("launchForce").GetValue()} kick={root.Field("playerKnockback").GetValue()}");

        // clone the rocket and its hit/blast vfx so the shell's blast is visibly big
        var shellGo = UnityEngine.Object.Instantiate(baseRocket.gameObject, g.transform.parent);
        shellGo.name = $"{g.name}_Shell";
        var shell = shellGo.GetComponent<PredictedProjectile>();
        var st = Traverse.Create(shell);
        var tag = g.name;

        // Setting a field that the clone lacks only logs a warning, so the shell keeps whatever
        // value it inherited.
        S(st, "usePhysics", false, tag);   // scripted flight
        S(st, "MOVE_RATE", 28f, tag);
        S(st, "useGravity", true, tag);    // drop as they fly
        S(st, "gravityStart", 0f, tag);    // gravity from the first metre
        S(st, "gravity", 12f, tag);
        // A missing field reads as 0 and is then rejected by S, so these multiply only existing
        // values, e.g. a radius of 3 becomes 6.
        Mul(st, "explosionRadius", 2f, tag);
        Mul(st, "maxStrength", 1.8f, tag);
        Mul(st, "minStrength", 1.8f, tag);
        Mul(st, "duration", 1.4f, tag);

        S(root, "playerKnockback", 0f, tag); // no recoil shove from shooting

        // Only this weapon instance now fires the clone, while other weapons still use the
        // original rocket.
        root.Field("_projectile").SetValue(shell);

        // The clone still references the original blast effect, so a scaled copy is made and
        // assigned only to the shell.
        var vfxField = st.Field("hitVfx");
        if (vfxField.FieldExists())
        {
            var baseVfx = vfxField.GetValue() as GameObject;
            if (baseVfx != null)
            {
                var bigVfx = UnityEngine.Object.Instantiate(baseVfx, g.transform.parent);
                bigVfx.name = $"{g.name}_Blast";
                // Scales uniformly from the original, e.g. a scale of (1,1,1) becomes
                // (1.8,1.8,1.8).
                bigVfx.transform.localScale = baseVfx.transform.localScale * 1.8f;
                vfxField.SetValue(bigVfx);
            }
        }

        Plugin.Dev($"{g.name} shell: speed={st.Field("MOVE_RATE").GetValue()} friction={bt.Field("friction").GetValue()} " +
            $"radius={st.Field("explosionRadius").GetValue()} gravity={st.Field("gravity").GetValue()}");
    }

    // ===== cleaver: faster swing, propulsive slam, custom sound =====

    internal static void Cleaver(GameObject g, Weapon w)
    {
        // Only MeleeWeapon exposes the attack timings and propulsion fields tuned below.
        if (w is not MeleeWeapon melee)
        {
            Plugin.Log.LogError($"{g.name}: cleaver base is not a melee weapon");
            return;
        }

        var t = Traverse.Create(melee);
        var tag = g.name;
        Plugin.Dev($"{tag} base melee: base={F(t, "timeBetweenBaseAttack")}s/{F(t, "baseAttackDamage")}dmg second={F(t, "timeBetweenSecondAttack")}s/{F(t, "secondAttackDamage")}dmg " +
            $"repulse={F(t, "repulseForce")} propulsion={t.Field("propulsion").GetValue()} {F(t, "basePropulsionAmount")}/{F(t, "secondPropulsionAmount")}");

        // faster swings + a harder slam
        Mul(t, "timeBetweenBaseAttack", 0.6f, tag);
        // Factors below 1 shorten timings, e.g. a 0.5 s swing interval times 0.6 becomes 0.3 s.
        Mul(t, "baseAttackDuration", 0.8f, tag);
        Mul(t, "firstAttackDelay", 0.6f, tag);
        Mul(t, "timeBetweenSecondAttack", 0.8f, tag);
        Mul(t, "secondAttackDamage", 1.25f, tag);

        // the slam launches: if the alt doesn't propel on its own, force a jump out of it
        if (F(t, "secondPropulsionAmount") <= 0f)
        {
            // Reached when the second propulsion is zero, negative or missing, since F returns 0
            // for an absent field.
            S(t, "propulsion", true, tag);
            S(t, "secondPropulsionAmount", 18f, tag);
        }

        // The alternate clip is applied only when one is found, otherwise the inherited sound
        // stays.
        var altClip = Sounds.Clip(g.name, w.fireClip, "_alt");
        if (altClip != null)
            S(t, "secondAttackClip", altClip, tag);
    }

    /// <summary>
    /// Gives a weapon the same alternate second-attack sound without changing any of its stats.
    /// </summary>
    internal static void HammerSounds(GameObject g, Weapon w)
    {
        var altClip = Sounds.Clip(g.name, w.fireClip, "_alt");
        if (altClip != null)
            Traverse.Create(w).Field("secondAttackClip").SetValue(altClip);
    }
}
