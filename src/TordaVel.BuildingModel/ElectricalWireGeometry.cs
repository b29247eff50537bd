/*
 * Immutable plan-space polyline for a wire route, with at least two points and no adjacent pair
 * closer than 1e-9. The constructor copies the input and derives length and bounds once, so both
 * stay consistent with the points. Translate builds a new instance through the same constructor,
 * so every check runs again. Equality and hashing both use elevation and the ordered points.
 */
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

/// <summary>
/// Polyline geometry representing a routed electrical conductor in plan space.
/// </summary>
public sealed class ElectricalWireGeometry : IGeometry, IEquatable<ElectricalWireGeometry>
{
    /// <summary>
    /// ToArray copies the input, so later changes to the caller's collection do not reach this
    /// geometry.
    /// </summary>
    private readonly Point2D[] points;

    /// <summary>
    /// Initializes wire geometry from at least two plan points.
    /// </summary>
    /// <param name="points">The ordered wire route points.</param>
    /// <param name="elevationMeters">The wire elevation above the floor.</param>
    public ElectricalWireGeometry(
        IEnumerable<Point2D> points,
        double elevationMeters = 0)
    {
        ArgumentNullException.ThrowIfNull(points);
        this.points = points.ToArray();
        if (this.points.Length < 2)
        {
            throw new ArgumentException("A wire route requires at least two points.", nameof(points));
        }

        // Repeated points would add zero-length segments; a route that comes back to an earlier,
        // non-adjacent point still passes.
        for (var index = 1; index < this.points.Length; index++)
        {
            if (this.points[index - 1].DistanceTo(this.points[index]) <= 1e-9)
            {
                throw new ArgumentException("Adjacent wire route points must be distinct.", nameof(points));
            }
        }

        if (double.IsNaN(elevationMeters) || double.IsInfinity(elevationMeters))
        {
            throw new ArgumentOutOfRangeException(nameof(elevationMeters));
        }

        ElevationMeters = elevationMeters;
        Points = Array.AsReadOnly(this.points);
        // Adds the length of each segment; for (0,0), (3,0), (3,4) that is 3 + 4 = 7.
        LengthMeters = this.points.Zip(this.points.Skip(1), static (a, b) => a.DistanceTo(b)).Sum();
        // The box is flat: both corners sit at the wire elevation, so for the route above it runs
        // from (0,0,e) to (3,4,e).
        Bounds = new Bounds3D(
            new Point3D(this.points.Min(static p => p.X), this.points.Min(static p => p.Y), elevationMeters),
            new Point3D(this.points.Max(static p => p.X), this.points.Max(static p => p.Y), elevationMeters));
    }

    /// <summary>Gets the immutable route points.</summary>
    public IReadOnlyList<Point2D> Points { get; }

    /// <summary>Gets the wire elevation above the floor in meters.</summary>
    public double ElevationMeters { get; }

    /// <summary>Gets the total route length in meters.</summary>
    public double LengthMeters { get; }

    /// <summary>Gets the axis-aligned three-dimensional boundary.</summary>
    public Bounds3D Bounds { get; }

    /// <summary>
    /// Applies a planar displacement to all route vertices.
    /// </summary>
    /// <param name="displacement">The displacement vector.</param>
    /// <returns>New translated geometry.</returns>
    public ElectricalWireGeometry Translate(Vector2D displacement)
    {
        return new ElectricalWireGeometry(points.Select(point => point + displacement), ElevationMeters);
    }

    /// <inheritdoc />
    public bool Equals(ElectricalWireGeometry? other)
    {
        // Points are compared in order, so the same route stored in reverse is not equal.
        return other is not null
            && ElevationMeters.Equals(other.ElevationMeters)
            && points.SequenceEqual(other.points);
    }

    /// <inheritdoc />
    public override bool Equals(object? obj) => Equals(obj as ElectricalWireGeometry);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(ElevationMeters);
        // Points are hashed in the same order Equals compares them, so equal geometries always
        // hash the same.
        foreach (var point in points)
        {
            hash.Add(point);
        }

        return hash.ToHashCode();
    }
}
