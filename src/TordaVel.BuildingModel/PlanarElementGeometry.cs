/*
 * Stores an immutable footprint polygon with a base elevation, a height and an optional edge
 * offset. The constructor validates the numbers and precomputes the 3D bounds once. Each change
 * method returns a new instance that copies every other value, so a shared instance is never
 * altered. Equality compares the four stored inputs; the bounds are derived from them and are not
 * compared.
 */
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

public sealed class PlanarElementGeometry : IGeometry, IEquatable<PlanarElementGeometry>
{
    public PlanarElementGeometry(
        Polygon footprint,
        double baseElevationMeters,
        double heightMeters,
        double edgeOffsetMeters = 0d)
    {
        Footprint = footprint ?? throw new ArgumentNullException(nameof(footprint));
        if (!double.IsFinite(baseElevationMeters))
        {
            throw new ArgumentOutOfRangeException(nameof(baseElevationMeters));
        }

        if (!double.IsFinite(heightMeters) || heightMeters <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(heightMeters));
        }

        // An offset of zero is allowed and is the default; a negative value is rejected.
        if (!double.IsFinite(edgeOffsetMeters) || edgeOffsetMeters < 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(edgeOffsetMeters));
        }

        BaseElevationMeters = baseElevationMeters;
        HeightMeters = heightMeters;
        EdgeOffsetMeters = edgeOffsetMeters;
        // The plan box grows by the offset on every side. For a box from (0,0) to (10,4), an
        // offset of 0.5, base 3 and height 0.25, the bounds run from (-0.5,-0.5,3) to
        // (10.5,4.5,3.25).
        Bounds = new(
            new Point3D(footprint.BoundingBox.Minimum.X - edgeOffsetMeters, footprint.BoundingBox.Minimum.Y - edgeOffsetMeters, baseElevationMeters),
            new Point3D(footprint.BoundingBox.Maximum.X + edgeOffsetMeters, footprint.BoundingBox.Maximum.Y + edgeOffsetMeters, baseElevationMeters + heightMeters));
    }

    public Polygon Footprint { get; }
    public double BaseElevationMeters { get; }
    public double HeightMeters { get; }
    public double EdgeOffsetMeters { get; }

    public double AreaSquareMeters => Footprint.Area;
    public double PerimeterMeters => Footprint.Perimeter;
    /// <summary>
    /// Taken along the X axis from the footprint's bounding box, without the edge offset; it need
    /// not be the longer side.
    /// </summary>
    public double LengthMeters => Footprint.BoundingBox.Maximum.X - Footprint.BoundingBox.Minimum.X;
    public double WidthMeters => Footprint.BoundingBox.Maximum.Y - Footprint.BoundingBox.Minimum.Y;
    public Bounds3D Bounds { get; }

    public PlanarElementGeometry Translate(Vector2D displacement)
        => new(Footprint.Translate(displacement), BaseElevationMeters, HeightMeters, EdgeOffsetMeters);

    public PlanarElementGeometry ReplaceFootprint(Polygon footprint)
        => new(footprint, BaseElevationMeters, HeightMeters, EdgeOffsetMeters);

    public PlanarElementGeometry ResizeVerticalExtent(double baseElevationMeters, double heightMeters)
        => new(Footprint, baseElevationMeters, heightMeters, EdgeOffsetMeters);

    public PlanarElementGeometry ReplaceEdgeOffset(double edgeOffsetMeters)
        => new(Footprint, BaseElevationMeters, HeightMeters, edgeOffsetMeters);

    /// <summary>
    /// The doubles are compared exactly with no tolerance, so values that differ only by rounding
    /// count as different.
    /// </summary>
    public bool Equals(PlanarElementGeometry? other)
        => other is not null &&
           Footprint.Equals(other.Footprint) &&
           BaseElevationMeters.Equals(other.BaseElevationMeters) &&
           HeightMeters.Equals(other.HeightMeters) &&
           EdgeOffsetMeters.Equals(other.EdgeOffsetMeters);

    public override bool Equals(object? obj) => Equals(obj as PlanarElementGeometry);
    /// <summary>
    /// Hashes the same four values that Equals compares, so equal instances produce equal hash
    /// codes.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(Footprint, BaseElevationMeters, HeightMeters, EdgeOffsetMeters);
}
