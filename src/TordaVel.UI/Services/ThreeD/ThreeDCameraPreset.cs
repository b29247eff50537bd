/*
 * Lists six fixed camera views: isometric, front, back, left, right and top.
 */
namespace TordaVel.UI.Services.ThreeD;

public enum ThreeDCameraPreset
{
    Isometric,
    Front,
    Back,
    Left,
    Right,
    Top
}
