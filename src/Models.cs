/*
 * Builds and attaches the extra decorative geometry for each custom gun onto a template
 * GameObject, looked up by the gun's Id in a static table of part descriptions. Callers run a
 * painted pass and a glow pass (AddPainted, AddGlow); both go through Add, which keeps only the
 * parts of its kind. Add finds the template's largest mesh renderer and creates or reuses one
 * MG_Parts child under it. It then makes one child object per part, with a generated or borrowed
 * mesh and a material. Materials come from two static caches that every gun shares, so each body
 * material gets one paint copy and each colour gets one glow material for the whole process. Part
 * positions are given in the template root's local space, so the offset of the main renderer
 * inside the model does not move them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MoreGuns
{
    // Extra geometry for each gun: paint-matched shapes (box, cylinder, nose cone, torus
    // band) and glow elements (ports, vents, runes, sights). A part with a kit mesh reuses
    // one of another weapon's own meshes (bullet, flashlight). Those meshes are copied from
    // spawners already in the scene.
    internal static class Models
    {
        /// <summary>
        /// Fixed palette for glow parts, reused across guns so that equal colours hit the same
        /// glowMats entry; C always sets alpha to 1.
        /// </summary>
        private static readonly Color Orange  = C(1f, 0.55f, 0.1f);
        private static readonly Color Cyan    = C(0.3f, 0.95f, 1f);
        private static readonly Color Amber   = C(1f, 0.75f, 0.2f);
        private static readonly Color Pink    = C(1f, 0.25f, 0.8f);
        private static readonly Color Red     = C(1f, 0.12f, 0.1f);
        private static readonly Color Aqua    = C(0.55f, 1f, 0.95f);
        private static readonly Color Green   = C(0.45f, 1f, 0.2f);
        private static readonly Color Ice     = C(0.45f, 0.8f, 1f);
        private static readonly Color Lime    = C(0.7f, 1f, 0.25f);
        private static readonly Color Violet  = C(0.72f, 0.35f, 1f);
        private static readonly Color Yellow  = C(1f, 0.85f, 0.15f);
        private static readonly Color Ember   = C(1f, 0.42f, 0.08f);

        /// <summary>
        /// Short constructors that keep the long part tables readable; C fixes alpha at 1, which
        /// the glow cache key then includes.
        /// </summary>
        private static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);
        private static Color C(float r, float g, float b) => new Color(r, g, b, 1f);

        /// <summary>
        /// Keyed by GunDef.Id. Each list mixes painted and glow entries, and Add walks it twice,
        /// once per pass, keeping only the entries whose IsGlow matches. Positions are points in
        /// the template root's local space and rotations are Euler degrees applied after the root's
        /// own rotation. Kit entries take a weapon key, a mesh or object name, a position, a
        /// rotation (default gives no extra rotation) and a uniform scale. Named replaces the
        /// generated MG_PartN object name with a fixed one.
        /// </summary>
        public static readonly Dictionary<string, List<Part>> ById = new Dictionary<string, List<Part>>
        {
            ["MG_HandCannon"] = new List<Part>         // VP9: carry handle, fore ramp, barrel band
            {
                Part.Box(V(0f, 0.068f, 0.35f), V(0.04f, 0.03f, 0.24f)),
                Part.Box(V(0f, 0.103f, 0.51f), V(0.062f, 0.072f, 0.075f)),
                Part.Box(V(0f, 0.141f, 0.495f), V(0.05f, 0.005f, 0.012f)).Glow(Orange),
                Part.Box(V(0f, 0.141f, 0.525f), V(0.05f, 0.005f, 0.012f)).Glow(Orange),
                Part.Box(V(0.032f, 0.103f, 0.51f), V(0.004f, 0.05f, 0.012f)).Glow(Orange),
                Part.Box(V(-0.032f, 0.103f, 0.51f), V(0.004f, 0.05f, 0.012f)).Glow(Orange),
                Part.Box(V(0f, 0.137f, 0.2f), V(0.03f, 0.02f, 0.06f)),
                Part.Ring(V(0f, 0.172f, 0.2f), 0.024f, 0.006f),
                Part.Cyl(V(0f, 0.172f, 0.2f), 0.019f, 0.003f).Glow(Red),
            },
            ["MG_BurstRifle"] = new List<Part>         // b.e.r.n.: rail, four port blocks, rear port, fore wedge
            {
                Part.Box(V(0f, 0.175f, 0.15f), V(0.04f, 0.018f, 0.09f)),
                Part.Ring(V(0f, 0.22f, 0.15f), 0.036f, 0.007f),
                Part.Ring(V(0f, 0.22f, 0.15f), 0.012f, 0.0025f).Glow(Cyan),
                Part.Cyl(V(0f, 0.118f, 0.79f), 0.03f, 0.13f),
                Part.Ring(V(0f, 0.118f, 0.855f), 0.03f, 0.007f).Glow(Cyan),
                Part.Ring(V(0f, 0.118f, 0.75f), 0.031f, 0.004f).Glow(Cyan),
                Part.Box(V(0.035f, 0.07f, 0.05f), V(0.004f, 0.012f, 0.014f)).Glow(Cyan),
                Part.Box(V(0.035f, 0.07f, 0.08f), V(0.004f, 0.012f, 0.014f)).Glow(Cyan),
                Part.Box(V(0.035f, 0.07f, 0.11f), V(0.004f, 0.012f, 0.014f)).Glow(Cyan),
                Part.Box(V(-0.035f, 0.07f, 0.05f), V(0.004f, 0.012f, 0.014f)).Glow(Cyan),
                Part.Box(V(-0.035f, 0.07f, 0.08f), V(0.004f, 0.012f, 0.014f)).Glow(Cyan),
                Part.Box(V(-0.035f, 0.07f, 0.11f), V(0.004f, 0.012f, 0.014f)).Glow(Cyan),
                Part.Box(V(0f, 0.035f, 0.47f), V(0.03f, 0.1f, 0.036f), V(-12f, 0, 0)),
            },
            ["MG_Marksman"] = new List<Part>           // m.a.m.m.o.: scope tube, lens, crowsfoot mount, stock rail
            {
                Part.Cyl(V(0f, 0.215f, 0.18f), 0.022f, 0.32f),
                Part.Cone(V(0f, 0.215f, 0.37f), 0.022f, 0.035f, 0.07f),
                Part.Cone(V(0f, 0.215f, -0.01f), 0.03f, 0.022f, 0.06f),
                Part.Cyl(V(0f, 0.215f, 0.406f), 0.031f, 0.003f).Glow(Amber),
                Part.Box(V(0f, 0.18f, 0.08f), V(0.02f, 0.04f, 0.025f)),
                Part.Box(V(0f, 0.18f, 0.28f), V(0.02f, 0.04f, 0.025f)),
                Part.Cyl(V(0f, 0.163f, 0.86f), 0.028f, 0.24f),
                Part.Ring(V(0f, 0.163f, 0.98f), 0.026f, 0.005f).Glow(Amber),
                Part.Box(V(0.02f, 0.13f, 0.6f), V(0.01f, 0.01f, 0.2f), V(0, 3f, 0)),
                Part.Box(V(-0.02f, 0.13f, 0.6f), V(0.01f, 0.01f, 0.2f), V(0, -3f, 0)),
            },
            ["MG_BulletHose"] = new List<Part>         // Kukulama: bullet belt cage, capacitor ribs, flashlight
            {
                Part.Kit("FlashLight", "SM_FlashLight00", V(0f, 0.068f, 0.29f), default, 0.3f),
                Part.Cyl(V(0f, 0.068f, 0.34f), 0.016f, 0.004f).Glow(new Color(1f, 0.97f, 0.85f)).Named("MG_FlashLens"),
                Part.Cyl(V(0f, -0.15f, 0.06f), 0.105f, 0.085f, V(0, 90f, 0)),
                Part.Ring(V(0.044f, -0.15f, 0.06f), 0.095f, 0.006f, V(0, 90f, 0)).Glow(Pink),
                Part.Ring(V(-0.044f, -0.15f, 0.06f), 0.095f, 0.006f, V(0, 90f, 0)).Glow(Pink),
                Part.Cyl(V(0.044f, -0.15f, 0.06f), 0.02f, 0.004f, V(0, 90f, 0)).Glow(Pink),
                Part.Cyl(V(-0.044f, -0.15f, 0.06f), 0.02f, 0.004f, V(0, 90f, 0)).Glow(Pink),
                Part.Cyl(V(0f, 0.117f, 0.38f), 0.022f, 0.24f),
                Part.Ring(V(0f, 0.117f, 0.30f), 0.030f, 0.007f).Glow(Pink),
                Part.Ring(V(0f, 0.117f, 0.36f), 0.030f, 0.007f).Glow(Pink),
                Part.Ring(V(0f, 0.117f, 0.42f), 0.030f, 0.007f).Glow(Pink),
                Part.Cone(V(0f, 0.117f, 0.52f), 0.024f, 0.034f, 0.04f),
            },
            ["MG_SlugGun"] = new List<Part>            // Gokki: flashlight, breech rail, red sight fins, ammo belt, stock bolt
            {
                Part.Kit("FlashLight", "SM_FlashLight00", V(0f, 0.055f, 0.61f), default, 0.3f),
                Part.Cyl(V(0f, 0.055f, 0.66f), 0.016f, 0.004f).Glow(new Color(1f, 0.97f, 0.85f)).Named("MG_FlashLens"),
                Part.Box(V(0f, 0.132f, 0.45f), V(0.06f, 0.012f, 0.4f)),
                Part.Box(V(0f, 0.139f, 0.33f), V(0.05f, 0.004f, 0.02f)).Glow(Red),
                Part.Box(V(0f, 0.139f, 0.41f), V(0.05f, 0.004f, 0.02f)).Glow(Red),
                Part.Box(V(0f, 0.139f, 0.49f), V(0.05f, 0.004f, 0.02f)).Glow(Red),
                Part.Box(V(0f, 0.139f, 0.57f), V(0.05f, 0.004f, 0.02f)).Glow(Red),
                Part.Box(V(0.04f, 0.075f, 0.16f), V(0.01f, 0.035f, 0.13f)),
                Part.Cyl(V(0.05f, 0.075f, 0.115f), 0.011f, 0.05f, V(90f, 0, 0)).Glow(Red),
                Part.Cyl(V(0.05f, 0.075f, 0.145f), 0.011f, 0.05f, V(90f, 0, 0)).Glow(Red),
                Part.Cyl(V(0.05f, 0.075f, 0.175f), 0.011f, 0.05f, V(90f, 0, 0)).Glow(Red),
                Part.Cyl(V(0.05f, 0.075f, 0.205f), 0.011f, 0.05f, V(90f, 0, 0)).Glow(Red),
                Part.Box(V(0f, 0.103f, 0.72f), V(0.07f, 0.07f, 0.08f)),
                Part.Box(V(0f, 0.103f, 0.72f), V(0.074f, 0.012f, 0.05f)).Glow(Red),
            },
            ["MG_Thunderclap"] = new List<Part>        // IX: twin barrel cones, bore bands, swivel mount ring
            {
                Part.Cone(V(-0.043f, 0.105f, 0.28f), 0.024f, 0.05f, 0.08f),
                Part.Cone(V(0.018f, 0.105f, 0.28f), 0.024f, 0.05f, 0.08f),
                Part.Ring(V(-0.043f, 0.105f, 0.10f), 0.032f, 0.006f).Glow(Cyan),
                Part.Ring(V(0.018f, 0.105f, 0.10f), 0.032f, 0.006f).Glow(Cyan),
                Part.Ring(V(-0.043f, 0.105f, 0.18f), 0.032f, 0.006f).Glow(Cyan),
                Part.Ring(V(0.018f, 0.105f, 0.18f), 0.032f, 0.006f).Glow(Cyan),
                Part.Cyl(V(-0.013f, 0.158f, 0.04f), 0.025f, 0.12f),
                Part.Ring(V(-0.013f, 0.158f, 0.04f), 0.027f, 0.005f).Glow(Cyan),
                Part.Cyl(V(-0.013f, 0.158f, 0.105f), 0.009f, 0.02f).Glow(Cyan),
            },
            ["MG_Featherweight"] = new List<Part>      // .22 LR: flashlight, port stack, nose band, fore fin
            {
                Part.Kit("FlashLight", "SM_FlashLight00", V(0f, 0.052f, 0.21f), default, 0.3f),
                Part.Cyl(V(0f, 0.052f, 0.26f), 0.016f, 0.004f).Glow(new Color(1f, 0.97f, 0.85f)).Named("MG_FlashLens"),
                Part.Cyl(V(0f, 0.105f, 0.30f), 0.025f, 0.09f),
                Part.Ring(V(0f, 0.105f, 0.345f), 0.022f, 0.005f).Glow(Aqua),
                Part.Cyl(V(0f, 0.105f, 0.346f), 0.015f, 0.002f).Glow(Aqua),
                Part.Box(V(0f, 0.135f, 0.03f), V(0.005f, 0.04f, 0.045f), V(-35f, 0, 0)),
                Part.Box(V(0f, 0.135f, 0.09f), V(0.005f, 0.034f, 0.04f), V(-35f, 0, 0)),
                Part.Box(V(0f, 0.133f, 0.15f), V(0.005f, 0.028f, 0.035f), V(-35f, 0, 0)),
                Part.Box(V(0.022f, 0.100f, 0.13f), V(0.003f, 0.006f, 0.20f)).Glow(Aqua),
                Part.Box(V(-0.022f, 0.100f, 0.13f), V(0.003f, 0.006f, 0.20f)).Glow(Aqua),
            },
            ["MG_RailLance"] = new List<Part>          // blotter: gauss coils, core, rail fins
            {
                Part.Box(V(0f, 0.165f, 1.05f), V(0.02f, 0.022f, 0.5f)),
                Part.Box(V(0f, 0.055f, 1.05f), V(0.02f, 0.022f, 0.5f)),
                Part.Ring(V(0f, 0.11f, 0.85f), 0.05f, 0.009f).Glow(Green),
                Part.Ring(V(0f, 0.11f, 0.95f), 0.05f, 0.009f).Glow(Green),
                Part.Ring(V(0f, 0.11f, 1.05f), 0.05f, 0.009f).Glow(Green),
                Part.Ring(V(0f, 0.11f, 1.15f), 0.05f, 0.009f).Glow(Green),
                Part.Ring(V(0f, 0.11f, 1.25f), 0.05f, 0.009f).Glow(Green),
                Part.Cyl(V(0f, 0.11f, 1.05f), 0.012f, 0.45f).Glow(Green),
                Part.Box(V(0f, 0.17f, 0.3f), V(0.05f, 0.05f, 0.2f)),
                Part.Box(V(0.026f, 0.17f, 0.3f), V(0.003f, 0.012f, 0.18f)).Glow(Green),
                Part.Box(V(-0.026f, 0.17f, 0.3f), V(0.003f, 0.012f, 0.18f)).Glow(Green),
            },
            ["MG_Longshot"] = new List<Part>           // Dei: bipod block, straight scope crowsfoot, tall stock rail
            {
                Part.Box(V(0f, 0.134f, 1.24f), V(0.075f, 0.05f, 0.09f)),
                Part.Box(V(0.039f, 0.134f, 1.22f), V(0.004f, 0.03f, 0.012f)).Glow(Ice),
                Part.Box(V(0.039f, 0.134f, 1.25f), V(0.004f, 0.03f, 0.012f)).Glow(Ice),
                Part.Box(V(-0.039f, 0.134f, 1.22f), V(0.004f, 0.03f, 0.012f)).Glow(Ice),
                Part.Box(V(-0.039f, 0.134f, 1.25f), V(0.004f, 0.03f, 0.012f)).Glow(Ice),
                Part.Cyl(V(0f, 0.224f, 0.546f), 0.027f, 0.004f).Glow(Ice),
                Part.Box(V(0.035f, 0.224f, 0.38f), V(0.02f, 0.022f, 0.08f)),
                Part.Cyl(V(0.035f, 0.224f, 0.421f), 0.006f, 0.003f).Glow(Red),
                Part.Box(V(0f, 0.134f, 0.85f), V(0.06f, 0.006f, 0.3f)).Glow(Ice),
            },
            ["MG_Viper"] = new List<Part>              // S&W 686: gold band, lime port rings and fangs, sight bead
            {
                Part.Box(V(0f, 0.18f, 0.06f), V(0.03f, 0.016f, 0.05f)),
                Part.Ring(V(0f, 0.212f, 0.06f), 0.022f, 0.005f),
                Part.Cyl(V(0f, 0.212f, 0.06f), 0.018f, 0.003f).Glow(Lime),
                Part.Ring(V(0f, 0.093f, 0.45f), 0.03f, 0.005f).Glow(Lime),
                Part.Ring(V(0f, 0.093f, 0.50f), 0.03f, 0.005f).Glow(Lime),
                Part.Cone(V(0.012f, 0.070f, 0.55f), 0.008f, 0.001f, 0.05f, V(-10f, 0, 0)).Glow(Lime),
                Part.Cone(V(-0.012f, 0.070f, 0.55f), 0.008f, 0.001f, 0.05f, V(-10f, 0, 0)).Glow(Lime),
                Part.Kit("FlashLight", "SM_FlashLight00", V(0f, 0.060f, 0.33f), default, 0.3f),
                Part.Cyl(V(0f, 0.060f, 0.38f), 0.016f, 0.004f).Glow(new Color(1f, 0.97f, 0.85f)).Named("MG_FlashLens"),
            },
            ["MG_Ghost"] = new List<Part>              // Russian PM: top bead, violet rune ports, fore sight band
            {
                Part.Box(V(0f, 0.152f, 0.1f), V(0.03f, 0.016f, 0.05f)),
                Part.Ring(V(0f, 0.182f, 0.1f), 0.020f, 0.005f),
                Part.Cyl(V(0f, 0.182f, 0.1f), 0.016f, 0.003f).Glow(Violet),
                Part.Ring(V(0f, 0.124f, 0.35f), 0.028f, 0.004f).Glow(Violet),
                Part.Ring(V(0f, 0.124f, 0.45f), 0.028f, 0.004f).Glow(Violet),
                Part.Ring(V(0f, 0.124f, 0.55f), 0.024f, 0.005f).Glow(Violet),
                Part.Box(V(0.023f, 0.124f, 0.12f), V(0.003f, 0.005f, 0.2f)).Glow(Violet),
                Part.Box(V(-0.023f, 0.124f, 0.12f), V(0.003f, 0.005f, 0.2f)).Glow(Violet),
            },
            ["MG_Breacher"] = new List<Part>           // Taurus Judge: raised rib, yellow fibre sights, band rings, flashlight
            {
                Part.Box(V(0f, 0.225f, 0.10f), V(0.04f, 0.016f, 0.08f)),
                Part.Ring(V(0f, 0.265f, 0.10f), 0.034f, 0.006f),
                Part.Ring(V(0f, 0.265f, 0.10f), 0.011f, 0.0025f).Glow(Yellow),
                Part.Box(V(0f, 0.165f, 0.44f), V(0.075f, 0.075f, 0.05f)),
                Part.Cone(V(0.028f, 0.193f, 0.485f), 0.010f, 0.001f, 0.04f),
                Part.Cone(V(-0.028f, 0.193f, 0.485f), 0.010f, 0.001f, 0.04f),
                Part.Cone(V(0.028f, 0.137f, 0.485f), 0.010f, 0.001f, 0.04f),
                Part.Cone(V(-0.028f, 0.137f, 0.485f), 0.010f, 0.001f, 0.04f),
                Part.Box(V(0f, 0.165f, 0.466f), V(0.05f, 0.012f, 0.004f)).Glow(Yellow),
                Part.Kit("FlashLight", "SM_FlashLight00", V(0f, 0.095f, 0.36f), default, 0.3f),
                Part.Cyl(V(0f, 0.095f, 0.41f), 0.016f, 0.004f).Glow(new Color(1f, 0.97f, 0.85f)).Named("MG_FlashLens"),
            },
            ["MG_Pulsar"] = new List<Part>             // SM&PW: port stacks, yoke, marks
            {
                Part.Cyl(V(0.046f, 0.120f, 0.27f), 0.012f, 0.05f).Glow(Orange),
                Part.Cyl(V(0.046f, 0.120f, 0.34f), 0.012f, 0.05f).Glow(Orange),
                Part.Cyl(V(-0.046f, 0.120f, 0.27f), 0.012f, 0.05f).Glow(Orange),
                Part.Cyl(V(-0.046f, 0.120f, 0.34f), 0.012f, 0.05f).Glow(Orange),
                Part.Box(V(0.044f, 0.120f, 0.305f), V(0.006f, 0.03f, 0.15f)),
                Part.Box(V(-0.044f, 0.120f, 0.305f), V(0.006f, 0.03f, 0.15f)),
                Part.Cone(V(0f, 0.112f, 0.51f), 0.03f, 0.04f, 0.06f),
                Part.Ring(V(0f, 0.112f, 0.542f), 0.034f, 0.006f).Glow(Orange),
                Part.Cyl(V(0f, 0.112f, 0.541f), 0.020f, 0.003f).Glow(Orange),
                Part.Cyl(V(0f, 0.246f, 0.145f), 0.020f, 0.004f).Glow(Orange),
            },
            ["MG_Doombringer"] = new List<Part>        // Auto-Ordnance 1911: speed-loader clip with three .45 nose-outs, breech cuts, brace rib above, flashlight below
            {
                Part.Box(V(0f, 0.118f, 0.500f), V(0.052f, 0.052f, 0.22f)),
                Part.Box(V(0.027f, 0.118f, 0.43f), V(0.003f, 0.03f, 0.012f)).Glow(Ember),
                Part.Box(V(0.027f, 0.118f, 0.50f), V(0.003f, 0.03f, 0.012f)).Glow(Ember),
                Part.Box(V(0.027f, 0.118f, 0.57f), V(0.003f, 0.03f, 0.012f)).Glow(Ember),
                Part.Box(V(-0.027f, 0.118f, 0.43f), V(0.003f, 0.03f, 0.012f)).Glow(Ember),
                Part.Box(V(-0.027f, 0.118f, 0.50f), V(0.003f, 0.03f, 0.012f)).Glow(Ember),
                Part.Box(V(-0.027f, 0.118f, 0.57f), V(0.003f, 0.03f, 0.012f)).Glow(Ember),
                Part.Box(V(-0.070f, 0.040f, 0.060f), V(0.060f, 0.110f, 0.150f)),
                Part.Kit("Kanye", "SM_Kanye_00_bullet", V(-0.045f, 0.105f, 0.020f), V(0, 90f, 0), 0.8f),
                Part.Kit("Kanye", "SM_Kanye_00_bullet", V(-0.045f, 0.105f, 0.050f), V(0, 90f, 0), 0.8f),
                Part.Kit("Kanye", "SM_Kanye_00_bullet", V(-0.045f, 0.105f, 0.080f), V(0, 90f, 0), 0.8f),
                Part.Box(V(0f, 0.205f, 0.150f), V(0.015f, 0.015f, 0.18f)),
                Part.Box(V(0f, 0.180f, 0.070f), V(0.012f, 0.04f, 0.015f)),
                Part.Box(V(0f, 0.180f, 0.230f), V(0.012f, 0.04f, 0.015f)),
                Part.Kit("FlashLight", "SM_FlashLight00", V(0f, 0.075f, 0.560f), default, 0.3f),
                Part.Cyl(V(0f, 0.075f, 0.610f), 0.016f, 0.004f).Glow(new Color(1f, 0.97f, 0.85f)).Named("MG_FlashLens"),
            },
            ["MG_Stinger"] = new List<Part>            // 10mm ball gun: narrow band, gold port rings and bead, fangs
            {
                Part.Cyl(V(0f, 0.228f, 0.06f), 0.022f, 0.22f),
                Part.Cone(V(0f, 0.228f, 0.19f), 0.022f, 0.032f, 0.05f),
                Part.Cone(V(0f, 0.228f, -0.07f), 0.028f, 0.022f, 0.04f),
                Part.Cyl(V(0f, 0.228f, 0.216f), 0.029f, 0.003f).Glow(Amber),
                Part.Box(V(0f, 0.200f, 0.000f), V(0.018f, 0.03f, 0.02f)),
                Part.Box(V(0f, 0.200f, 0.130f), V(0.018f, 0.03f, 0.02f)),
                Part.Cone(V(0f, 0.158f, 0.68f), 0.022f, 0.002f, 0.12f),
                Part.Ring(V(0f, 0.158f, 0.63f), 0.024f, 0.005f).Glow(Amber),
                Part.Box(V(0.035f, 0.210f, -0.20f), V(0.003f, 0.035f, 0.16f), V(-12f, 18f, 0)),
                Part.Box(V(-0.035f, 0.210f, -0.20f), V(0.003f, 0.035f, 0.16f), V(-12f, -18f, 0)),
            },
            ["MG_Gravhammer"] = new List<Part>         // maul: blue core, charging rings, emitter fins, nozzle ports
            {
                Part.Box(V(0f, 1.55f, 0f), V(0.42f, 0.42f, 0.6f)),
                Part.Cyl(V(0f, 1.55f, 0.36f), 0.27f, 0.14f),
                Part.Cyl(V(0f, 1.55f, -0.36f), 0.27f, 0.14f),
                Part.Cyl(V(0f, 1.55f, 0.435f), 0.2f, 0.012f).Glow(new Color(0.35f, 0.55f, 1f)),
                Part.Cyl(V(0f, 1.55f, -0.435f), 0.2f, 0.012f).Glow(new Color(0.35f, 0.55f, 1f)),
                Part.Ring(V(0f, 1.55f, 0.27f), 0.235f, 0.014f).Glow(new Color(0.35f, 0.55f, 1f)),
                Part.Ring(V(0f, 1.55f, -0.27f), 0.235f, 0.014f).Glow(new Color(0.35f, 0.55f, 1f)),
                Part.Box(V(0f, 1.55f, 0f), V(0.43f, 0.06f, 0.5f)).Glow(new Color(0.35f, 0.55f, 1f)),
                Part.Box(V(0f, 1.31f, 0f), V(0.12f, 0.08f, 0.12f)),
                Part.Ring(V(0f, 1.1f, 0f), 0.035f, 0.009f, V(90f, 0, 0)).Glow(new Color(0.35f, 0.55f, 1f)),
                Part.Ring(V(0f, 0.2f, 0f), 0.035f, 0.009f, V(90f, 0, 0)).Glow(new Color(0.35f, 0.55f, 1f)),
            },
            ["MG_Cleaver"] = new List<Part>            // butterknife: guards and rivet, edge line, spine ribs
            {
                Part.Box(V(0.012f, 0.45f, 0f), V(0.004f, 0.6f, 0.01f)).Glow(Cyan),
                Part.Box(V(-0.012f, 0.45f, 0f), V(0.004f, 0.6f, 0.01f)).Glow(Cyan),
                Part.Box(V(0f, 0.10f, 0f), V(0.05f, 0.03f, 0.26f)),
                Part.Box(V(0f, 0.10f, 0f), V(0.054f, 0.008f, 0.27f)).Glow(Cyan),
                Part.Ring(V(0f, -0.02f, 0f), 0.022f, 0.006f, V(90f, 0, 0)).Glow(Cyan),
            },
        };
        /// <summary>
        /// Paint copies keyed by the body material reference, so guns whose bodies share a material
        /// also share one copy; entries are never removed.
        /// </summary>
        private static readonly Dictionary<Material, Material> paintMats = new Dictionary<Material, Material>();
        /// <summary>
        /// Glow materials keyed by exact Color value; two colours that differ in any float
        /// component get separate materials.
        /// </summary>
        private static readonly Dictionary<Color, Material> glowMats = new Dictionary<Color, Material>();
        /// <summary>
        /// Resolved on the first glow material request and kept for the rest of the process.
        /// </summary>
        private static Shader glowShader;

        /// <summary>
        /// The two passes share one MG_Parts holder, because Add reuses the child if it already
        /// exists, so calling both puts every part under the same parent.
        /// </summary>
        public static void AddPainted(GunDef g, GameObject template) => Add(g, template, false);
        public static void AddGlow(GunDef g, GameObject template) => Add(g, template, true);

        /// <summary>
        /// Searches inactive children as well and returns the first Transform named MG_Parts.
        /// Returns null before Add has run, or when the gun had no table entry or no usable
        /// renderer, since Add then creates no holder.
        /// </summary>
        public static Transform Holder(GameObject template) =>
            template.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "MG_Parts");

        private static void Add(GunDef g, GameObject template, bool glow)
        {
            // A gun without a table entry silently gets no parts and no holder.
            if (!ById.TryGetValue(g.Id, out var parts))
            {
                return;
            }
            var root = template.transform;
            // The parts hang under this renderer's transform and copy its layer, its shadow mode
            // and, for painted parts, its first material.
            var main = MainRenderer(template);
            if (main == null)
            {
                // Happens when no renderer under the template has a mesh, apart from those whose
                // names start with MG_.
                Plugin.Log.LogWarning(g.Display + ": no model to add parts to");
                return;
            }

            // Dedicated parent under the main renderer: every part is placed in world space
            // relative to the template root (point + rotation + scale) and parented
            // un-scaled to MG_Parts, which goes to sibling index 0.
            var holder = main.transform.Find("MG_Parts");
            // Only the main renderer's direct children are searched, so a second pass finds the
            // holder the first pass made instead of adding another.
            if (holder == null)
            {
                holder = new GameObject("MG_Parts").transform;
                holder.SetParent(main.transform, false);
                holder.SetSiblingIndex(0);
            }

            // Only parts without a Name consume a number, because the ?? right side is evaluated
            // only when Name is null; the counter restarts at 0 on each call.
            int idx = 0;
            foreach (var p in parts.Where(p => p.IsGlow == glow))
            {
                Mesh m;
                Material[] mats;
                if (p.Shape == Part.Kind.Kit)
                {
                    // A missing donor only skips this one part; the rest of the list is still
                    // built.
                    var donor = FindKit(p.KitWeapon, p.KitMesh);
                    if (donor == null)
                    {
                        Plugin.Log.LogWarning(g.Display + ": part " + p.KitMesh + " from " + p.KitWeapon + " not found");
                        continue;
                    }
                    // Borrowed parts keep the donor's mesh and material references, so they render
                    // exactly like the donor weapon's piece rather than in the gun's paint.
                    m = donor.GetComponent<MeshFilter>().sharedMesh;
                    mats = donor.sharedMaterials;
                }
                else
                {
                    // Box receives Size whole. Cylinder receives all three Size components and 20
                    // segments. Any other non-kit kind becomes a torus from Size.x and Size.y with
                    // 28 by 10 segments. A new mesh is generated for every part, even when two
                    // parts have the same size.
                    m = p.Shape == Part.Kind.Box ? Shapes.Box(p.Size)
                        : p.Shape == Part.Kind.Cyl ? Shapes.Cylinder(p.Size.x, p.Size.y, p.Size.z, 20)
                        : Shapes.Torus(p.Size.x, p.Size.y, 28, 10);
                    // Painted parts always take the body's first material slot, whatever other
                    // slots the main renderer has.
                    mats = new[] { p.IsGlow ? GlowMaterial(p.GlowColor) : PaintMaterial(main.sharedMaterials[0]) };
                }

                // Copying the body's layer makes the parts follow the same camera culling and
                // layer-based rules as the body.
                var part = new GameObject(p.Name ?? "MG_Part" + idx++) { layer = main.gameObject.layer };
                // The part is parented first and given its world pose afterwards, so Unity derives
                // the local values against the holder and main renderer, whatever their offset or
                // rotation.
                part.transform.SetParent(holder, false);
                // The part's rotation is expressed in the root's frame. A part with V(0, 90f, 0)
                // is turned 90 degrees about the root's up axis, not the world's.
                var rot = root.rotation * Quaternion.Euler(p.Rot);
                // TransformPoint applies the root's position, rotation and scale. With a root
                // scale of 2, a Pos z of 0.35 lands 0.7 world units along the root's forward axis.
                var pos = root.TransformPoint(p.Pos);
                float kitScale = p.Shape == Part.Kind.Kit ? p.KitScale : 1f;
                if (p.Shape == Part.Kind.Kit)
                {
                    // Kit meshes are shifted so that the centre of their bounds, not their pivot,
                    // lands on Pos. For example, bounds centre (0, 0, 0.1) with kitScale 0.3 and
                    // root scale x 1 moves the part back 0.03 along its rotated forward axis. Only
                    // the root's x scale enters this offset.
                    pos -= rot * (m.bounds.center * kitScale * root.lossyScale.x);
                }
                part.transform.SetPositionAndRotation(pos, rot);
                var lp = holder.lossyScale;
                // Dividing by the holder's lossy scale cancels any scale on the main renderer and
                // the holder, so the world scale ends up as kitScale times the root scale. For
                // example, a root scale of 2, a holder lossy scale of 4 and kitScale 0.3 give a
                // local scale of 0.15 and a world scale of 0.6. Generated shapes use kitScale 1.
                part.transform.localScale = new Vector3(kitScale * root.lossyScale.x / lp.x, kitScale * root.lossyScale.y / lp.y, kitScale * root.lossyScale.z / lp.z);

                part.AddComponent<MeshFilter>().sharedMesh = m;
                var mr = part.AddComponent<MeshRenderer>();
                mr.sharedMaterials = mats;
                // Glow parts never cast shadows. Painted and kit parts copy the body's setting, so
                // they shadow like the body does.
                mr.shadowCastingMode = p.IsGlow ? UnityEngine.Rendering.ShadowCastingMode.Off : main.shadowCastingMode;
            }
        }

        /// <summary>
        /// Chooses the renderer whose mesh has the most vertices, including inactive ones. Names
        /// starting with MG_ are excluded so parts added earlier can never be picked. Renderers
        /// without a MeshFilter or mesh are skipped. On a tie, the first in hierarchy order wins,
        /// because OrderByDescending keeps input order.
        /// </summary>
        private static MeshRenderer MainRenderer(GameObject template) =>
            template.GetComponentsInChildren<MeshRenderer>(true)
                .Where(r => r.GetComponent<MeshFilter>()?.sharedMesh != null && !r.name.StartsWith("MG_"))
                .OrderByDescending(r => r.GetComponent<MeshFilter>().sharedMesh.vertexCount)
                .FirstOrDefault();

        /// <summary>
        /// Needs the weapon key to be present in SpawnerManager.NameToWeaponDict with a live
        /// object, otherwise it returns null. It then matches either the mesh asset's name or the
        /// filter's GameObject name, searches inactive children too, and returns the renderer of
        /// the first match that has one.
        /// </summary>
        private static MeshRenderer FindKit(string weapon, string mesh) =>
            SpawnerManager.NameToWeaponDict.TryGetValue(weapon, out var go) && go != null
                ? go.GetComponentsInChildren<MeshFilter>(true).Where(f => f.sharedMesh != null && (f.sharedMesh.name == mesh || f.name == mesh))
                      .Select(f => f.GetComponent<MeshRenderer>()).FirstOrDefault(r => r != null)
                : null;

        // Copy of the body's own material with the body textures and normal map removed
        private static Material PaintMaterial(Material body)
        {
            // Later calls with the same body material return the first copy, so every painted part
            // on such a body shares one material.
            if (paintMats.TryGetValue(body, out var m))
            {
                return m;
            }
            // The copy keeps the body's shader and all non-texture settings. DontUnloadUnusedAsset
            // keeps it from being freed by an unused-asset unload while the cache still holds it.
            m = new Material(body) { name = "MG_PartPaint", hideFlags = HideFlags.DontUnloadUnusedAsset };
            // Each texture property is cleared only if the body's shader declares it, so bodies
            // using different shaders go through the same list without errors.
            foreach (string prop in new[] { "_BC", "_TextureSample0", "_MainTex", "_Normal", "_MS", "_BumpMap" })
            {
                if (m.HasProperty(prop))
                {
                    m.SetTexture(prop, null);
                }
            }
            // The float and the keywords are turned off together, so the shader does not pick a
            // normal-mapped variant after its normal textures were removed.
            if (m.HasProperty("_UseNormal"))
            {
                m.SetFloat("_UseNormal", 0f);
            }
            m.DisableKeyword("_USENORMAL_ON");
            m.DisableKeyword("_NORMALMAP");
            // Stores and returns the copy in one step, so the next part with this body material
            // hits the cache above.
            return paintMats[body] = m;
        }

        private static Material GlowMaterial(Color c)
        {
            if (glowMats.TryGetValue(c, out var m))
            {
                return m;
            }
            // Falls back through three shader names in order. The first one found is kept for all
            // later glow materials, even if another would appear later.
            if (glowShader == null)
            {
                glowShader = Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Standard");
                Plugin.Dev("Glow shader: " + (glowShader ? glowShader.name : "none"));
            }
            // The colour set here is what an unlit shader shows directly. The emission step below
            // only applies when the found shader has an emission property.
            m = new Material(glowShader) { name = "MG_Glow", color = c, hideFlags = HideFlags.DontUnloadUnusedAsset };
            if (m.HasProperty("_EmissionColor"))
            {
                // For example, Orange (1, 0.55, 0.1, 1) doubled gives an emission of (2, 1.1, 0.2,
                // 2). Color multiplication scales alpha as well.
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", c * 2f);
            }
            // Cached by colour, so every later part using the same Color value reuses this
            // material across all guns.
            return glowMats[c] = m;
        }
    }
}
