/*
 * Chooses whether the 3D view shows the exterior or the interior.
 */
namespace TordaVel.UI.Services.ThreeD;

public enum ThreeDViewMode
{
    Exterior,
    Interior
}
