using System.Windows.Media.Media3D;

namespace TordaVel.UI.Services.ThreeD;

/// <summary>
/// An orbit camera: it looks at Target from Distance away, turned YawDegrees about the Z axis
/// (0 looks along +Y) and tilted PitchDegrees above the horizon.
/// </summary>
public sealed record ThreeDCameraState(Point3D Target, double Distance, double YawDegrees, double PitchDegrees);

/// <summary>
/// Pure functions over <see cref="ThreeDCameraState"/>: framing, presets, orbit, pan and zoom, and
/// the WPF camera for a state. Model space is metres with Z up.
/// </summary>
public static class ThreeDCameraController
{
    private const double FieldOfViewDegrees = 45d;
    private const double OrbitDegreesPerPixel = 0.4d;
    private const double MinimumDistance = 0.5d;
    private const double MaximumPitchDegrees = 89d;

    /// <summary>
    /// Frames the bounds from outside (exterior) or from close to their middle (interior). Empty
    /// bounds frame a 10 m area around the origin.
    /// </summary>
    public static ThreeDCameraState Frame(Rect3D bounds, ThreeDViewMode mode = ThreeDViewMode.Exterior)
    {
        if (bounds.IsEmpty)
        {
            bounds = new Rect3D(-5, -5, 0, 10, 10, 3);
        }

        var center = new Point3D(bounds.X + bounds.SizeX / 2, bounds.Y + bounds.SizeY / 2, bounds.Z + bounds.SizeZ / 2);
        var radius = Math.Max(1d, new Vector3D(bounds.SizeX, bounds.SizeY, bounds.SizeZ).Length / 2);
        if (mode == ThreeDViewMode.Interior)
        {
            // Eye height inside: the target sits 1.6 m above the bottom of the bounds.
            var target = new Point3D(center.X, center.Y, Math.Min(bounds.Z + 1.6, bounds.Z + bounds.SizeZ));
            return new ThreeDCameraState(target, Math.Max(MinimumDistance, radius * 0.25), 45d, 5d);
        }

        // The distance fits the bounding sphere into the field of view.
        var distance = radius / Math.Sin(FieldOfViewDegrees / 2 * Math.PI / 180) * 1.1;
        return new ThreeDCameraState(center, distance, 45d, 30d);
    }

    public static ThreeDCameraState ApplyPreset(ThreeDCameraState state, ThreeDCameraPreset preset) => preset switch
    {
        ThreeDCameraPreset.Isometric => state with { YawDegrees = 45d, PitchDegrees = 35.264d },
        ThreeDCameraPreset.Front => state with { YawDegrees = 0d, PitchDegrees = 0d },
        ThreeDCameraPreset.Back => state with { YawDegrees = 180d, PitchDegrees = 0d },
        // Left looks along +X from the -X side, Right along -X from the +X side.
        ThreeDCameraPreset.Left => state with { YawDegrees = -90d, PitchDegrees = 0d },
        ThreeDCameraPreset.Right => state with { YawDegrees = 90d, PitchDegrees = 0d },
        ThreeDCameraPreset.Top => state with { PitchDegrees = MaximumPitchDegrees },
        _ => state,
    };

    public static ThreeDCameraState Orbit(ThreeDCameraState state, double deltaPixelsX, double deltaPixelsY)
        => state with
        {
            YawDegrees = (state.YawDegrees - deltaPixelsX * OrbitDegreesPerPixel) % 360d,
            PitchDegrees = Math.Clamp(state.PitchDegrees + deltaPixelsY * OrbitDegreesPerPixel, -MaximumPitchDegrees, MaximumPitchDegrees),
        };

    /// <summary>
    /// Moves the target across the view plane; a pixel moves a fixed share of the distance, so
    /// panning feels the same near and far.
    /// </summary>
    public static ThreeDCameraState Pan(ThreeDCameraState state, double deltaPixelsX, double deltaPixelsY)
    {
        var look = LookDirection(state);
        var right = Vector3D.CrossProduct(look, new Vector3D(0, 0, 1));
        right.Normalize();
        var up = Vector3D.CrossProduct(right, look);
        up.Normalize();
        var metresPerPixel = state.Distance * 0.0015;
        return state with { Target = state.Target - right * deltaPixelsX * metresPerPixel + up * deltaPixelsY * metresPerPixel };
    }

    /// <summary>
    /// One wheel notch (120) moves 10% closer; the other way moves away.
    /// </summary>
    public static ThreeDCameraState Zoom(ThreeDCameraState state, int wheelDelta)
        => state with { Distance = Math.Max(MinimumDistance, state.Distance * Math.Pow(0.9, wheelDelta / 120d)) };

    public static PerspectiveCamera ToCamera(ThreeDCameraState state)
    {
        var look = LookDirection(state);
        var position = state.Target - look * state.Distance;
        return new PerspectiveCamera(position, look * state.Distance, new Vector3D(0, 0, 1), FieldOfViewDegrees)
        {
            NearPlaneDistance = 0.05,
            FarPlaneDistance = Math.Max(1000d, state.Distance * 20),
        };
    }

    private static Vector3D LookDirection(ThreeDCameraState state)
    {
        var yaw = state.YawDegrees * Math.PI / 180;
        var pitch = state.PitchDegrees * Math.PI / 180;
        // Looking from the camera towards the target, downward when the pitch is positive.
        return new Vector3D(-Math.Sin(yaw) * Math.Cos(pitch), Math.Cos(yaw) * Math.Cos(pitch), -Math.Sin(pitch));
    }
}
