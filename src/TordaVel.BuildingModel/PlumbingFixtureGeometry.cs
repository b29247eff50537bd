/*
 * Holds an immutable rectangular fixture envelope: plan center, width, depth and rotation, plus
 * base elevation and height. The constructor validates the inputs, normalizes the rotation, builds
 * the rotated footprint polygon, and derives 3D bounds from that polygon's bounding box and the
 * height range. Translate and Resize return new instances through the same constructor.
 * PlumbingNetworkEditingService projects pipe endpoints onto the resulting Footprint.
 */
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

/// <summary>
/// Immutable rectangular plan and height envelope for a plumbing fixture.
/// Rotation is measured in plan positive counter-clockwise from the local X axis.
/// The local X axis is the drawn width, local Y is the drawn depth, and the center remains fixed.
/// </summary>
public sealed class PlumbingFixtureGeometry : IGeometry, IEquatable<PlumbingFixtureGeometry>
{
    /// <summary>
    /// Initializes a plumbing fixture footprint.
    /// </summary>
    /// <param name="center">Horizontal center of the rectangular footprint.</param>
    /// <param name="widthMeters">Positive local width.</param>
    /// <param name="depthMeters">Positive local depth.</param>
    /// <param name="baseElevationMeters">Finite elevation of the fixture's supported base.</param>
    /// <param name="heightMeters">Positive installed height.</param>
    /// <param name="rotationDegrees">
    /// Counter-clockwise local-X-to-world-X rotation about the center. 90 degrees therefore swaps width and depth in plan.
    /// </param>
    public PlumbingFixtureGeometry(
        Point2D center,
        double widthMeters,
        double depthMeters,
        double baseElevationMeters,
        double heightMeters,
        double rotationDegrees = 0)
    {
        // Width, depth and height must be finite and above zero; zero, a negative value or NaN
        // throws ArgumentOutOfRangeException naming the offending parameter.
        ValidatePositive(widthMeters, nameof(widthMeters));
        ValidatePositive(depthMeters, nameof(depthMeters));
        ValidatePositive(heightMeters, nameof(heightMeters));
        if (!double.IsFinite(baseElevationMeters))
        {
            throw new ArgumentOutOfRangeException(nameof(baseElevationMeters));
        }

        if (!double.IsFinite(rotationDegrees))
        {
            throw new ArgumentOutOfRangeException(nameof(rotationDegrees));
        }

        Center = center;
        WidthMeters = widthMeters;
        DepthMeters = depthMeters;
        BaseElevationMeters = baseElevationMeters;
        HeightMeters = heightMeters;
        // Normalized before the footprint is built, so CreateFootprint, Equals and GetHashCode all
        // see the same value; 450 becomes 90 and -90 becomes 270, so those pairs compare equal.
        RotationDegrees = NormalizeDegrees(rotationDegrees);
        // CreateFootprint reads Center, the sizes and RotationDegrees, so this call must stay
        // after those assignments.
        Footprint = CreateFootprint();
        // Plan bounds come from the rotated polygon's bounding box; e.g. 0.6 by 0.4 at 90 degrees
        // spans 0.4 in X and 0.6 in Y. Vertically the box runs from the base to base plus height.
        Bounds = new Bounds3D(
            new Point3D(Footprint.BoundingBox.Minimum.X, Footprint.BoundingBox.Minimum.Y, baseElevationMeters),
            new Point3D(Footprint.BoundingBox.Maximum.X, Footprint.BoundingBox.Maximum.Y, baseElevationMeters + heightMeters));
    }

    /// <summary>Horizontal center retained across rotation and resizing.</summary>
    public Point2D Center { get; }

    /// <summary>Positive width before rotation.</summary>
    public double WidthMeters { get; }

    /// <summary>Positive depth before rotation.</summary>
    public double DepthMeters { get; }

    /// <summary>Finite supported-base elevation.</summary>
    public double BaseElevationMeters { get; }

    /// <summary>Positive vertical height above the base.</summary>
    public double HeightMeters { get; }

    /// <summary>Counter-clockwise plan rotation in the half-open interval [0, 360).</summary>
    public double RotationDegrees { get; }

    /// <summary>Exact rectangular plan outline for area and editor picking.</summary>
    public Polygon Footprint { get; }

    /// <inheritdoc />
    public Bounds3D Bounds { get; }

    /// <summary>
    /// Interactively moves the complete footprint horizontally without changing rotation, dimensions, or elevation.
    /// </summary>
    /// <param name="displacement">Exact plan displacement.</param>
    /// <returns>A new readable geometry.</returns>
    public PlumbingFixtureGeometry Translate(Vector2D displacement) =>
        new(Center + displacement, WidthMeters, DepthMeters, BaseElevationMeters, HeightMeters, RotationDegrees);

    /// <summary>
    /// Applies new rectangular dimensions while preserving center, elevation, and rotation.
    /// </summary>
    /// <returns>A new readable geometry.</returns>
    public PlumbingFixtureGeometry Resize(double widthMeters, double depthMeters, double heightMeters) =>
        new(Center, widthMeters, depthMeters, BaseElevationMeters, heightMeters, RotationDegrees);

    private Polygon CreateFootprint()
    {
        // Corners are laid out axis-aligned around the center in counter-clockwise order; e.g.
        // center (2, 1), width 0.6 and depth 0.4 give (1.7, 0.8), (2.3, 0.8), (2.3, 1.2), (1.7,
        // 1.2).
        var halfWidth = WidthMeters / 2;
        var halfDepth = DepthMeters / 2;
        var footprint = new Polygon([
            new Point2D(Center.X - halfWidth, Center.Y - halfDepth),
            new Point2D(Center.X + halfWidth, Center.Y - halfDepth),
            new Point2D(Center.X + halfWidth, Center.Y + halfDepth),
            new Point2D(Center.X - halfWidth, Center.Y + halfDepth)
        ]);
        // Degrees are turned into radians and the rotation is applied about the center; at exactly
        // zero it is skipped, so the corner coordinates stay as computed.
        return RotationDegrees == 0 ? footprint : footprint.Rotate(RotationDegrees * Math.PI / 180, Center);
    }

    /// <inheritdoc />
    public bool Equals(PlumbingFixtureGeometry? other) =>
        other is not null && Center == other.Center
        && WidthMeters.Equals(other.WidthMeters)
        && DepthMeters.Equals(other.DepthMeters)
        && BaseElevationMeters.Equals(other.BaseElevationMeters)
        && HeightMeters.Equals(other.HeightMeters)
        && RotationDegrees.Equals(other.RotationDegrees);

    /// <inheritdoc />
    public override bool Equals(object? obj) => Equals(obj as PlumbingFixtureGeometry);

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(
        Center, WidthMeters, DepthMeters, BaseElevationMeters, HeightMeters, RotationDegrees);

    private static double NormalizeDegrees(double value)
    {
        // The C# remainder keeps the sign of the dividend, so -90 % 360 is -90 and the correction
        // adds 360 to give 270; 720 gives 0.
        var normalized = value % 360;
        return normalized < 0 ? normalized + 360 : normalized;
    }

    private static void ValidatePositive(double value, string parameterName)
    {
        // The IsFinite test also rejects NaN, which the <= 0 test alone would let through.
        if (!double.IsFinite(value) || value <= 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
