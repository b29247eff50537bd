/*
 * Describes one drawable shape of a symbol, checked and normalized at construction. Only Path
 * primitives may have no points, and width, height and radius must be finite and non-negative.
 * Bounds turns the points into an axis-aligned box, using the kind to decide how those sizes
 * extend them.
 */
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

/// <summary>
/// Represents a renderer-neutral vector primitive inside a source-derived symbol definition.
/// </summary>
public sealed record SymbolVectorPrimitive
{
    public SymbolVectorPrimitive(
        SymbolPrimitiveKind kind,
        IEnumerable<Point2D> points,
        string layer = "Default",
        SymbolPrimitiveStyle? style = null,
        double widthMeters = 0.0,
        double heightMeters = 0.0,
        double radiusMeters = 0.0,
        string? text = null,
        string? pathData = null)
    {
        // Copying into a new array means later changes to the caller's collection cannot alter
        // Points; a null sequence throws.
        Point2D[] copiedPoints = points?.ToArray() ?? throw new ArgumentNullException(nameof(points));
        if (copiedPoints.Length == 0 && kind != SymbolPrimitiveKind.Path)
        {
            throw new ArgumentException("A symbol primitive requires at least one point.", nameof(points));
        }

        ValidateNonNegative(widthMeters, nameof(widthMeters));
        ValidateNonNegative(heightMeters, nameof(heightMeters));
        ValidateNonNegative(radiusMeters, nameof(radiusMeters));
        ArgumentException.ThrowIfNullOrWhiteSpace(layer);
        this.Kind = kind;
        this.Points = Array.AsReadOnly(copiedPoints);
        this.Layer = layer.Trim();
        // A missing style gets the default stroke color and thickness.
        this.Style = style ?? new SymbolPrimitiveStyle();
        this.WidthMeters = widthMeters;
        this.HeightMeters = heightMeters;
        this.RadiusMeters = radiusMeters;
        // Blank text and path data become null; non-blank values are kept untrimmed, unlike Layer.
        this.Text = string.IsNullOrWhiteSpace(text) ? null : text;
        this.PathData = string.IsNullOrWhiteSpace(pathData) ? null : pathData;
    }

    public SymbolPrimitiveKind Kind { get; }
    public IReadOnlyList<Point2D> Points { get; }
    public string Layer { get; }
    public SymbolPrimitiveStyle Style { get; }
    public double WidthMeters { get; }
    public double HeightMeters { get; }
    public double RadiusMeters { get; }
    public string? Text { get; }
    public string? PathData { get; }

    internal BoundingBox Bounds
    {
        get
        {
            List<Point2D> candidates = [.. Points];
            // For rectangles and ellipses Points[0] is one corner and the opposite corner lies
            // width and height away, e.g. (1,2) with width 3 and height 4 gives a box from (1,2)
            // to (4,6).
            if (Kind is SymbolPrimitiveKind.Rectangle or SymbolPrimitiveKind.Ellipse && Points.Count > 0)
            {
                candidates.Add(new Point2D(Points[0].X + WidthMeters, Points[0].Y + HeightMeters));
            }
            else if (Kind == SymbolPrimitiveKind.Circle && Points.Count > 0)
            {
                // A circle treats Points[0] as its center and adds both extreme corners: center
                // (0,0) with radius 2 spans (-2,-2) to (2,2).
                candidates.Add(new Point2D(Points[0].X - RadiusMeters, Points[0].Y - RadiusMeters));
                candidates.Add(new Point2D(Points[0].X + RadiusMeters, Points[0].Y + RadiusMeters));
            }

            if (candidates.Count == 0)
            {
                // A Path with no points reports a zero-size box at the origin instead of calling
                // Min on an empty list, which would throw.
                return new BoundingBox(new Point2D(0.0, 0.0), new Point2D(0.0, 0.0));
            }

            return new BoundingBox(
                new Point2D(candidates.Min(point => point.X), candidates.Min(point => point.Y)),
                new Point2D(candidates.Max(point => point.X), candidates.Max(point => point.Y)));
        }
    }

    private static void ValidateNonNegative(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value < 0.0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
