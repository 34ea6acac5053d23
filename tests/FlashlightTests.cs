/*
 * Job 10: a gun's flashlight follows who holds it and the flashlight key. How the key is read from
 * the settings is tried on fresh copies of the plug-in and the stand-ins in a load context of their
 * own, since the shared host has loaded the plug-in already.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Xunit;

namespace MoreGuns.Tests;

[Collection("host")]
public class FlashlightTests
{
    readonly Host host;

    public FlashlightTests(Host host) { this.host = host; }

    /// <summary>
    /// The frame after the press is when the plug-in gets the chance to see the key.
    /// </summary>
    static void Press()
    {
        Keyboard.current.Press(Key.F);
        Engine.RunFrames(1);
    }

    [Fact]
    public void TheLampIsLitForItsHolderAndTheKeySwitchesItForYouAlone()
    {
        var you = Game.SpawnPlayer("you", new Vector3(50f, 0f, 50f), 1, true);
        var enemy = Game.SpawnPlayer("enemy", new Vector3(60f, 0f, 50f), 2, false);
        var typing = new GameObject("chat field");
        // A copy of a template that nobody holds stands in for a gun lying on the ground. Its lamp
        // must stay off.
        var onGround = UnityEngine.Object.Instantiate(Guns.ById("MG_BulletHose").Template);
        try
        {
            var yours = Game.Give(you, Guns.ById("MG_Viper").Template);
            var lamp = yours.GetComponentInChildren<Light>(true);
            var lens = lamp.transform.parent.Find("MG_FlashLens");
            var dropped = onGround.GetComponentInChildren<Light>(true);
            // One frame lets the lamps take their holders' state before any check.
            Engine.RunFrames(1);
            Assert.Equal((LightType.Spot, true, true), (lamp.type, lamp.enabled, lens.gameObject.activeSelf));
            // The lamp sits at the gun's LightPos, taken in the gun's local space, to within 1e-4.
            Assert.True((yours.transform.TransformPoint(Guns.ById("MG_Viper").LightPos) - lamp.transform.position).magnitude < 1e-4f);
            Assert.False(dropped.enabled);

            Press();
            // The first press turns off both the light and the lens object beside it.
            Assert.Equal((false, false), (lamp.enabled, lens.gameObject.activeSelf));

            // While a UI object is selected, as when typing into chat, F must not switch the lamp,
            // so it stays off.
            EventSystem.current.SetSelectedGameObject(typing);
            Press();
            Assert.False(lamp.enabled);
            EventSystem.current.SetSelectedGameObject(null);

            // The enemy's lamp is lit even though yours is off: the key only switches the lamp in
            // your hands.
            var theirs = Game.Give(enemy, Guns.ById("MG_SlugGun").Template).GetComponentInChildren<Light>(true);
            Engine.RunFrames(1);
            Assert.True(theirs.enabled);

            Press();
            Assert.True(lamp.enabled);
            Assert.Null(Guns.ById("MG_HandCannon").Template.GetComponentInChildren<Light>(true));
        }
        finally
        {
            // LocalOff is static, so it is reset here to let later tests start with lamps lit.
            GunLight.LocalOff = false;
            foreach (var go in new[] { you.gameObject, enemy.gameObject, typing, onGround }) UnityEngine.Object.Destroy(go);
        }
    }

    sealed class FreshLoad : AssemblyLoadContext
    {
        /// <summary>
        /// Only these two assemblies are loaded again from the test output. Returning null leaves
        /// every other name to the default context, so xUnit and the runtime stay shared. The fresh
        /// types differ from the host's, so the test reaches them only through reflection.
        /// </summary>
        protected override Assembly Load(AssemblyName name) => name.Name is "Stubs" or "MoreGuns"
            ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
    }

    [Theory]
    [InlineData("Nonsense", true)]
    [InlineData("None", false)]
    public void AnUnknownKeyMeansFAndNoneTurnsTheKeyOff(string setting, bool toggles)
    {
        // The folder lies under host.Dir, so the host removes it along with everything else.
        var dir = Path.Combine(host.Dir, "key-" + setting);
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", Plugin.Guid + ".cfg"), $"[Looks]\nFlashlightKey = {setting}\n");
        var cwd = Directory.GetCurrentDirectory();
        // The fresh plug-in has to find this settings file, so the working directory points at dir
        // during the load and is restored in finally.
        Directory.SetCurrentDirectory(dir);
        try
        {
            var fresh = new FreshLoad();
            var stubs = fresh.LoadFromAssemblyName(new AssemblyName("Stubs"));
            var plugin = fresh.LoadFromAssemblyName(new AssemblyName("MoreGuns"));
            var loader = Activator.CreateInstance(stubs.GetType("UnityEngine.GameObject"), "BepInEx_Manager");
            loader.GetType().GetMethod("AddComponent", new[] { typeof(Type) }).Invoke(loader, new object[] { plugin.GetType("MoreGuns.Plugin") });
            var keyboard = stubs.GetType("UnityEngine.InputSystem.Keyboard");
            // Keyboard.current here is the fresh copy's static, so the shared host never sees this
            // press.
            keyboard.GetMethod("Press").Invoke(keyboard.GetProperty("current").GetValue(null), new[] { Enum.Parse(stubs.GetType("UnityEngine.InputSystem.Key"), "F") });
            stubs.GetType("UnityEngine.Engine").GetMethod("RunFrames").Invoke(null, new object[] { 1 });
            // An unreadable key falls back to F, so one press sets LocalOff. None leaves the key
            // unbound, so LocalOff stays false.
            Assert.Equal(toggles, (bool)plugin.GetType("MoreGuns.GunLight").GetField("LocalOff").GetValue(null));
        }
        finally { Directory.SetCurrentDirectory(cwd); }
    }
}
