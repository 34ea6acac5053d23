/*
 * Describes one piece of a custom weapon model: its shape kind, placement, size, rotation and
 * optional glow, created through static factories and adjusted with chained setters.
 */
using UnityEngine;

namespace MoreGuns
{
    internal class Part
    {
        public enum Kind { Box, Cyl, Torus, Kit }
        public Kind Shape;
        /// <summary>
        /// The meaning of Size depends on Kind: Box keeps the given size, Cyl holds back radius,
        /// front radius and length, and Torus holds ring radius and tube radius with z unused.
        /// </summary>
        public Vector3 Pos, Size, Rot;
        public bool IsGlow;
        public Color GlowColor;
        // a piece of a donor weapon's own mesh
        public string KitWeapon, KitMesh;
        public float KitScale = 1f;
        public string Name;
        /// <summary>
        /// Named and Glow return the same instance, so they chain onto a factory, as in Part.Box(p,
        /// s).Glow(c).Named(n).
        /// </summary>
        public Part Named(string n) { Name = n; return this; }
        public Part Glow(Color c) { IsGlow = true; GlowColor = c; return this; }

        public static Part Box(Vector3 pos, Vector3 size, Vector3 rot = default)
            => new Part { Shape = Kind.Box, Pos = pos, Size = size, Rot = rot };
        /// <summary>
        /// A cylinder is a cone with equal radii, and both use Kind.Cyl.
        /// </summary>
        public static Part Cyl(Vector3 pos, float r, float len, Vector3 rot = default)
            => new Part { Shape = Kind.Cyl, Pos = pos, Size = new Vector3(r, r, len), Rot = rot };
        public static Part Cone(Vector3 pos, float rBack, float rFront, float len, Vector3 rot = default)
            => new Part { Shape = Kind.Cyl, Pos = pos, Size = new Vector3(rBack, rFront, len), Rot = rot };
        public static Part Ring(Vector3 pos, float radius, float tube, Vector3 rot = default)
            => new Part { Shape = Kind.Torus, Pos = pos, Size = new Vector3(radius, tube, 0f), Rot = rot };
        /// <summary>
        /// Kit parts leave Size at zero and take their scale from KitScale instead.
        /// </summary>
        public static Part Kit(string weapon, string mesh, Vector3 pos, Vector3 rot = default, float scale = 1f)
            => new Part { Shape = Kind.Kit, KitWeapon = weapon, KitMesh = mesh, Pos = pos, Rot = rot, KitScale = scale };
    }
}
