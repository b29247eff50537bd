/*
 * Wraps each annotation in a new primitive on one layer. Each primitive gets a fresh id and a
 * display id taken from SourceId, or from the annotation's own Id when it has no source.
 */
namespace TordaVel.Drawing;

/// <summary>Creates drawing primitives from linear dimension annotations.</summary>
public sealed class DimensionDrawingProvider
{
    /// <summary>Creates dimension drawing primitives.</summary>
    public IReadOnlyList<DimensionDrawingPrimitive> Create(
        IEnumerable<DimensionAnnotation> dimensions,
        Guid layerId)
    {
        ArgumentNullException.ThrowIfNull(dimensions);

        if (layerId == Guid.Empty)
        {
            throw new ArgumentException(
                "A layer identifier is required.",
                nameof(layerId));
        }

        // ToArray runs the projection at once, so each call creates new primitive ids for the same
        // annotations.
        return dimensions
            .Select(dimension => new DimensionDrawingPrimitive(
                Guid.NewGuid(),
                dimension.SourceId ?? dimension.Id,
                layerId,
                dimension))
            .ToArray();
    }
}
