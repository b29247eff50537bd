/*
 * Checks a proposed footprint outline against the thresholds in PolygonEditingOptions and reports
 * every problem as a coded issue, rather than stopping at the first one. Validate returns the
 * issues. CreateValidated builds the Polygon only when there are none, and otherwise throws an
 * exception that carries the whole result.
 */
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

public sealed record PolygonValidationIssue(string Code, string Message);

public sealed record PolygonValidationResult(
    IReadOnlyList<PolygonValidationIssue> Issues)
{
    public bool IsValid => Issues.Count == 0;
}

public sealed class PolygonValidationException : ArgumentException
{
    public PolygonValidationException(PolygonValidationResult result)
        : base(string.Join(" ", result.Issues.Select(issue => issue.Message)))
    {
        Result = result ?? throw new ArgumentNullException(nameof(result));
    }

    public PolygonValidationResult Result { get; }
}

public sealed class PolygonFootprintValidator
{
    private readonly PolygonEditingOptions options;

    public PolygonFootprintValidator(PolygonEditingOptions? options = null)
    {
        // The options are checked once here, so a validator never runs with a non-positive
        // threshold.
        this.options = options ?? new PolygonEditingOptions();
        this.options.Validate();
    }

    public PolygonValidationResult Validate(IEnumerable<Point2D> vertices)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        var points = vertices.ToArray();
        var issues = new List<PolygonValidationIssue>();

        // With fewer than three points, edge lengths and area would mean nothing, so the method
        // returns at once.
        if (points.Length < 3)
        {
            issues.Add(new PolygonValidationIssue(
                "TooFewVertices",
                "A footprint requires at least three vertices."));
            return new PolygonValidationResult(issues);
        }

        for (var index = 0; index < points.Length; index++)
        {
            // The modulo wraps the last edge back to the first vertex: with four points, index 3
            // measures from point 3 to point 0. Repeated consecutive points produce a zero-length
            // edge.
            var length = points[index].DistanceTo(points[(index + 1) % points.Length]);
            if (length < options.MinimumEdgeLengthMeters)
            {
                issues.Add(new PolygonValidationIssue(
                    "EdgeTooShort",
                    $"Edge {index + 1} is {length:0.###} m; minimum is {options.MinimumEdgeLengthMeters:0.###} m."));
            }
        }

        Polygon? polygon = null;
        try
        {
            // An ArgumentException from the Polygon constructor becomes an InvalidPolygon issue,
            // and the area check is then skipped.
            polygon = new Polygon(points);
        }
        catch (ArgumentException error)
        {
            issues.Add(new PolygonValidationIssue("InvalidPolygon", error.Message));
        }

        if (polygon is not null && polygon.Area < options.MinimumAreaSquareMeters)
        {
            issues.Add(new PolygonValidationIssue(
                "AreaTooSmall",
                $"Footprint area is {polygon.Area:0.###} m²; minimum is {options.MinimumAreaSquareMeters:0.###} m²."));
        }

        return new PolygonValidationResult(issues);
    }

    public Polygon CreateValidated(IEnumerable<Point2D> vertices)
    {
        // The input is read into an array once, so Validate and the Polygon constructor see the
        // same points.
        var points = (vertices ?? throw new ArgumentNullException(nameof(vertices))).ToArray();
        var result = Validate(points);
        if (!result.IsValid)
        {
            throw new PolygonValidationException(result);
        }

        return new Polygon(points);
    }
}
