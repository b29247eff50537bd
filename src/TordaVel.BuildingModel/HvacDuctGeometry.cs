/*
 * Holds an immutable duct route: a polyline in plan plus start and end elevations and a
 * cross-section. The constructor copies the points, rejects coincident neighbours, non-finite
 * elevations and non-positive sizes, then derives the plan length, the sloped length and a 3D
 * bounding box once. Translate rebuilds through the same constructor, so a moved route is checked
 * and measured again. Equality and hashing use only the stored inputs, never the derived values.
 */
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

/// <summary>Immutable horizontal duct route plus start and end elevations.</summary>
public sealed class HvacDuctGeometry : IGeometry, IEquatable<HvacDuctGeometry>
{
    /// <summary>Creates a non-branching duct section with duplicate-free horizontal route geometry and positive cross-section.</summary>
    /// <param name="points">Two or more distinct adjacent route points in meters.</param>
    /// <param name="startElevationMeters">Start elevation in meters.</param>
    /// <param name="endElevationMeters">End elevation in meters.</param>
    /// <param name="shape">Rectangular-family dimensions or circular diameter interpretation.</param>
    /// <param name="widthMeters">Complete positive duct width in meters.</param>
    /// <param name="heightMeters">Complete positive duct height in meters.</param>
    /// <param name="diameterMeters">Required for round and oval shapes, ignored otherwise.</param>
    /// <exception cref="ArgumentNullException">Thrown when points are null.</exception>
    /// <exception cref="ArgumentException">Thrown for too few points or any zero-length adjacent segment.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Thrown for invalid elevation or cross-section values.</exception>
    public HvacDuctGeometry(
        IEnumerable<Point2D> points,
        double startElevationMeters,
        double endElevationMeters,
        HvacDuctShape shape,
        double widthMeters,
        double heightMeters,
        double diameterMeters = 0)
    {
        ArgumentNullException.ThrowIfNull(points);
        // Copying into a private array means later changes to the caller's sequence cannot alter
        // this route.
        this.points = points.ToArray();
        if (this.points.Length < 2)
        {
            throw new ArgumentException("An HVAC duct route requires at least two points.", nameof(points));
        }

        for (var index = 1; index < this.points.Length; index++)
        {
            // Only neighbouring points are compared; a distance at or below 1e-9 counts as a
            // repeat. Non-adjacent points may coincide, so a route may cross or return to itself.
            if (this.points[index - 1].DistanceTo(this.points[index]) <= 1e-9)
            {
                throw new ArgumentException("Adjacent HVAC duct route points must be distinct.", nameof(points));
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

        if (!double.IsFinite(widthMeters) || widthMeters <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(widthMeters));
        }

        if (!double.IsFinite(heightMeters) || heightMeters <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(heightMeters));
        }

        // Round and Flex must have a positive finite diameter. Other shapes keep whatever diameter
        // was passed, zero by default, and it still takes part in equality and hashing.
        bool circular = shape is HvacDuctShape.Round or HvacDuctShape.Flex;
        if (circular && (!double.IsFinite(diameterMeters) || diameterMeters <= 0))
        {
            throw new ArgumentOutOfRangeException(nameof(diameterMeters));
        }

        Points = Array.AsReadOnly(this.points);
        StartElevationMeters = startElevationMeters;
        EndElevationMeters = endElevationMeters;
        Shape = shape;
        WidthMeters = widthMeters;
        HeightMeters = heightMeters;
        DiameterMeters = diameterMeters;
        // Sums each segment's plan distance: points (0,0), (3,0), (3,4) give 3 + 4 = 7.
        PlanLengthMeters = this.points.Zip(this.points.Skip(1), (first, second) => first.DistanceTo(second)).Sum();
        // Treats the rise as spread along the whole run: a plan length of 4 with elevations 2.5
        // and 5.5 gives a rise of 3, so the length is sqrt(16 + 9) = 5.
        LengthMeters = Math.Sqrt(
            (PlanLengthMeters * PlanLengthMeters) + Math.Pow(endElevationMeters - startElevationMeters, 2));
        // A rectangular-family duct may point in any plan direction, so the larger of width and
        // height is used as the plan margin: width 0.4 and height 0.2 give 0.2. Its vertical
        // margin is half the height, here 0.1. A circular duct of diameter 0.3 gets 0.15 both
        // ways.
        double planMargin = circular ? diameterMeters / 2 : Math.Max(widthMeters, heightMeters) / 2;
        double verticalMargin = circular ? diameterMeters / 2 : heightMeters / 2;
        // Pads the extreme route points by the plan margin on both X and Y, and pads the lower and
        // higher of the two elevations by the vertical margin.
        Bounds = new Bounds3D(
            new Point3D(
                this.points.Min(point => point.X) - planMargin,
                this.points.Min(point => point.Y) - planMargin,
                Math.Min(startElevationMeters, endElevationMeters) - verticalMargin),
            new Point3D(
                this.points.Max(point => point.X) + planMargin,
                this.points.Max(point => point.Y) + planMargin,
                Math.Max(startElevationMeters, endElevationMeters) + verticalMargin));
    }

    private readonly Point2D[] points;

    /// <summary>
    /// A read-only view over the private array, so callers cannot change the route through it.
    /// </summary>
    public IReadOnlyList<Point2D> Points { get; }
    public double StartElevationMeters { get; }
    public double EndElevationMeters { get; }
    public HvacDuctShape Shape { get; }
    public double WidthMeters { get; }
    public double HeightMeters { get; }
    public double DiameterMeters { get; }
    public double PlanLengthMeters { get; }
    public double LengthMeters { get; }
    public Bounds3D Bounds { get; }

    /// <summary>Moves the route horizontally, keeping its elevations.</summary>
    /// <param name="displacement">Horizontal plan translation in meters.</param>
    /// <returns>Replacement route while preserving shape and cross-section.</returns>
    public HvacDuctGeometry Translate(Vector2D displacement) => new(
        points.Select(point => point + displacement),
        StartElevationMeters,
        EndElevationMeters,
        Shape,
        WidthMeters,
        HeightMeters,
        DiameterMeters);

    /// <summary>
    /// Compares the inputs one by one, and the points by exact sequence order. Derived length and
    /// bounds follow from these inputs, so they need no separate comparison.
    /// </summary>
    public bool Equals(HvacDuctGeometry? other) =>
        other is not null
        && StartElevationMeters.Equals(other.StartElevationMeters)
        && EndElevationMeters.Equals(other.EndElevationMeters)
        && Shape == other.Shape
        && WidthMeters.Equals(other.WidthMeters)
        && HeightMeters.Equals(other.HeightMeters)
        && DiameterMeters.Equals(other.DiameterMeters)
        && points.SequenceEqual(other.points);

    public override bool Equals(object? obj) => Equals(obj as HvacDuctGeometry);

    /// <summary>
    /// Hashes the same fields that Equals compares, point by point in order, so equal routes give
    /// equal codes.
    /// </summary>
    public override int GetHashCode()
    {
        var code = new HashCode();
        code.Add(StartElevationMeters);
        code.Add(EndElevationMeters);
        code.Add(Shape);
        code.Add(WidthMeters);
        code.Add(HeightMeters);
        code.Add(DiameterMeters);
        foreach (Point2D point in points)
        {
            code.Add(point);
        }

        return code.ToHashCode();
    }
}
