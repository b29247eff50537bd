/*
 * Holds validated settings for a top or section orthographic view: the cut direction, an optional
 * cut position and the ids of the elements to project.
 */
using TordaVel.Geometry;

namespace TordaVel.Reporting.Blueprints;

/// <summary>Selects the top or section cut for one enhanced orthographic view.</summary>
public sealed record OrthographicViewSettings
{
    /// <summary>Creates optional settings for a top or section view.</summary>
    public OrthographicViewSettings(
        OrthographicViewDirection direction,
        double? cutPositionMeters = null,
        IReadOnlyCollection<Guid>? targetElementIds = null)
    {
        // A null cut position is allowed, but NaN or an infinite value is rejected.
        if (cutPositionMeters is { } cutPosition && !double.IsFinite(cutPosition))
            throw new ArgumentOutOfRangeException(nameof(cutPositionMeters));
        Direction = direction;
        CutPositionMeters = cutPositionMeters;
        // A null target list becomes empty, and duplicate ids are dropped in first-occurrence
        // order. The ids are copied into a fresh read-only array, so later changes to the caller's
        // collection do not show here.
        TargetElementIds = Array.AsReadOnly((targetElementIds ?? Array.Empty<Guid>()).Distinct().ToArray());
    }

    /// <summary>Gets the top or section cut direction.</summary>
    public OrthographicViewDirection Direction { get; }

    /// <summary>Gets the optional half-open cut level or cross-drawing coordinate in meters.</summary>
    public double? CutPositionMeters { get; }

    /// <summary>Gets the deterministic assigned projection targets; an empty set targets all geometry.</summary>
    public IReadOnlyCollection<Guid> TargetElementIds { get; }
}

/// <summary>Carries one authored cut marker, dimension, or note as a construction drawing record.</summary>
public sealed record OrthographicProjectionText(string Text, Point2D Position, BlueprintLineRole Role);
