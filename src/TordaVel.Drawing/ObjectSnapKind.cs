/*
 * Flags for object snap kinds. Values combine bitwise, and None means no flags are set.
 */
using TordaVel.Geometry;

namespace TordaVel.Drawing;

[Flags]
public enum ObjectSnapKind
{
    None = 0,
    Endpoint = 1 << 0,
    Midpoint = 1 << 1,
    Center = 1 << 2,
    Intersection = 1 << 3,
    Nearest = 1 << 4,
    Grid = 1 << 5
}
