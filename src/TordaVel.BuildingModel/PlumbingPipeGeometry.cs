/*
 * Holds an immutable pipe route: a plan polyline of at least two points, start and end design
 * elevations, and a positive nominal diameter. The constructor validates every input and derives
 * plan length, 3D length, slope and a bounding box once, so each instance is consistent with
 * itself. Translate returns a new validated instance instead of mutating this one. PlumbingPipe
 * reads Slope for its system checks and LengthMeters and Points for material counts.
 */
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

/// <summary>
/// Immutable exact plan route with independent supply/drain design elevations.
/// The polyline is a centerline; conservative lifecycle bounds add half the pipe diameter on every axis.
/// The drawn route is the canonical translatable geometry; endpoint elevations remain stationary.
/// </summary>
public sealed class PlumbingPipeGeometry : IGeometry, IEquatable<PlumbingPipeGeometry>
{
    /// <summary>
    /// Private copy of the caller's points; Points exposes it read-only, so the route cannot change
    /// after construction.
    /// </summary>
    private readonly Point2D[] points;

    /// <summary>
    /// Initializes a plumbing pipe route.
    /// </summary>
    /// <param name="points">At least two distinct plan vertices, interpreted as finite-thickness segments.</param>
    /// <param name="startElevationMeters">Design elevation of the first vertex.</param>
    /// <param name="endElevationMeters">Design elevation of the final vertex.</param>
    /// <param name="nominalDiameterMeters">Positive nominal pipe diameter for profile and bounds.</param>
    public PlumbingPipeGeometry(
        IEnumerable<Point2D> points,
        double startElevationMeters,
        double endElevationMeters,
        double nominalDiameterMeters)
    {
        ArgumentNullException.ThrowIfNull(points);
        // ToArray enumerates the input once and copies it, so later changes to the caller's
        // collection cannot alter this route.
        this.points = points.ToArray();
        if (this.points.Length < 2)
        {
            throw new ArgumentException("A plumbing route requires at least two points.", nameof(points));
        }

        for (var index = 1; index < this.points.Length; index++)
        {
            // Only neighbouring points must be more than 1e-9 apart; a later vertex may repeat an
            // earlier non-adjacent one. Every segment therefore has positive length, and so does
            // the plan run.
            if (this.points[index - 1].DistanceTo(this.points[index]) <= 1e-9)
            {
                throw new ArgumentException("Adjacent plumbing route points must be distinct.", nameof(points));
            }
        }

        if (!double.IsFinite(startElevationMeters))
        {
            throw new ArgumentOutOfRangeException(nameof(startElevationMeters));
        }

        if (!double.IsFinite(endElevationMeters))
        {
            throw new ArgumentOutOfRangeException(nameof(endElevationMeters));
        }

        if (!double.IsFinite(nominalDiameterMeters) || nominalDiameterMeters <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(nominalDiameterMeters));
        }

        StartElevationMeters = startElevationMeters;
        EndElevationMeters = endElevationMeters;
        NominalDiameterMeters = nominalDiameterMeters;
        Points = Array.AsReadOnly(this.points);
        // Plan length is the sum of all segment lengths, not the straight distance from first to
        // last vertex; e.g. (0,0), (3,0), (3,4) gives 3 + 4 = 7.
        PlanLengthMeters = this.points.Zip(this.points.Skip(1), (first, second) => first.DistanceTo(second)).Sum();
        // The rise is spread along the whole run: with a 7 m plan and elevations 1.00 and 0.90,
        // length is sqrt(49 + 0.01), about 7.0007 m.
        LengthMeters = Math.Sqrt((PlanLengthMeters * PlanLengthMeters) + Math.Pow(endElevationMeters - startElevationMeters, 2));
        // Slope is rise over plan run and is negative when the route falls; the same example gives
        // -0.1 / 7, about -0.0143. The zero branch guards the division.
        Slope = PlanLengthMeters <= 1e-9
            ? 0
            : (endElevationMeters - startElevationMeters) / PlanLengthMeters;
        // Half the diameter widens the box on X, Y and elevation alike; with diameter 0.1 the
        // example route spans (-0.05, -0.05, 0.85) to (3.05, 4.05, 1.05).
        var halfDiameter = nominalDiameterMeters / 2;
        Bounds = new Bounds3D(
            new Point3D(
                this.points.Min(point => point.X) - halfDiameter,
                this.points.Min(point => point.Y) - halfDiameter,
                Math.Min(startElevationMeters, endElevationMeters) - halfDiameter),
            new Point3D(
                this.points.Max(point => point.X) + halfDiameter,
                this.points.Max(point => point.Y) + halfDiameter,
                Math.Max(startElevationMeters, endElevationMeters) + halfDiameter));
    }

    /// <summary>Plan centerline route coordinates in order.</summary>
    public IReadOnlyList<Point2D> Points { get; }

    /// <summary>Design elevation of the first point.</summary>
    public double StartElevationMeters { get; }

    /// <summary>Design elevation of the final point.</summary>
    public double EndElevationMeters { get; }

    /// <summary>Nominal inside pipe diameter used for length-independent bounds enlargement.</summary>
    public double NominalDiameterMeters { get; }

    /// <summary>Horizontal run from the first to last polyline vertex.</summary>
    public double PlanLengthMeters { get; }

    /// <summary>Three-dimensional route length derived from slope rise and run.</summary>
    public double LengthMeters { get; }

    /// <summary>Exact rise divided by run; zero means the pipe lies on one level.</summary>
    public double Slope { get; }

    /// <inheritdoc />
    public Bounds3D Bounds { get; }

    /// <summary>
    /// Interactively moves the whole route horizontally without changing elevations or changing connectivity.
    /// </summary>
    /// <param name="displacement">Exact plan displacement.</param>
    /// <returns>A new readable pipe geometry.</returns>
    public PlumbingPipeGeometry Translate(Vector2D displacement) =>
        new(points.Select(point => point + displacement), StartElevationMeters, EndElevationMeters, NominalDiameterMeters);

    /// <inheritdoc />
    public bool Equals(PlumbingPipeGeometry? other) =>
        other is not null && StartElevationMeters.Equals(other.StartElevationMeters)
        && EndElevationMeters.Equals(other.EndElevationMeters)
        && NominalDiameterMeters.Equals(other.NominalDiameterMeters)
        && points.SequenceEqual(other.points);

    /// <inheritdoc />
    public override bool Equals(object? obj) => Equals(obj as PlumbingPipeGeometry);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Hashes the same inputs Equals compares, in the same order; derived values are left out
        // because they follow from these. Comparison is exact, so routes that differ by any
        // rounding are unequal.
        var hash = new HashCode();
        hash.Add(StartElevationMeters);
        hash.Add(EndElevationMeters);
        hash.Add(NominalDiameterMeters);
        foreach (var point in points)
        {
            hash.Add(point);
        }

        return hash.ToHashCode();
    }
}
