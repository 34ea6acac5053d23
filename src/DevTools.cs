/*
 * Writes developer exports through Plugin.Export. DumpParts walks every spawnable weapon prefab
 * and writes two files: a tab-separated line per mesh part to parts.txt, and a stats line per
 * weapon to weapons.txt. Preview copies one template's visible meshes onto a hidden stage far
 * below the scene, adds scale marks, a light and a disabled orthographic camera on layer 31, and
 * renders three views side by side into one PNG. Path, V and Visible serve these two, and Mark
 * draws the scale marks. The cached cube mesh is the only state kept between calls.
 */
using HarmonyLib;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace MoreGuns
{
    /// <summary>Developer exports: part and weapon listings and preview images.</summary>
    static class DevTools
    {
        // Layer seen only by the preview camera and light.
        const int Layer = 31;
        /// <summary>
        /// Created on the first Mark call and reused after that. It is never destroyed, so every
        /// later preview shares it.
        /// </summary>
        static Mesh cube;

        /// <summary>
        /// Makes two passes over SpawnerManager.AllWeapons. The parts pass skips roots whose names
        /// start with MG_, while the stats pass lists every root, so those items appear only in
        /// weapons.txt.
        /// </summary>
        public static void DumpParts()
        {
            var parts = new StringBuilder();
            foreach (var root in SpawnerManager.AllWeapons)
            {
                if (root == null || root.name.StartsWith("MG_")) continue;
                var rootT = root.transform;
                foreach (var f in root.GetComponentsInChildren<MeshFilter>(true))
                {
                    var mesh = f.sharedMesh;
                    if (mesh == null) continue;
                    var mr = f.GetComponent<MeshRenderer>();
                    // Maps the part's local space into the weapon root's space, so size and center
                    // are relative to the root wherever the prefab sits. For example, mesh bounds
                    // size (1,2,3) with a combined scale of 0.5 prints size=(0.500,1.000,1.500).
                    var m = rootT.worldToLocalMatrix * f.transform.localToWorldMatrix;
                    var size = Vector3.Scale(mesh.bounds.size, m.lossyScale);
                    var center = m.MultiplyPoint3x4(mesh.bounds.center);
                    // A filter without a renderer prints mats=-, and an empty material slot prints
                    // null.
                    parts.AppendLine($"{root.name}\t{Path(f.transform, rootT)}\t{mesh.name}\tv={mesh.vertexCount}\tsize={V(size)}\tcenter={V(center)}"
                        + $"\tmats={(mr ? string.Join(",", mr.sharedMaterials.Select(x => x ? x.name : "null")) : "-")}");
                }
            }
            Plugin.Export("parts.txt", Encoding.UTF8.GetBytes(parts.ToString()));

            var stats = new StringBuilder();
            foreach (var root in SpawnerManager.AllWeapons)
            {
                if (root == null) continue;
                var w = root.GetComponentInChildren<Weapon>(true);
                if (w == null) { stats.AppendLine(root.name + "\tno Weapon"); continue; }
                var t = Traverse.Create(w);
                // Reads a non-public field by name through Harmony's Traverse, and a missing field
                // prints -. Invariant culture keeps decimals as 0.5 rather than 0,5 on any locale.
                string F(string n) => t.Field(n).FieldExists() ? Convert.ToString(t.Field(n).GetValue(), CultureInfo.InvariantCulture) : "-";
                // The name column is empty when the root has no ItemBehaviour, since a null string
                // concatenates as empty.
                stats.AppendLine(root.name + "\t" + w.GetType().Name
                    + "\tdmg=" + F("damage") + "\tammo=" + F("currentAmmo") + "\tfire=" + F("timeBetweenFire") + "\tspread=" + F("maxSpread")
                    + "\tonePress=" + F("onePressShoot") + "\tburst=" + F("burstGun") + "\tpellets=" + F("bulletAmount")
                    + "\tmove=" + F("movementFactor") + "\tname=" + root.GetComponent<ItemBehaviour>()?.weaponName);
            }
            Plugin.Export("weapons.txt", Encoding.UTF8.GetBytes(stats.ToString()));

        }

        static string V(Vector3 v) => $"({v.x:F3},{v.y:F3},{v.z:F3})";
        /// <summary>
        /// Builds a slash path from t up to and including root's name, such as AR15/Body/Mag. If
        /// root is not an ancestor, it stops at the scene root.
        /// </summary>
        static string Path(Transform t, Transform root)
        {
            var p = t.name;
            while (t != root && t.parent != null) { t = t.parent; p = t.name + "/" + p; }
            return p;
        }

        /// <summary>Renders three views of a template's visible meshes, with scale marks, into one PNG.</summary>
        public static void Preview(string id, GameObject template)
        {
            var stage = new GameObject("MG_Preview");
            try
            {
                // Parked far below the play area, while layer 31 and the culling masks keep the
                // copies apart from other lights and cameras.
                stage.transform.position = new Vector3(0, -5000, 0);
                var templateT = template.transform;
                // The copy skips disabled renderers and inactive parts.
                foreach (var mr in template.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var f = mr.GetComponent<MeshFilter>();
                    if (f == null || f.sharedMesh == null || !mr.enabled || !Visible(mr.transform, templateT)) continue;
                    // The copy's position, rotation and scale are rebuilt from this root-relative
                    // matrix, so it keeps the part's placement without being parented to the
                    // template.
                    var m = templateT.worldToLocalMatrix * mr.transform.localToWorldMatrix;
                    var part = new GameObject("p") { layer = Layer };
                    part.transform.SetParent(stage.transform, false);
                    part.transform.localPosition = m.GetColumn(3);
                    part.transform.localRotation = m.rotation;
                    part.transform.localScale = m.lossyScale;
                    part.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh;
                    part.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                }
                var renderers = stage.GetComponentsInChildren<MeshRenderer>();
                // With nothing visible to render it returns early, and the finally block still
                // destroys the stage.
                if (renderers.Length == 0) return;
                // Bounds are taken before the scale marks are added, so the marks never widen the
                // framing.
                var b = renderers[0].bounds;
                foreach (var r in renderers) b.Encapsulate(r.bounds);

                var red = new Material(Shader.Find("Unlit/Color")) { color = Color.red };
                var blue = new Material(Shader.Find("Unlit/Color")) { color = new Color(0.2f, 0.4f, 1f) };
                // Red marks run along z every 0.1 from -0.6 to 1.4, doubled in size every 0.5 (i =
                // -5, 0, 5, 10). Blue marks run along y every 0.05 from -0.3 to 0.3 and are larger
                // every 0.1. All of them sit on the template root's axes.
                for (int i = -6; i <= 14; i++) Mark(stage, new Vector3(0, 0, i * 0.1f), i % 5 == 0 ? 0.014f : 0.007f, red);
                for (int i = -6; i <= 6; i++) Mark(stage, new Vector3(0, i * 0.05f, 0), i % 2 == 0 ? 0.012f : 0.006f, blue);

                var lightGo = new GameObject("l") { layer = Layer };
                lightGo.transform.SetParent(stage.transform, false);
                var light = lightGo.AddComponent<Light>();
                light.type = LightType.Directional;
                light.intensity = 1.2f;
                light.cullingMask = 1 << Layer;
                lightGo.transform.rotation = Quaternion.Euler(40, -30, 0);

                var camGo = new GameObject("c");
                camGo.transform.SetParent(stage.transform, false);
                var cam = camGo.AddComponent<Camera>();
                // Kept disabled so it draws only through the explicit cam.Render calls below, not
                // every frame.
                cam.enabled = false;
                cam.orthographic = true;
                cam.cullingMask = 1 << Layer;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0.35f, 0.37f, 0.4f);
                cam.nearClipPlane = 0.01f;
                cam.farClipPlane = 100;
                var rt = RenderTexture.GetTemporary(600, 400, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                cam.targetTexture = rt;
                // Holds the three 600x400 renders side by side, with view i written at x offset
                // i*600.
                var strip = new Texture2D(600 * 3, 400, TextureFormat.RGB24, false);
                var dirs = new[] { Vector3.right, Vector3.left, new Vector3(1, 0.6f, -1).normalized };
                // Distance and orthographic half-height both scale with the bounds. An extents
                // magnitude of 0.5 puts the camera 2 units from the center with a half-height of
                // 0.375, so each view shows 0.75 units vertically.
                float dist = b.extents.magnitude * 4;
                float size = b.extents.magnitude * 0.75f;
                for (int i = 0; i < 3; i++)
                {
                    // The light follows each view, shining from the camera's side and from above.
                    lightGo.transform.rotation = Quaternion.LookRotation(-dirs[i] + Vector3.down * 0.8f);
                    camGo.transform.position = b.center + dirs[i] * dist;
                    camGo.transform.LookAt(b.center);
                    cam.orthographicSize = size;
                    cam.Render();
                    // ReadPixels reads from RenderTexture.active, so rt is made active for the
                    // copy and the previous target is restored afterwards.
                    var prev = RenderTexture.active; RenderTexture.active = rt;
                    strip.ReadPixels(new Rect(0, 0, 600, 400), i * 600, 0);
                    RenderTexture.active = prev;
                }
                strip.Apply();
                cam.targetTexture = null;
                RenderTexture.ReleaseTemporary(rt);
                Plugin.Export("preview_" + id + ".png", strip.EncodeToPNG());
                UnityEngine.Object.DestroyImmediate(strip);
                UnityEngine.Object.DestroyImmediate(red); UnityEngine.Object.DestroyImmediate(blue);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Preview " + id + ": " + e.Message); }
            finally { UnityEngine.Object.DestroyImmediate(stage); }
        }

        /// <summary>
        /// Adds one cube with edge length size at local point p on the preview layer, using the
        /// shared cube mesh.
        /// </summary>
        static void Mark(GameObject stage, Vector3 p, float size, Material m)
        {
            var go = new GameObject("mark") { layer = Layer };
            go.AddComponent<MeshFilter>().sharedMesh = cube ?? (cube = Shapes.Box(Vector3.one));
            go.AddComponent<MeshRenderer>();
            go.transform.SetParent(stage.transform, false);
            go.transform.localPosition = p;
            go.transform.localScale = Vector3.one * size;
            go.GetComponent<MeshRenderer>().sharedMaterial = m;
        }

        /// <summary>
        /// True when t and every ancestor below root are active themselves. Root's own active state
        /// is ignored, so an inactive template still previews.
        /// </summary>
        static bool Visible(Transform t, Transform root)
        {
            for (; t != null && t != root; t = t.parent) if (!t.gameObject.activeSelf) return false;
            return true;
        }

    }
}
