/*
 * Describes an electrical device as a box of given width, depth and height centred on a plan point
 * and optionally turned about that centre. The constructor checks every input before it sets any
 * property, stores the rotation normalised to [0, 360), and builds the footprint polygon and 3D
 * bounds once. Translate, Rotate and Resize never change an instance; each goes through the same
 * constructor, so the derived shapes are rebuilt and the same checks apply. Equality compares the
 * six inputs, not the derived shapes.
 */
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

/// <summary>Geometry of a mounted or inserted indoor electrical device.</summary>
public sealed class ElectricalDeviceGeometry : IGeometry,
    IEquatable<ElectricalDeviceGeometry>
{
    public ElectricalDeviceGeometry(Point2D center, double widthMeters,
        double depthMeters, double baseElevationMeters, double heightMeters,
        double rotationDegrees = 0.0)
    {
        ValidatePositive(widthMeters, nameof(widthMeters));
        ValidatePositive(depthMeters, nameof(depthMeters));
        if (!double.IsFinite(baseElevationMeters))
        {
            throw new ArgumentOutOfRangeException(nameof(baseElevationMeters));
        }

        ValidatePositive(heightMeters, nameof(heightMeters));
        if (!double.IsFinite(rotationDegrees))
        {
            throw new ArgumentOutOfRangeException(nameof(rotationDegrees));
        }

        Center = center;
        WidthMeters = widthMeters;
        DepthMeters = depthMeters;
        BaseElevationMeters = baseElevationMeters;
        HeightMeters = heightMeters;
        // The footprint is built from the normalised angle, and equality compares it too, so -90
        // and 270 give equal instances; for example -90 % 360 is -90, and adding 360 gives 270.
        RotationDegrees = NormalizeDegrees(rotationDegrees);
        Footprint = CreateFootprint(center, widthMeters, depthMeters, RotationDegrees);
        // The plan extent is the footprint's bounding box rather than raw width and depth, so a
        // turned device gets a wider box; the vertical extent runs from the base elevation to base
        // plus height.
        Bounds = new Bounds3D(
            new Point3D(
                Footprint.BoundingBox.Minimum.X,
                Footprint.BoundingBox.Minimum.Y,
                baseElevationMeters),
            new Point3D(
                Footprint.BoundingBox.Maximum.X,
                Footprint.BoundingBox.Maximum.Y,
                baseElevationMeters + heightMeters));
    }

    public Point2D Center { get; }
    public double WidthMeters { get; }
    public double DepthMeters { get; }
    public double BaseElevationMeters { get; }
    public double HeightMeters { get; }
    public double RotationDegrees { get; }
    public Polygon Footprint { get; }
    public Bounds3D Bounds { get; }

    public ElectricalDeviceGeometry Translate(Vector2D displacement) =>
        new(Center + displacement, WidthMeters, DepthMeters,
            BaseElevationMeters, HeightMeters, RotationDegrees);

    /// <summary>
    /// The argument is added to the stored angle and the sum is normalised again, so 350 plus 20
    /// becomes 10.
    /// </summary>
    public ElectricalDeviceGeometry Rotate(double degrees) =>
        new(Center, WidthMeters, DepthMeters, BaseElevationMeters,
            HeightMeters, RotationDegrees + degrees);

    /// <summary>
    /// Centre, base elevation and rotation are kept, so the box grows or shrinks about the same
    /// centre.
    /// </summary>
    public ElectricalDeviceGeometry Resize(double widthMeters,
        double depthMeters, double heightMeters) =>
        new(Center, widthMeters, depthMeters, BaseElevationMeters,
            heightMeters, RotationDegrees);

    public bool Equals(ElectricalDeviceGeometry? other) =>
        other is not null &&
        Center == other.Center &&
        WidthMeters.Equals(other.WidthMeters) &&
        DepthMeters.Equals(other.DepthMeters) &&
        BaseElevationMeters.Equals(other.BaseElevationMeters) &&
        HeightMeters.Equals(other.HeightMeters) &&
        RotationDegrees.Equals(other.RotationDegrees);

    public override bool Equals(object? obj) =>
        Equals(obj as ElectricalDeviceGeometry);

    public override int GetHashCode() =>
        HashCode.Combine(
            Center,
            WidthMeters,
            DepthMeters,
            BaseElevationMeters,
            HeightMeters,
            RotationDegrees);

    private static Polygon CreateFootprint(Point2D center, double width,
        double depth, double rotation)
    {
        var halfWidth = width / 2.0;
        var halfDepth = depth / 2.0;
        var local = new Polygon(new[]
        {
            new Point2D(center.X - halfWidth, center.Y - halfDepth),
            new Point2D(center.X + halfWidth, center.Y - halfDepth),
            new Point2D(center.X + halfWidth, center.Y + halfDepth),
            new Point2D(center.X - halfWidth, center.Y + halfDepth)
        });

        // A zero angle returns the axis-aligned rectangle unchanged; any other angle is converted
        // to radians and the corners turn about the centre.
        return rotation == 0.0
            ? local
            : local.Rotate(rotation * Math.PI / 180.0, center);
    }

    private static double NormalizeDegrees(double value)
    {
        // The C# remainder keeps the sign of the dividend, so -450 gives -90 and then 270, while
        // 720 gives 0.
        var normalized = value % 360.0;
        return normalized < 0.0 ? normalized + 360.0 : normalized;
    }

    private static void ValidatePositive(double value, string parameterName)
    {
        // IsFinite rejects NaN and both infinities, and the second test rejects zero and negative
        // sizes.
        if (!double.IsFinite(value) || value <= 0.0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
