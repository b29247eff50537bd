/*
 * Turns a stored room annotation into a fixed-height text primitive, its width scaled by the
 * trimmed label length.
 */
using TordaVel.Geometry;
namespace TordaVel.Drawing;

public sealed record RoomLabelAnnotation(Guid Id, Guid RoomId, Point2D Anchor, string Text);

/// <summary>Converts a persisted room annotation into a durable scene text primitive.</summary>
public sealed class RoomLabelDrawingProvider
{
    private const double CharacterWidthMeters = 0.08;
    private const double MinimumWidthMeters = 0.65;
    private const double HeightMeters = 0.22;

    public TextDrawingPrimitive Create(RoomLabelAnnotation label, Guid layerId)
    {
        ArgumentNullException.ThrowIfNull(label);
        var text = string.IsNullOrWhiteSpace(label.Text) ? "Room" : label.Text.Trim();
        // The annotation id serves as both primitive and element id; seven characters give 0.56 m,
        // raised to the 0.65 m floor.
        return new TextDrawingPrimitive(label.Id, label.Id, layerId, label.Anchor, text, Math.Max(MinimumWidthMeters, text.Length * CharacterWidthMeters), HeightMeters);
    }
}
