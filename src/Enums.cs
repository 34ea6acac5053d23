/*
 * Declares the choices for a weapon's spawn type and sight style; the camo pattern is in Skins.cs.
 */
namespace MoreGuns;

internal enum SpawnKind
{
    None,
    Gun,
    Melee,
    Launcher,
}

// Sight styles.
internal enum Sight
{
    None,
    RedDot,
    Holo,
    Scope,
}
