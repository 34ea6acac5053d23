/*
 * Holds the settings for one paint-style gun finish, with no behaviour.
 */
using UnityEngine;

namespace MoreGuns;

internal class SkinStyle
{
    public string Name;
    public Pattern Pattern;
    public Color[] Colors;
    public float Metallic;
    public float Smoothness;
    public Color Accent;
    public float Scale = 1f;
}
