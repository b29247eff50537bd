/*
 * Stores one linear dimension between two measured points and derives everything needed to draw it
 * from those values. The constructor checks and normalizes its inputs, then the computed
 * properties build the offset dimension line, the label position and the label text.
 * GetWitnessLines adds the two short lines that join the measured points to the dimension line.
 * Nothing is cached: each access recomputes from Start, End, the offset and the Style.
 */
using TordaVel.Geometry;

namespace TordaVel.Drawing;

/// <summary>Captures one drafted linear dimension measured from model geometry.</summary>
public sealed record DimensionAnnotation
{
    /// <summary>Initializes a dimension annotation.</summary>
    public DimensionAnnotation(
        Guid id,
        Guid? sourceId,
        DimensionKind kind,
        Point2D start,
        Point2D end,
        Vector2D offsetDirection,
        double offsetDistanceMeters,
        DimensionStyle style,
        string? labelOverride = null)
    {
        // An empty identifier is rejected, so the drawing provider's fallback from SourceId to Id
        // always yields a non-empty value.
        if (id == Guid.Empty)
        {
            throw new ArgumentException("A dimension identifier is required.", nameof(id));
        }

        // Points closer than the linear tolerance would give a zero-length measurement with no
        // usable direction, so they are refused.
        if (start.DistanceTo(end) <= GeometryTolerance.DefaultLinearMeters)
        {
            throw new ArgumentException("Dimension start and end points must be distinct.");
        }

        // The direction must be longer than the tolerance before it is normalized. Only its
        // direction is kept, and the distance comes from OffsetDistanceMeters.
        if (offsetDirection.Length <= GeometryTolerance.DefaultLinearMeters)
        {
            throw new ArgumentException(
                "Dimension offset direction must be non-zero.",
                nameof(offsetDirection));
        }

        // Zero is allowed and places the dimension line on the measured line. Negative, infinite
        // and NaN values throw.
        if (!double.IsFinite(offsetDistanceMeters) || offsetDistanceMeters < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(offsetDistanceMeters));
        }

        Id = id;
        SourceId = sourceId;
        Kind = kind;
        Start = start;
        End = end;
        OffsetDirection = offsetDirection.Normalize();
        OffsetDistanceMeters = offsetDistanceMeters;
        Style = style ?? throw new ArgumentNullException(nameof(style));
        // A blank or whitespace-only override becomes null, so Text falls back to the formatted
        // measurement. Any other override is stored trimmed.
        LabelOverride = string.IsNullOrWhiteSpace(labelOverride)
            ? null
            : labelOverride.Trim();
    }

    /// <summary>Gets the stable dimension identifier.</summary>
    public Guid Id { get; }

    /// <summary>Gets the identifier of the modeled element this dimension was derived from.</summary>
    public Guid? SourceId { get; }

    /// <summary>Gets the dimension role.</summary>
    public DimensionKind Kind { get; }

    /// <summary>Gets the measured start point.</summary>
    public Point2D Start { get; }

    /// <summary>Gets the measured end point.</summary>
    public Point2D End { get; }

    /// <summary>Gets the normalized direction from the measured line to the dimension line.</summary>
    public Vector2D OffsetDirection { get; }

    /// <summary>Gets the perpendicular offset distance in meters.</summary>
    public double OffsetDistanceMeters { get; }

    /// <summary>Gets the style used to format and draw the dimension.</summary>
    public DimensionStyle Style { get; }

    /// <summary>Gets an optional manually supplied label overriding the formatted measurement.</summary>
    public string? LabelOverride { get; }

    /// <summary>Gets the measured source line.</summary>
    public LineSegment MeasuredLine => new(Start, End);

    /// <summary>Gets the measured distance in meters.</summary>
    public double MeasuredLengthMeters => Start.DistanceTo(End);

    /// <summary>Gets the vector from the measured start point to the measured end point.</summary>
    public Vector2D MeasuredDirection => End - Start;

    /// <summary>Gets the dimension-line offset vector.</summary>
    public Vector2D DimensionOffset => OffsetDirection * OffsetDistanceMeters;

    /// <summary>Gets the offset dimension line.</summary>
    public LineSegment DimensionLine =>
        new(Start + DimensionOffset, End + DimensionOffset);

    /// <summary>Gets the label location on the dimension line.</summary>
    public Point2D TextLocation =>
        DimensionLine.Start + (DimensionLine.Direction * 0.5);

    /// <summary>Gets the measurement text that will be drawn.</summary>
    public string Text => LabelOverride ?? Style.UnitFormat.Format(MeasuredLengthMeters);

    /// <summary>Gets the two witness lines extending from the measured endpoints.</summary>
    public IReadOnlyList<LineSegment> GetWitnessLines()
    {
        // Example: with offset 0.25, overshoot 0.05 and gap 0.02, each witness line runs from 0.02
        // to 0.30 along the offset direction. It starts just clear of the measured point, crosses
        // the dimension line at 0.25 and ends 0.05 beyond it.
        Vector2D overshoot = OffsetDirection *
            (OffsetDistanceMeters + Style.ExtensionOvershootMeters);
        Vector2D gap = OffsetDirection * Style.ExtensionGapMeters;

        return
        [
            new LineSegment(Start + gap, Start + overshoot),
            new LineSegment(End + gap, End + overshoot),
        ];
    }
}
