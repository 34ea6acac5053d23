/*
 * Binds the settings and patches game methods with Harmony. The first time the game fills its
 * weapon list, each gun definition's base weapon is cloned into a hidden persistent holder. The
 * clone then gets its setup, stat fields, parts, skin, sound, glow, sight and flashlight, and is
 * added to FishNet's spawnable prefab list. Update checks every half second that this registration
 * survived a reset and handles the flashlight key. The ItemSpawner prefix may swap a spawner's
 * item for a clone, and the finalizer always puts the original back.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FishNet;
using FishNet.Managing.Object;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MoreGuns;

/// <summary>Builds the new guns by copying and tweaking existing weapons. Their network prefabs must stay registered on the NetworkManager so they can spawn.</summary>
[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
	/// <summary>
	/// Also names the Harmony instance that owns every patch.
	/// </summary>
	public const string Guid = "moreguns.straftat";
	public const string Name = "MoreGuns";
	public const string Version = "0.3.0";

	/// <summary>
	/// Set first in Awake; all other members log through it.
	/// </summary>
	internal static ManualLogSource Log;

	internal static ConfigEntry<int> ReplaceChance;
	internal static ConfigEntry<bool> InRandomizer, OnlyNewGuns;
	internal static ConfigEntry<bool> UniqueSkins, UniqueSounds, UniqueModels, ExportFiles;
	internal static ConfigEntry<string> FlashlightKey;

	/// <summary>
	/// Count of built-in network prefabs, taken before the first clone is added. At -1,
	/// EnsureRegistered does nothing.
	/// </summary>
	static int baseCount = -1;
	/// <summary>
	/// Registered clones, in order; all of them are added again after a reset.
	/// </summary>
	static readonly List<NetworkObject> ours = new();
	/// <summary>
	/// Milliseconds per build stage, summed over all guns and printed in one line.
	/// </summary>
	static readonly Dictionary<string, long> stageMs = new();
	/// <summary>
	/// Parsed in Awake. "None" parses to Key.None, which turns the toggle off at the check in
	/// Update.
	/// </summary>
	static Key flashKey = Key.F;

	/// <summary>
	/// Starts timing when created. Dispose adds the elapsed time to its stage, so a using block
	/// counts that stage even when it throws.
	/// </summary>
	sealed class StageTimer : System.IDisposable
	{
		readonly string key;
		readonly Stopwatch sw = Stopwatch.StartNew();
		public StageTimer(string k) { key = k; }
		public void Dispose()
		{
			// t stays 0 for a stage seen for the first time.
			stageMs.TryGetValue(key, out var t);
			stageMs[key] = t + sw.ElapsedMilliseconds;
		}
	}
	/// <summary>
	/// Set before any work, so the build never runs twice, even after a failed attempt.
	/// </summary>
	static bool built;
	/// <summary>
	/// Uses unscaled time, so the check keeps running while timeScale is 0.
	/// </summary>
	static float nextCheck;
	static bool warnedMismatch;
	/// <summary>
	/// Inactive and kept across scene loads, so clones under it stay inactive templates.
	/// </summary>
	static GameObject holder;

	void Update()
	{
		if (Time.unscaledTime >= nextCheck)
		{
			// The next check is scheduled first, so a throwing check still waits half a second.
			nextCheck = Time.unscaledTime + 0.5f;
			try { EnsureRegistered(); }
			catch (System.Exception e) { Log.LogError("Re-register: " + e.Message); }
		}
		// flashlight toggle (client): only while not typing in a text field
		try
		{
			var kb = Keyboard.current;
			if (kb == null || flashKey == Key.None) return;
			// With no EventSystem or nothing selected, the GameObject converts to false, so the
			// toggle fires.
			if (kb[flashKey].wasPressedThisFrame && !UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject)
				GunLight.LocalOff = !GunLight.LocalOff;
		}
		catch { }
	}

	/// <summary>Writes a generated asset out for inspection / editing.</summary>
	internal static void Export(string file, byte[] data)
	{
		try
		{
			// Creating an existing directory does nothing; any failure is only logged as a
			// warning.
			var d = Path.Combine(Paths.ConfigPath, Name, "export");
			Directory.CreateDirectory(d);
			File.WriteAllBytes(Path.Combine(d, file), data);
		}
		catch (System.Exception e) { Log.LogWarning("Export " + file + ": " + e.Message); }
	}

	void Awake()
	{
		Log = Logger;
		ReplaceChance = Config.Bind("General", "ReplaceChance", 25, new ConfigDescription(
			"Host only: percent chance that a normal gun spawn on a map becomes one of the MoreGuns guns. 0 = only via the random-weapons menu.",
			new AcceptableValueRange<int>(0, 100)));
		InRandomizer = Config.Bind("General", "AddToRandomWeapons", true,
			"Host only: list the new guns in the game's random-weapons menu (each can be toggled there too).");
		OnlyNewGuns = Config.Bind("Debug", "OnlyNewGuns", false,
			"Host only, for testing: every weapon spawn on the map (guns, melee, launchers, mines) becomes one of the new guns.");
		UniqueSkins = Config.Bind("Looks", "UniqueSkins", true,
			"Your game only: give each new gun its own paint job (gold, camo, neon...). Off = they look like the gun they were copied from.");
		UniqueModels = Config.Bind("Looks", "UniqueModels", true,
			"Your game only: add each new gun's own parts (scopes, rails, coils, drums...). Off = the plain model of the gun it was copied from.");
		UniqueSounds = Config.Bind("Looks", "UniqueSounds", true,
			"Your game only: give each new gun its own gunshot sound. Put a wav at BepInEx/config/MoreGuns/sounds/<gun id>.wav to use your own.");
		ExportFiles = Config.Bind("Debug", "ExportFiles", false,
			"Save the generated gun textures and sounds to BepInEx/config/MoreGuns/export (to look at or edit).");
		FlashlightKey = Config.Bind("Looks", "FlashlightKey", "F",
			"Key that switches your gun flashlight off and on (guns that have one). Only you see the change; for everyone else it stays on. Use a key name like F, L, T, or None.");
		// Case-insensitive; an unknown name falls back to F.
		if (!System.Enum.TryParse<Key>(FlashlightKey.Value, true, out flashKey))
			flashKey = Key.F;
		// One switch per gun under Guns, keyed by Id. It is read when building and on every spawn.
		foreach (var g in Guns.All)
			g.Enabled = Config.Bind("Guns", g.Id, true, $"Host only: let the {g.Display} spawn. {g.Blurb}");

		// runs after the game has filled AllWeapons and registered the built-in network prefabs
		var h = new Harmony(Guid);
		h.Patch(AccessTools.Method(typeof(SpawnerManager), nameof(SpawnerManager.PopulateAllWeapons)),
			postfix: new HarmonyMethod(typeof(Plugin), nameof(PopulateAllWeapons_Postfix)));
		// The finalizer runs even if Spawn throws, so the swapped item is always restored.
		h.Patch(AccessTools.Method(typeof(ItemSpawner), nameof(ItemSpawner.Spawn)),
			prefix: new HarmonyMethod(typeof(Plugin), nameof(ItemSpawnerSpawn_Prefix)),
			finalizer: new HarmonyMethod(typeof(Plugin), nameof(ItemSpawnerSpawn_Finalizer)));
		Hammer.Patch(h);
		h.Patch(AccessTools.Method(typeof(WeaponRandomizationMenu), nameof(WeaponRandomizationMenu.PopulateMenu)),
			postfix: new HarmonyMethod(typeof(Plugin), nameof(RandomMenu_Postfix)));
		h.Patch(AccessTools.Method(typeof(Settings), nameof(Settings.GetArsenalWeapons)),
			postfix: new HarmonyMethod(typeof(Plugin), nameof(Arsenal_Postfix)));
		Log.LogInfo($"MoreGuns {Version} loaded: {Guns.All.Count} guns");
	}

	/// <summary>When Export files is on, say it in the log too, so a player can see the generator ran.</summary>
	internal static void Dev(string msg) { if (ExportFiles != null && ExportFiles.Value) Log.LogInfo(msg); }

	/// <summary>
	/// Wraps the timer so a stage reads as using (Stage("name")).
	/// </summary>
	static StageTimer Stage(string key) => new StageTimer(key);

	/// <summary>Registers the new guns again if the network prefab list was reset to its built-in size.</summary>
	internal static void EnsureRegistered()
	{
		// Nothing to check before anything has been registered.
		if (baseCount < 0 || ours.Count == 0) return;
		var net = InstanceFinder.NetworkManager;
		if (net == null || net.SpawnablePrefabs == null) return;
		PrefabObjects list = net.SpawnablePrefabs;
		var count = list.GetObjectCount();
		// With 120 built-ins and 8 guns, a count of 128 or more means ours are still listed.
		if (count >= baseCount + ours.Count) return;
		// Exactly the built-in count means the list was reset: all clones are re-added and the
		// list is flagged to stay loaded again.
		if (count == baseCount)
		{
			list.hideFlags |= HideFlags.DontUnloadUnusedAsset;
			foreach (var o in ours) list.AddObject(o, false);
			Log.LogWarning($"Network prefab list was reset ({count} items); new guns registered again, now {list.GetObjectCount()}");
			return;
		}
		// Any other count, such as 124, can't be matched to our entries, so nothing is added and
		// the error is logged once.
		if (!warnedMismatch)
		{
			warnedMismatch = true;
			Log.LogError($"Network prefab list has {count} items, expected {baseCount} or {baseCount + ours.Count}: new guns may not spawn");
		}
	}

	static void PopulateAllWeapons_Postfix()
	{
		if (built || SpawnerManager.AllWeapons == null) return;
		built = true;
		try
		{
			var net = InstanceFinder.NetworkManager;
			if (net == null) { Log.LogError("No NetworkManager yet: new guns not registered"); return; }
			holder = new GameObject("MoreGuns Templates");
			holder.SetActive(false);
			Object.DontDestroyOnLoad(holder);
			if (ExportFiles.Value) { try { DevTools.DumpParts(); } catch (System.Exception e) { Log.LogWarning("Parts: " + e); } }
			var made = new List<GameObject>();
			var sw = Stopwatch.StartNew();
			foreach (var g in Guns.All)
			{
				// A gun whose base is missing gets no Template, so the spawn pools, which require
				// one, never pick it.
				if (!SpawnerManager.NameToWeaponDict.TryGetValue(g.Base, out var src))
				{
					Log.LogError($"{g.Display}: base weapon '{g.Base}' not found, skipped");
					continue;
				}
				GameObject go;
				// A clone made under the inactive holder stays inactive.
				using (Stage("copy")) go = Object.Instantiate(src, holder.transform);
				go.name = g.Id;
				var item = go.GetComponent<ItemBehaviour>();
				if (item != null) item.weaponName = g.Display;
				// includeInactive is needed because the clone is inactive.
				var weapon = go.GetComponentInChildren<Weapon>(true);
				var tr = Traverse.Create(weapon);
				// Setup runs before Stats, so a Stats entry overrides any value Setup wrote to the
				// same field.
				if (g.Setup != null)
				{
					try { using (Stage("setup")) g.Setup(go, weapon); }
					catch (System.Exception e) { Log.LogError($"{g.Display} setup: {e}"); }
				}
				// Stats sets Weapon fields by name through reflection. Convert.ChangeType turns a
				// value into the field's type, for example int 3 into 3f for a float field. A
				// missing field is only warned about.
				foreach (var kv in g.Stats)
				{
					var f = tr.Field(kv.Key);
					if (!f.FieldExists()) { Log.LogWarning($"{g.Display}: no field {kv.Key}"); continue; }
					f.SetValue(System.Convert.ChangeType(kv.Value, f.GetValueType()));
				}
				// Parts come before the skin, and glow after it. Each stage has its own try, so
				// one failure still leaves a registered gun.
				if (UniqueModels.Value)
				{
					try { using (Stage("parts")) Models.AddPainted(g, go); }
					catch (System.Exception e) { Log.LogError($"{g.Display} model: {e}"); }
				}
				if (UniqueSkins.Value) { try { using (Stage("skins")) Skins.Apply(g, go); } catch (System.Exception e) { Log.LogError($"{g.Display} skin: {e}"); } }
				if (UniqueSounds.Value) { try { using (Stage("sounds")) Sounds.Apply(g, weapon); } catch (System.Exception e) { Log.LogError($"{g.Display} sound: {e}"); } }
				if (UniqueModels.Value) { try { using (Stage("glow")) Models.AddGlow(g, go); } catch (System.Exception e) { Log.LogError($"{g.Display} model glow: {e}"); } }
				try { using (Stage("sights")) Sights.Apply(g, go); } catch (System.Exception e) { Log.LogError($"{g.Display} sight: {e}"); }
				// The flashlight is added whatever UniqueModels says, but only when Models.Holder
				// returns something.
				try { var pr = Models.Holder(go); if (pr != null) GunLight.Add(g, go, pr); }
				catch (System.Exception e) { Log.LogError($"{g.Display} flashlight: {e}"); }
				if (ExportFiles.Value) DevTools.Preview(g.Id, go);
				var netObj = go.GetComponent<NetworkObject>();
				// Taken once, just before the first AddObject, so it counts only the built-in
				// prefabs.
				if (baseCount < 0)
				{
					baseCount = net.SpawnablePrefabs.GetObjectCount();
					net.SpawnablePrefabs.hideFlags |= HideFlags.DontUnloadUnusedAsset;
				}
				using (Stage("register")) net.SpawnablePrefabs.AddObject(netObj, false);
				ours.Add(netObj);
				// Template is set only after registration, and spawn pools select on it.
				g.Template = go;
				made.Add(go);
				Log.LogInfo($"Gun ready: {g.Display} (from {g.Base}, network id {netObj.PrefabId})");
			}
			Log.LogInfo($"Built {made.Count} guns in {sw.ElapsedMilliseconds} ms ({string.Join(", ", stageMs.Select(kv => $"{kv.Key} {kv.Value} ms"))})");
			// Only enabled guns are appended. With 40 weapons and 3 enabled guns, they get indices
			// 40 to 42 in NameToIndexDict.
			if (InRandomizer.Value && made.Count > 0)
			{
				var i0 = SpawnerManager.AllWeapons.Length;
				SpawnerManager.AllWeapons = SpawnerManager.AllWeapons.Concat(
					made.Where(a => Guns.ById(a.name).Enabled.Value)).ToArray();
				for (var i = i0; i < SpawnerManager.AllWeapons.Length; i++)
				{
					var g = SpawnerManager.AllWeapons[i];
					SpawnerManager.NameToWeaponDict[g.name] = g;
					SpawnerManager.NameToIndexDict[g.name] = i;
				}
			}
			else foreach (var g in made) SpawnerManager.NameToWeaponDict[g.name] = g;
		}
		catch (System.Exception e) { Log.LogError("Building guns failed: " + e); }
	}

	static void RandomMenu_Postfix()
	{
		// Only counts weaponInfo keys starting with MG_ for the log; the menu itself is unchanged.
		var mine = SpawnerManager.weaponInfo.Keys.Count(k => k.StartsWith("MG_"));
		Log.LogInfo($"Random-weapons menu: {SpawnerManager.weaponInfo.Count} weapons, {mine} of them MoreGuns");
	}

	static void Arsenal_Postfix(ref string[] __result)
	{
		// Names are trimmed and lowercased on this side only, so an arsenal entry is dropped only
		// if it is already in that form.
		var names = new HashSet<string>(Guns.All.Select(g => g.Display.Trim().ToLowerInvariant()));
		__result = __result.Where(n => !names.Contains(n)).ToArray();
	}

	/// <summary>
	/// Unseeded, so picks differ from run to run.
	/// </summary>
	static readonly System.Random rng = new System.Random();

	/// <summary>Replaces some spawners before the game instantiates them. Host only, so every client spawns the same thing: spawning is server-side and clients learn what spawned through one network message.</summary>
	static void ItemSpawnerSpawn_Prefix(ItemSpawner __instance, out GameObject __state)
	{
		// A null state tells the finalizer that nothing was swapped.
		__state = null;
		try
		{
			// && binds before ||, so this returns when no chance is set and OnlyNewGuns is off, or
			// when there is no item.
			if (ReplaceChance.Value <= 0 && !OnlyNewGuns.Value || __instance.itemToSpawn == null) return;
			// Checks that the clones are registered before one can be handed to Spawn.
			EnsureRegistered();
			var m = SpawnerManager.Instance;
			if (m != null && (m.randomiseWeapons || m.swapGuns)) return; // skip when the game's own randomizer is on
			var w = __instance.itemToSpawn.GetComponentInChildren<Weapon>(true);
			if (w == null) return;
			// The pool matches the weapon's kind, so a slot of one kind gets a new gun of the same
			// kind.
			var kind = GunDef.KindOf(w);
			List<GunDef> pool;
			if (OnlyNewGuns.Value)
			{
				pool = Guns.All.Where(g => g.Template != null && g.Enabled.Value && g.Kind == kind).ToList();
				// OnlyNewGuns ignores the chance and the None kind, and falls back to any enabled
				// gun when none match the kind.
				if (pool.Count == 0) pool = Guns.All.Where(g => g.Template != null && g.Enabled.Value).ToList();
			}
			else
			{
				if (kind == SpawnKind.None) return;
				// Next(100) gives 0 to 99, so a chance of 25 swaps on rolls 0 to 24.
				if (rng.Next(100) >= ReplaceChance.Value) return;
				pool = Guns.All.Where(g => g.Template != null && g.Enabled.Value && g.Kind == kind).ToList();
			}
			if (pool.Count == 0) return;
			// The original is kept for the finalizer before it is overwritten.
			__state = __instance.itemToSpawn;
			var pick = pool[rng.Next(pool.Count)];
			__instance.itemToSpawn = pick.Template;
			Log.LogInfo($"Map spawn: {__state.name} -> {pick.Display}");
		}
		catch (System.Exception e) { Log.LogError("Spawn swap: " + e); }
	}

	static System.Exception ItemSpawnerSpawn_Finalizer(ItemSpawner __instance, GameObject __state, System.Exception __exception)
	{
		if (__state != null) __instance.itemToSpawn = __state; // never leave the scene pointing at our copy
		// The exception is returned unchanged, so an error in Spawn still propagates.
		return __exception;
	}
}
