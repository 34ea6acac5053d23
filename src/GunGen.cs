/*
 * Declares the choices for a weapon's spawn type, camo pattern and sight style.
 */
namespace MoreGuns;

internal enum SpawnKind
{
    None,
    Gun,
    Melee,
    Launcher,
}

internal enum Pattern
{
    Gradient,
    Camo,
    Digital,
    Tiger,
    Carbon,
    Veins,
    Pearl,
    Hex,
    Scales,
    Hazard,
    Panels,
}

// Sight styles.
internal enum Sight
{
    None,
    RedDot,
    Holo,
    Scope,
}
