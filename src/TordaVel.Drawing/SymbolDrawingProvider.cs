/*
 * Converts each vector primitive of a placed symbol into drawing primitives on one layer, keeping
 * the definition's order. Create loops over the definition's primitives, and CreatePrimitive
 * dispatches each one on its kind. Each builder maps points through Transform, which applies the
 * placement's scale, mirroring, rotation and insertion point. Ellipses, and circles whose
 * placement would distort them, become 32-sided polygons; polylines and paths are split into
 * separate line segments, skipping zero-length ones. Paths are read by ParseMoveLinePath, which
 * understands only move, line and close commands, and every builder returns an empty list when its
 * input lacks points or size.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using TordaVel.BuildingModel;
using TordaVel.Geometry;

namespace TordaVel.Drawing;

public sealed partial class SymbolDrawingProvider
{
    /// <summary>
    /// Vertex count for ellipses and for circles under non-uniform or mirrored placement;
    /// consecutive vertices are 11.25 degrees apart.
    /// </summary>
    private const int EllipseSegments = 32;
    /// <summary>
    /// Opaque white; every stroke, and the fill of text, takes this colour.
    /// </summary>
    private static readonly DrawingColor CanvasSymbolColor = new(255, 255, 255, 255);

    public IReadOnlyList<DrawingPrimitive> Create(SymbolElement symbol, Guid layerId)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        if (layerId == Guid.Empty)
        { throw new ArgumentException("A symbol layer is required.", nameof(layerId)); }

        var primitives = new List<DrawingPrimitive>();
        // A primitive may yield none, one or many drawing primitives; they are appended in order.
        foreach (var primitive in symbol.Definition.Primitives)
        { primitives.AddRange(CreatePrimitive(symbol, primitive, layerId)); }

        return primitives;
    }

    private static IReadOnlyList<DrawingPrimitive> CreatePrimitive(
        SymbolElement symbol,
        SymbolVectorPrimitive primitive,
        Guid layerId)
    {
        // Fill stays null here, so every closed shape is passed isFilled false together with the
        // stroke colour.
        var stroke = CanvasSymbolColor;
        DrawingColor? fill = null;
        // Stroke width never drops below 0.05, even when the style gives zero or a negative
        // thickness.
        var strokeWidth = Math.Max(0.05, primitive.Style.StrokeThicknessMeters);

        // Kinds not listed fall to the last arm and produce nothing.
        return primitive.Kind switch
        {
            SymbolPrimitiveKind.Line => CreateLine(symbol, primitive, layerId, stroke, strokeWidth),
            SymbolPrimitiveKind.Rectangle => CreateRectangle(symbol, primitive, layerId, fill, stroke, strokeWidth),
            SymbolPrimitiveKind.Polygon => CreatePolygon(symbol, primitive.Points.Select(point => Transform(symbol, point)),
                layerId, fill.HasValue, fill ?? stroke, strokeWidth),
            SymbolPrimitiveKind.Polyline => CreatePolyline(symbol, primitive, layerId, stroke, strokeWidth),
            SymbolPrimitiveKind.Circle => CreateCircle(symbol, primitive, layerId, fill, stroke, strokeWidth),
            SymbolPrimitiveKind.Ellipse => CreateEllipse(symbol, primitive, layerId, fill, stroke, strokeWidth),
            SymbolPrimitiveKind.Path => CreatePath(symbol, primitive, layerId, stroke, strokeWidth),
            SymbolPrimitiveKind.Text => CreateText(symbol, primitive, layerId, stroke),
            _ => []
        };
    }

    private static IReadOnlyList<DrawingPrimitive> CreateRectangle(
        SymbolElement symbol,
        SymbolVectorPrimitive primitive,
        Guid layerId,
        DrawingColor? fill,
        DrawingColor stroke,
        double strokeWidth)
    {
        if (primitive.Points.Count == 0 || primitive.WidthMeters <= 0 || primitive.HeightMeters <= 0)
        { return []; }

        // Points[0] is one corner, and the rectangle extends by width along +X and height along +Y
        // in symbol space. Each corner is transformed separately, so rotation and mirroring turn
        // the rectangle as a whole.
        var origin = primitive.Points[0];
        Point2D[] points =
        [
            origin,
            new Point2D(origin.X + primitive.WidthMeters, origin.Y),
            new Point2D(origin.X + primitive.WidthMeters, origin.Y + primitive.HeightMeters),
            new Point2D(origin.X, origin.Y + primitive.HeightMeters)
        ];

        return CreatePolygon(symbol, points.Select(point => Transform(symbol, point)), layerId, fill.HasValue,
            fill ?? stroke, strokeWidth);
    }

    private static IReadOnlyList<DrawingPrimitive> CreateLine(
        SymbolElement symbol,
        SymbolVectorPrimitive primitive,
        Guid layerId,
        DrawingColor color,
        double strokeWidth)
    {
        if (primitive.Points.Count < 2)
        { return []; }

        var start = Transform(symbol, primitive.Points[0]);
        var end = Transform(symbol, primitive.Points[1]);
        // A line that collapses after the transform, for example under zero scale, is dropped.
        if (start.DistanceTo(end) <= 1e-09)
        { return []; }

        return
        [
            new LineDrawingPrimitive(
                Guid.NewGuid(),
                symbol.Id,
                layerId,
                new LineSegment(start, end),
                color,
                strokeWidth)
        ];
    }

    private static IReadOnlyList<DrawingPrimitive> CreatePolyline(
        SymbolElement symbol,
        SymbolVectorPrimitive primitive,
        Guid layerId,
        DrawingColor color,
        double strokeWidth)
    {
        if (primitive.Points.Count < 2)
        { return []; }

        var points = primitive.Points.Select(point => Transform(symbol, point)).ToArray();
        var result = new List<DrawingPrimitive>();
        // Each consecutive pair becomes its own segment; the last point is not joined back to the
        // first.
        for (var index = 0; index + 1 < points.Length; index++)
        {
            if (points[index].DistanceTo(points[index + 1]) <= 1e-09)
            { continue; }
            result.Add(new LineDrawingPrimitive(
                Guid.NewGuid(),
                symbol.Id,
                layerId,
                new LineSegment(points[index], points[index + 1]),
                color,
                strokeWidth));
        }

        return result;
    }

    private static IReadOnlyList<DrawingPrimitive> CreatePolygon(
        SymbolElement symbol,
        IEnumerable<Point2D> points,
        Guid layerId,
        bool isFilled,
        DrawingColor color,
        double strokeWidth)
    {
        // The points are enumerated only once, here, because callers pass lazy Select queries.
        var polygonPoints = points.ToArray();
        if (polygonPoints.Length < 3)
        { return []; }

        return
        [
            new PolygonDrawingPrimitive(
                Guid.NewGuid(),
                symbol.Id,
                layerId,
                new Polygon(polygonPoints),
                isFilled,
                color,
                strokeWidth)
        ];
    }

    private static IReadOnlyList<DrawingPrimitive> CreateCircle(
        SymbolElement symbol,
        SymbolVectorPrimitive primitive,
        Guid layerId,
        DrawingColor? fill,
        DrawingColor stroke,
        double strokeWidth)
    {
        if (primitive.Points.Count == 0 || primitive.RadiusMeters <= 0)
        { return []; }
        // Only a uniform, unmirrored placement keeps a true Circle; otherwise the circle becomes a
        // 32-sided polygon with each vertex transformed.
        if (Math.Abs(symbol.Placement.ScaleX - symbol.Placement.ScaleY) > 1e-09 ||
            symbol.Placement.MirrorX || symbol.Placement.MirrorY)
        {
            return CreateEllipsePolygon(symbol, primitive.Points[0], primitive.RadiusMeters, primitive.RadiusMeters,
                layerId, fill.HasValue, fill ?? stroke, strokeWidth);
        }

        // The radius is scaled by ScaleX, which equals ScaleY within 1e-9 on this path.
        return
        [
            new CircleDrawingPrimitive(
                Guid.NewGuid(),
                symbol.Id,
                layerId,
                new Circle(Transform(symbol, primitive.Points[0]), primitive.RadiusMeters * symbol.Placement.ScaleX),
                fill.HasValue,
                fill ?? stroke,
                strokeWidth)
        ];
    }

    private static IReadOnlyList<DrawingPrimitive> CreateEllipse(
        SymbolElement symbol,
        SymbolVectorPrimitive primitive,
        Guid layerId,
        DrawingColor? fill,
        DrawingColor stroke,
        double strokeWidth)
    {
        if (primitive.Points.Count == 0 || primitive.WidthMeters <= 0 || primitive.HeightMeters <= 0)
        { return []; }

        // Points[0] is the corner of the bounding box. Example: corner (1, 2), width 4 and height
        // 2 give centre (3, 3) with radii 2 and 1.
        var center = new Point2D(
            primitive.Points[0].X + (primitive.WidthMeters / 2),
            primitive.Points[0].Y + (primitive.HeightMeters / 2));
        return CreateEllipsePolygon(symbol, center, primitive.WidthMeters / 2, primitive.HeightMeters / 2,
            layerId, fill.HasValue, fill ?? stroke, strokeWidth);
    }

    private static IReadOnlyList<DrawingPrimitive> CreateEllipsePolygon(
        SymbolElement symbol,
        Point2D center,
        double radiusX,
        double radiusY,
        Guid layerId,
        bool isFilled,
        DrawingColor color,
        double strokeWidth)
    {
        var points = Enumerable.Range(0, EllipseSegments)
            .Select(index =>
            {
                // Vertices start at angle zero, the centre plus radiusX along X, and step by
                // 2π/32; the first vertex is not repeated at the end.
                var angle = (Math.PI * 2 * index) / EllipseSegments;
                return Transform(symbol, new Point2D(
                    center.X + (Math.Cos(angle) * radiusX),
                    center.Y + (Math.Sin(angle) * radiusY)));
            })
            .ToArray();
        return CreatePolygon(symbol, points, layerId, isFilled, color, strokeWidth);
    }

    private static IReadOnlyList<DrawingPrimitive> CreatePath(
        SymbolElement symbol,
        SymbolVectorPrimitive primitive,
        Guid layerId,
        DrawingColor color,
        double strokeWidth)
    {
        // Points come back in symbol space and are transformed only after parsing, so relative
        // commands accumulate before any scaling.
        var subpathStarts = new List<int>();
        var points = ParseMoveLinePath(primitive.PathData, subpathStarts).Select(point => Transform(symbol, point)).ToArray();
        if (points.Length < 2)
        { return []; }

        var result = new List<DrawingPrimitive>();
        // Same splitting as CreatePolyline; a Z in the data has already appended the subpath's first
        // point again, closing the outline, and no segment joins one subpath to the next.
        for (var index = 0; index + 1 < points.Length; index++)
        {
            if (subpathStarts.Contains(index + 1) || points[index].DistanceTo(points[index + 1]) <= 1e-09)
            { continue; }
            result.Add(new LineDrawingPrimitive(
                Guid.NewGuid(),
                symbol.Id,
                layerId,
                new LineSegment(points[index], points[index + 1]),
                color,
                strokeWidth));
        }

        return result;
    }

    private static IReadOnlyList<DrawingPrimitive> CreateText(
        SymbolElement symbol,
        SymbolVectorPrimitive primitive,
        Guid layerId,
        DrawingColor color)
    {
        // Text that is empty or only whitespace is dropped.
        if (primitive.Points.Count == 0 || string.IsNullOrWhiteSpace(primitive.Text))
        { return []; }

        // The size estimates are fixed and do not follow the placement's scale.
        return
        [
            new TextDrawingPrimitive(
                Guid.NewGuid(),
                symbol.Id,
                layerId,
                Transform(symbol, primitive.Points[0]),
                primitive.Text,
                estimatedWidthMeters: 1.5,
                estimatedHeightMeters: 0.2,
                colorOverride: color)
        ];
    }

    private static Point2D Transform(SymbolElement symbol, Point2D point)
    {
        var placement = symbol.Placement;
        // Example: definition insertion point (1, 1), point (3, 1), scale 2, no rotation and
        // placement insertion (10, 0) give relative (2, 0), scaled (4, 0) and result (14, 0). With
        // MirrorX the scaled point is (-4, 0) and the result is (6, 0).
        var relative = point - symbol.Definition.InsertionPoint;
        var scaled = new Point2D(
            relative.X * placement.ScaleX * (placement.MirrorX ? -1 : 1),
            relative.Y * placement.ScaleY * (placement.MirrorY ? -1 : 1));
        // Mirroring and scaling come before rotation, so a mirror flips the symbol's own axes
        // rather than the page's. Subtracting default(Point2D) turns the insertion point into an
        // offset.
        return scaled.Rotate(placement.RotationRadians) + (placement.InsertionPoint - default(Point2D));
    }

    private static IReadOnlyList<Point2D> ParseMoveLinePath(string pathData, List<int> subpathStarts)
    {
        if (string.IsNullOrWhiteSpace(pathData))
        { return []; }

        // Tokens are single M, L or Z letters in either case, or numbers with an optional sign,
        // fraction and exponent. Whitespace and commas never become tokens, and "1-2" splits into
        // 1 and -2.
        var tokens = PathTokenPattern().Matches(pathData).Select(match => match.Value).ToArray();
        var points = new List<Point2D>();
        // command stays empty until the first letter, so any leading numbers are skipped one at a
        // time.
        var command = "";
        var index = 0;
        var current = new Point2D(0, 0);
        while (index < tokens.Length)
        {
            if (char.IsLetter(tokens[index][0]))
            {
                command = tokens[index++];
                // Z appends the start of the current subpath.
                if (command.Equals("Z", StringComparison.OrdinalIgnoreCase) && points.Count > 0)
                { points.Add(points[subpathStarts.Count > 0 ? subpathStarts[^1] : 0]); }
                continue;
            }
            // Numbers that follow Z, or come before any command, are skipped one at a time.
            if (!command.Equals("M", StringComparison.OrdinalIgnoreCase) &&
                !command.Equals("L", StringComparison.OrdinalIgnoreCase))
            {
                index++;
                continue;
            }
            // A lone trailing number without its pair ends parsing.
            if (index + 1 >= tokens.Length)
            { break; }
            // Invariant culture keeps "." as the decimal separator whatever the thread's culture.
            var x = double.Parse(tokens[index++], CultureInfo.InvariantCulture);
            var y = double.Parse(tokens[index++], CultureInfo.InvariantCulture);
            // Lowercase commands are relative to the previous point, uppercase ones absolute.
            // Example: "M 1 2 l 3 0 z" gives (1, 2), (4, 2), (1, 2).
            current = command == command.ToLowerInvariant()
                ? new Point2D(current.X + x, current.Y + y)
                : new Point2D(x, y);
            points.Add(current);
            // As in SVG, further pairs after a move are read as lines, keeping the move's relative
            // or absolute mode.
            if (command.Equals("M", StringComparison.OrdinalIgnoreCase))
            { subpathStarts.Add(points.Count - 1); command = command == "m" ? "l" : "L"; }
        }

        return points;
    }

    /// <summary>
    /// Accepts "#RRGGBB", "#AARRGGBB" with alpha first, or a few colour names in any case; blank
    /// input and unknown names give opaque white. Example: "#80FF0000" gives red 255, green 0, blue
    /// 0 and alpha 128. Characters that are not hex digits make byte.Parse throw FormatException.
    /// </summary>
    private static DrawingColor ParseColor(string color)
    {
        if (string.IsNullOrWhiteSpace(color))
        { return new DrawingColor(255, 255, 255, 255); }

        var value = color.Trim();
        // The "is 7 or 9" pattern binds tighter than &&, so both lengths require the leading '#'.
        if (value.StartsWith('#') && value.Length is 7 or 9)
        {
            var offset = value.Length == 9 ? 3 : 1;
            var alpha = value.Length == 9 ? byte.Parse(value[1..3], NumberStyles.HexNumber, CultureInfo.InvariantCulture) : (byte)255;
            var red = byte.Parse(value[offset..(offset + 2)], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            var green = byte.Parse(value[(offset + 2)..(offset + 4)], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            var blue = byte.Parse(value[(offset + 4)..(offset + 6)], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return new DrawingColor(red, green, blue, alpha);
        }
        return value.ToLowerInvariant() switch
        {
            "black" => new DrawingColor(0, 0, 0, 255),
            "white" => new DrawingColor(255, 255, 255, 255),
            "red" => new DrawingColor(255, 0, 0, 255),
            "green" => new DrawingColor(0, 128, 0, 255),
            "blue" => new DrawingColor(0, 0, 255, 255),
            "orange" => new DrawingColor(255, 165, 0, 255),
            "yellow" => new DrawingColor(255, 255, 0, 255),
            "gray" or "grey" => new DrawingColor(128, 128, 128, 255),
            _ => new DrawingColor(255, 255, 255, 255)
        };
    }

    /// <summary>
    /// Blank input means no colour at all, rather than white.
    /// </summary>
    private static DrawingColor? ParseOptionalColor(string color) =>
        string.IsNullOrWhiteSpace(color) ? null : ParseColor(color);

    /// <summary>
    /// The source generator builds this regex at compile time; its two alternatives are the path
    /// command letters and a decimal number.
    /// </summary>
    [GeneratedRegex(@"[MmLlZz]|[-+]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][-+]?\d+)?")]
    private static partial Regex PathTokenPattern();
}
