/*
 * Describes an immutable wall shape: a center line, height, thickness and the opening cuts it
 * carries, with a rectangular footprint and 3D bounds worked out once in the constructor. Every
 * edit method builds a new instance through the constructor. Each change to ends, height or
 * openings therefore passes the same checks: opening ids are unique, openings keep their clearance
 * inside the wall's length and stay within its height, and neighboring openings keep clearance
 * from each other.
 */
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

public sealed class WallGeometry : IGeometry
{
    /// <summary>
    /// Lets openings touch their limits within floating-point error.
    /// </summary>
    private const double GeometryTolerance = 1e-9;

    private readonly IReadOnlyList<WallOpeningCut> openings;

    public WallGeometry(
        Point2D start,
        Point2D end,
        double heightMeters,
        double thicknessMeters,
        IEnumerable<WallOpeningCut>? openings = null)
    {
        var centerLine = new LineSegment(start, end);
        if (!double.IsFinite(heightMeters) || heightMeters <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(heightMeters));
        }

        if (!double.IsFinite(thicknessMeters) || thicknessMeters <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(thicknessMeters));
        }

        CenterLine = centerLine;
        HeightMeters = heightMeters;
        ThicknessMeters = thicknessMeters;
        // The openings are copied into a read-only array, so later changes to the caller's
        // sequence do not reach this geometry.
        this.openings = Array.AsReadOnly((openings ?? Array.Empty<WallOpeningCut>()).ToArray());
        ValidateOpenings(centerLine.Length, heightMeters, this.openings);

        // The footprint is the center line offset by half the thickness to each side, so a 0.2 m
        // thick wall gets corners 0.1 m either side of its center line.
        var offset = centerLine.Direction.Normalize()
            .PerpendicularCounterClockwise() * (thicknessMeters / 2);
        Footprint = new Polygon(
        [
            start + offset,
            end + offset,
            end - offset,
            start - offset,
        ]);

        // Bounds span the footprint's box in plan and run from zero up to the wall height.
        Bounds = new Bounds3D(
            new Point3D(
                Footprint.BoundingBox.Minimum.X,
                Footprint.BoundingBox.Minimum.Y,
                0),
            new Point3D(
                Footprint.BoundingBox.Maximum.X,
                Footprint.BoundingBox.Maximum.Y,
                heightMeters));
    }

    public LineSegment CenterLine { get; }

    public Polygon Footprint { get; }

    public double HeightMeters { get; }

    public double ThicknessMeters { get; }

    public double LengthMeters => CenterLine.Length;

    public Bounds3D Bounds { get; }

    public IReadOnlyList<WallOpeningCut> Openings => openings;

    public WallGeometry Translate(Vector2D displacement) => new(
        CenterLine.Start + displacement,
        CenterLine.End + displacement,
        HeightMeters,
        ThicknessMeters,
        openings);

    /// <summary>
    /// Shortening a wall runs the opening checks again, so a stretch that leaves an opening or its
    /// clearance past the new end throws.
    /// </summary>
    public WallGeometry Stretch(WallEnd wallEnd, Point2D point) => wallEnd switch
    {
        WallEnd.Start => new WallGeometry(
            point,
            CenterLine.End,
            HeightMeters,
            ThicknessMeters,
            openings),
        WallEnd.End => new WallGeometry(
            CenterLine.Start,
            point,
            HeightMeters,
            ThicknessMeters,
            openings),
        _ => throw new ArgumentOutOfRangeException(nameof(wallEnd)),
    };

    public WallGeometry ResizeHeight(double heightMeters) => new(
        CenterLine.Start,
        CenterLine.End,
        heightMeters,
        ThicknessMeters,
        openings);

    /// <summary>
    /// An opening whose id is already present makes the constructor throw.
    /// </summary>
    public WallGeometry AddOpening(WallOpeningCut opening) => new(
        CenterLine.Start,
        CenterLine.End,
        HeightMeters,
        ThicknessMeters,
        openings.Append(opening));

    /// <summary>
    /// Replaces the cut that has the same id; if none matches, the openings stay as they are.
    /// </summary>
    public WallGeometry UpdateOpening(WallOpeningCut opening) => new(
        CenterLine.Start,
        CenterLine.End,
        HeightMeters,
        ThicknessMeters,
        openings.Select(existing =>
            existing.OpeningElementId == opening.OpeningElementId
                ? opening
                : existing));

    public WallGeometry RemoveOpening(Guid openingElementId) => new(
        CenterLine.Start,
        CenterLine.End,
        HeightMeters,
        ThicknessMeters,
        openings.Where(opening => opening.OpeningElementId != openingElementId));

    /// <summary>
    /// Each opening spans its distance from start plus or minus half its width. For example, on a 3
    /// m wall a 0.9 m opening at 1.5 m covers 1.05 to 1.95 m; with 0.1 m clearance it must start at
    /// 0.1 m or more and end at 2.9 m or less.
    /// </summary>
    private static void ValidateOpenings(
        double wallLength,
        double wallHeight,
        IReadOnlyList<WallOpeningCut> openingCuts)
    {
        var ids = openingCuts.Select(opening => opening.OpeningElementId).ToHashSet();
        if (ids.Count != openingCuts.Count)
        {
            throw new ArgumentException(
                "Wall opening identifiers must be unique.",
                nameof(openingCuts));
        }

        foreach (var opening in openingCuts)
        {
            var startOffset = opening.DistanceFromStartMeters - (opening.WidthMeters / 2);
            var endOffset = opening.DistanceFromStartMeters + (opening.WidthMeters / 2);
            if (startOffset < opening.RequiredClearanceMeters - GeometryTolerance
                || endOffset > wallLength - opening.RequiredClearanceMeters + GeometryTolerance)
            {
                throw new ArgumentException(
                    "Wall opening extends beyond the wall length.",
                    nameof(openingCuts));
            }

            var top = opening.SillHeightMeters + opening.HeightMeters;
            if (top > wallHeight + GeometryTolerance)
            {
                throw new ArgumentException(
                    "Wall opening extends above the wall.",
                    nameof(openingCuts));
            }
        }

        // After sorting by start only neighbors are compared, using the larger of their two
        // clearances; an opening starting at 2.0 m after one ending at 1.95 m fails a 0.1 m
        // clearance because 2.0 is below 2.05.
        var ordered = openingCuts
            .OrderBy(opening => opening.DistanceFromStartMeters - (opening.WidthMeters / 2))
            .ToArray();
        for (var index = 1; index < ordered.Length; index++)
        {
            var previousEnd = ordered[index - 1].DistanceFromStartMeters
                + (ordered[index - 1].WidthMeters / 2);
            var nextStart = ordered[index].DistanceFromStartMeters
                - (ordered[index].WidthMeters / 2);
            var requiredClearance = Math.Max(
                ordered[index - 1].RequiredClearanceMeters,
                ordered[index].RequiredClearanceMeters);
            if (nextStart < previousEnd + requiredClearance - GeometryTolerance)
            {
                throw new ArgumentException(
                    "Wall openings must maintain their required clearance.",
                    nameof(openingCuts));
            }
        }
    }
}
