/*
 * Turns a stock melee weapon into a gravity hammer and adds an area slam to every swing. Apply
 * rewrites the weapon's private timing, damage and force fields through reflection and attaches a
 * GravityHammer component that holds the slam settings, while Patch hooks two MeleeWeapon methods.
 * When the owning client starts an attack, the postfix runs Slam, which collects enemy players
 * around a point ahead of the camera, damages each through HitServer with the weapon's damage
 * fields briefly overwritten, then bumps the survivors and spawns ground effects. The
 * GravityHammer component is the shared state, recording who the last slam hit and when, so the
 * HitServer prefix can drop that swing's ordinary hit on them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MoreGuns
{
    // Gravity hammer: a stock melee weapon with slower, heavier swings; every swing also slams all enemy
    // players in a radius ahead (wider and stronger on the second attack) and bumps the survivors away.
    internal static class Hammer
    {
        /// <summary>
        /// Looked up by name once; if the method is missing this is null and Slam skips the bump
        /// for every victim.
        /// </summary>
        private static readonly MethodInfo BumpServer =
            AccessTools.Method(typeof(MeleeWeapon), "BumpPlayerServer");
        /// <summary>
        /// If the method is missing this is null and Slam spawns no impact effects.
        /// </summary>
        private static readonly MethodInfo VfxServer =
            AccessTools.Method(typeof(MeleeWeapon), "SpawnVFXServer");

        internal static void Apply(GameObject g, Weapon w)
        {
            // Only MeleeWeapon bases are accepted; anything else is logged and left unchanged.
            if (!(w is MeleeWeapon mw)) { Plugin.Log.LogError($"{g.name}: gravity hammer base is not a melee weapon"); return; }
            var tr = Traverse.Create(mw);
            // Reads a private field as a float, returning 0 when the field doesn't exist.
            float F(string n) => tr.Field(n).FieldExists() ? Convert.ToSingle(tr.Field(n).GetValue()) : 0f;
            // Writes only fields that exist; a missing name is logged as a warning and skipped,
            // never thrown.
            void S(string n, object v) { if (tr.Field(n).FieldExists()) tr.Field(n).SetValue(v); else Plugin.Log.LogWarning($"{g.name}: no field {n}"); }
            // Logs the stock values before they are overwritten below.
            Plugin.Dev($"{g.name} base melee: between={F("timeBetweenBaseAttack")}/{F("timeBetweenSecondAttack")} " +
                       $"dur={F("baseAttackDuration")}/{F("secondAttackDuration")} delay={F("firstAttackDelay")}/{F("secondAttackDelay")} " +
                       $"dmg={F("baseAttackDamage")}/{F("secondAttackDamage")} repulse={F("repulseForce")} knockback={F("playerKnockback")} " +
                       $"prop={tr.Field("propulsion").GetValue()} {F("basePropulsionAmount")}/{F("secondPropulsionAmount")}");
            // Cooldowns grow by 60% and 50% but never drop below 1.2 s and 1.8 s; a 0.5 s base gap
            // becomes max(0.8, 1.2) = 1.2 s, while a 1 s gap becomes 1.6 s.
            S("timeBetweenBaseAttack", Mathf.Max(F("timeBetweenBaseAttack") * 1.6f, 1.2f));
            S("timeBetweenSecondAttack", Mathf.Max(F("timeBetweenSecondAttack") * 1.5f, 1.8f));
            // Durations are only raised to a floor, never shortened.
            S("baseAttackDuration", Mathf.Max(F("baseAttackDuration"), 0.25f));
            S("secondAttackDuration", Mathf.Max(F("secondAttackDuration"), 0.4f));
            S("baseAttackDamage", 100f);
            S("secondAttackDamage", 100f);
            S("repulseForce", 45f);
            S("playerKnockback", 25f);
            S("bounceHolder", true);
            // Mathf.Max keeps any larger existing value, whereas strength and duration below are
            // multiplied each time Apply runs.
            mw.hitsAmount = Mathf.Max(mw.hitsAmount, 3);
            w.ragdollEjectForce = Mathf.Max(w.ragdollEjectForce, 150f);
            w.strength *= 1.8f;
            w.duration = Mathf.Max(w.duration * 1.4f, 0.25f);
            // Reuses an existing GravityHammer, so a second Apply resets its settings rather than
            // adding another component.
            var m = g.GetComponent<GravityHammer>() ?? g.AddComponent<GravityHammer>();
            // With SecondMul 1.35 the second swing slams with radius 3.5 × 1.35 = 4.725 m and
            // force 60 × 1.35 = 81.
            m.Radius = 3.5f; m.Ahead = 1.5f; m.Force = 60f; m.Damage = 100f; m.SecondMul = 1.35f;
        }

        internal static void Patch(Harmony h)
        {
            // The TriggerAttack postfix starts the slam and the HitServer prefix filters the
            // regular hits that follow it.
            h.Patch(AccessTools.Method(typeof(MeleeWeapon), "TriggerAttack"),
                postfix: new HarmonyMethod(typeof(Hammer), nameof(TriggerAttack_Postfix)));
            h.Patch(AccessTools.Method(typeof(MeleeWeapon), "HitServer"),
                prefix: new HarmonyMethod(typeof(Hammer), nameof(HitServer_Prefix)));
        }

        /// <summary>
        /// Searches the weapon and its parents, so only weapons under an object carrying
        /// GravityHammer get hammer behaviour; a null weapon gives null.
        /// </summary>
        private static GravityHammer Marker(MeleeWeapon mw)
            => mw != null ? mw.GetComponentInParent<GravityHammer>() : null;

        // Players already hit by the slam take no further regular hit from this weapon for 1.2 s.
        private static bool HitServer_Prefix(MeleeWeapon __instance, PlayerHealth enemyHealth)
        {
            // Any exception lets the hit through, so a failure never blocks stock damage.
            try
            {
                var m = Marker(__instance);
                // Returning true runs the stock HitServer; the slam's own calls pass while InSlam
                // is set, and other weapons are never filtered.
                if (m == null || m.InSlam || enemyHealth == null) return true;
                // A player slammed at t = 10.0 and struck again at 10.9 is skipped, but at 11.3
                // the hit goes through.
                return !(Time.time - m.SlamTime < 1.2f && m.SlamHit.Contains(enemyHealth));
            }
            catch (Exception e) { Plugin.Log.LogError($"Hammer HitServer: {e}"); return true; }
        }

        private static void TriggerAttack_Postfix(MeleeWeapon __instance)
        {
            try
            {
                var m = Marker(__instance);
                // Only the client owning the weapon, and its player controller when present,
                // slams, so each swing is processed once; without a camera there is no aim point.
                if (m == null || !__instance.IsOwner || __instance.cam == null) return;
                if (__instance.playerController != null && !__instance.playerController.IsOwner) return;
                Slam(__instance, m);
            }
            catch (Exception e) { Plugin.Log.LogError($"Hammer slam: {e}"); }
        }

        private static void Slam(MeleeWeapon mw, GravityHammer m)
        {
            var tr = Traverse.Create(mw);
            // Read right after TriggerAttack; on the second swing both radius and force are
            // multiplied by SecondMul.
            bool second = tr.Field("secondAttackPlaying").GetValue<bool>();
            float radius = m.Radius * (second ? m.SecondMul : 1f);
            float force = m.Force * (second ? m.SecondMul : 1f);
            var cam = mw.cam;
            // The slam centre sits Ahead metres along the camera's view; self falls back to the
            // camera when there is no player controller.
            Vector3 center = cam.transform.position + cam.transform.forward * m.Ahead;
            Vector3 self = mw.playerController != null ? mw.playerController.transform.position : cam.transform.position;
            var own = mw.transform.root;
            // Cleared and timestamped even when nobody is hit, so the prefix's 1.2 s window always
            // counts from the latest swing.
            m.SlamHit.Clear();
            m.SlamTime = Time.time;
            var victims = new List<PlayerHealth>();
            // Scans every PlayerHealth in the scene; the checks below drop the attacker, dead or
            // hidden players and those without a player client.
            foreach (var ph in UnityEngine.Object.FindObjectsOfType<PlayerHealth>())
            {
                if (ph == null || !ph.isActiveAndEnabled || ph.transform.root == own || ph.gameObject == mw.rootObject) continue;
                if (ph.sync___get_value_isKilled() || ph.sync___get_value_health() <= 0f) continue;
                if (ph.graphics != null && !ph.graphics.activeInHierarchy) continue;
                var pv = ph.sync___get_value_playerValues();
                if (pv == null || pv.sync___get_value_playerClient() == null) continue;
                // in range if either the body centre (1 m up) or the player's own position is inside the radius
                if ((ph.transform.position + Vector3.up - center).sqrMagnitude > radius * radius
                    && (ph.transform.position - center).sqrMagnitude > radius * radius) continue;
                bool ff;
                // A check that throws counts as not friendly, so that player stays a target.
                try { ff = mw.FriendlyFireCheck(ph); } catch { ff = false; }
                if (ff) continue;
                victims.Add(ph);   // no line-of-sight check
            }
            if (victims.Count > 0)
            {
                // The stock values are saved so finally restores them even if a hit throws.
                var rep = tr.Field("repulseForce");
                var dmg = tr.Field("baseAttackDamage");
                var dmg2 = tr.Field("secondAttackDamage");
                float savedRep = rep.GetValue<float>(), savedDmg = dmg.GetValue<float>(), savedDmg2 = dmg2.GetValue<float>();
                // InSlam makes the HitServer prefix let these slam hits through.
                m.InSlam = true;
                try
                {
                    rep.SetValue(0f);            // no generic radial shove while our bursts fly
                    dmg.SetValue(m.Damage); dmg2.SetValue(m.Damage);   // slam damage for either swing
                    foreach (var ph in victims)
                    {
                        Vector3 hp = ph.transform.position + Vector3.up;
                        // Horizontal direction from attacker to victim; when they stand within 0.1
                        // m of each other, the camera's flattened forward is used instead.
                        Vector3 from = ph.transform.position - self; from.y = 0f;
                        if (from.sqrMagnitude < 0.01f) from = new Vector3(cam.transform.forward.x, 0f, cam.transform.forward.z);
                        // Adding twice up tilts the push steeply upward; a flat direction (1,0,0)
                        // becomes (1,2,0), about 63° above horizontal.
                        Vector3 hit = from.normalized + Vector3.up * 2f;
                        // Added before the hit, so later ordinary hits on this player within the
                        // window are dropped.
                        m.SlamHit.Add(ph);
                        bool dazed = true;
                        // The hit lands 1 m above the victim's feet, with its normal opposite to
                        // the push direction.
                        mw.HitServer(ph, hp, -hit.normalized, "Body");
                        // Only players still alive after the hit are bumped; if reading their
                        // state throws, dazed stays true and the bump still goes ahead.
                        try { dazed = !ph.sync___get_value_isKilled() && ph.sync___get_value_health() > 0f; } catch { }
                        if (dazed && BumpServer != null)
                            BumpServer.Invoke(mw, new object[] { hit, force, ph });
                    }
                }
                finally
                {
                    // Restores the stock values and clears InSlam so ordinary swings use unchanged
                    // damage and repulse.
                    rep.SetValue(savedRep); dmg.SetValue(savedDmg); dmg2.SetValue(savedDmg2);
                    m.InSlam = false;
                }
            }
            // three impact effects in a row across the ground ahead
            try
            {
                if (VfxServer != null && mw.genericImpact != null)
                {
                    // The flattened camera forward sets the row direction; looking straight up or
                    // down falls back to the weapon's forward.
                    var fw = new Vector3(cam.transform.forward.x, 0f, cam.transform.forward.z);
                    if (fw.sqrMagnitude < 0.01f) fw = mw.transform.forward;
                    fw.Normalize();
                    // Effects sit 5 cm above the attacker's foot height under the slam centre, and
                    // rt is the horizontal right vector, giving three points 0.8 m apart.
                    var pos = new Vector3(center.x, self.y + 0.05f, center.z);
                    var rt = Vector3.Cross(Vector3.up, fw);
                    foreach (var vp in new[] { pos, pos + rt * 0.8f, pos - rt * 0.8f })
                        VfxServer.Invoke(mw, new object[] { 0, vp, Vector3.up, "Footsteps/Concrete/Default", null });
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Hammer vfx: {e.Message}"); }
            // Counts everyone hit by the slam, including those it killed.
            if (victims.Count > 0) Plugin.Log.LogInfo($"Gravity hammer slam hit {victims.Count} player(s)");
        }
    }
}
