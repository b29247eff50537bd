/*
 * Saved view camera: center point, zoom, and rotation defaulting to zero.
 */
namespace TordaVel.Persistence.Projects;

public sealed record ProjectCameraState(double CenterX, double CenterY, double Zoom, double RotationRadians = 0);
