/*
 * Adds an optional spotlight to a gun template and switches it every frame from the layer of the
 * template root, so the lamp and its lens object follow who holds the gun.
 */
using UnityEngine;

namespace MoreGuns;

// Gun-mounted flashlight: lit while the gun is held by the local player (unless switched off) or by someone else.
internal class GunLight : MonoBehaviour
{
    /// <summary>
    /// Shared by every gun light; it only affects lights whose root is on layer 8.
    /// </summary>
    public static bool LocalOff;
    public Light Lamp;
    public GameObject Lens;
    public GameObject Root;

    void LateUpdate()
    {
        if (Lamp == null || Root == null) return;
        int layer = Root.layer;
        bool on = (layer == 8 && !LocalOff) || layer == 9;
        // Writes happen only on change, not every frame.
        if (Lamp.enabled != on) Lamp.enabled = on;
        if (Lens != null && Lens.activeSelf != on) Lens.SetActive(on);
    }

    public static void Add(GunDef g, GameObject template, Transform parent)
    {
        if (!g.Flashlight) return;
        var root = template.transform;
        var go = new GameObject("MG_Flashlight") { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        // LightPos is in template-local space and is set as a world point after parenting, so the
        // light lands there under parent.
        go.transform.SetPositionAndRotation(root.TransformPoint(g.LightPos), root.rotation);
        var lamp = go.AddComponent<Light>();
        lamp.type = LightType.Spot;
        lamp.range = 35f;
        lamp.spotAngle = 55f;
        lamp.innerSpotAngle = 25f;
        lamp.intensity = 2.6f;
        lamp.color = new Color(1f, 0.96f, 0.86f);
        lamp.shadows = LightShadows.None;
        // Starts off; LateUpdate decides its state.
        lamp.enabled = false;
        var light = go.AddComponent<GunLight>();
        light.Lamp = lamp;
        light.Root = template;
        light.Lens = parent.Find("MG_FlashLens")?.gameObject;
    }
}
