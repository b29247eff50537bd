/*
 * Validates structural grid axes and holds them as an immutable set for drawing layout. GridAxis
 * checks and normalizes one axis on construction. StructuralGridSystem rejects duplicate
 * identifiers and duplicate designations within a direction, then keeps a private read-only copy
 * of the axes.
 */
namespace TordaVel.Reporting.Blueprints;

using System.Collections.ObjectModel;

public sealed record GridAxis
{
    /// <summary>
    /// Requires a non-empty id, a non-blank designation, a finite position, and finite extents
    /// whose maximum is strictly greater than the minimum, so equal extents such as 0 and 0 are
    /// rejected.
    /// </summary>
    public GridAxis(
        Guid id,
        string designation,
        GridAxisDirection direction,
        double positionMeters,
        double minimumExtentMeters,
        double maximumExtentMeters,
        bool showStartBubble = true,
        bool showEndBubble = true,
        bool isVisible = true)
    {
        if (id == Guid.Empty)
            throw new ArgumentException("A grid-axis identifier is required.", nameof(id));
        ArgumentException.ThrowIfNullOrWhiteSpace(designation);
        if (!double.IsFinite(positionMeters))
            throw new ArgumentOutOfRangeException(nameof(positionMeters));
        if (!double.IsFinite(minimumExtentMeters))
            throw new ArgumentOutOfRangeException(nameof(minimumExtentMeters));
        if (!double.IsFinite(maximumExtentMeters) || maximumExtentMeters <= minimumExtentMeters)
            throw new ArgumentOutOfRangeException(nameof(maximumExtentMeters));
        Id = id;
        // Trimming makes " A" and "A" the same designation for the uniqueness check in
        // StructuralGridSystem.
        Designation = designation.Trim();
        Direction = direction;
        PositionMeters = positionMeters;
        MinimumExtentMeters = minimumExtentMeters;
        MaximumExtentMeters = maximumExtentMeters;
        ShowStartBubble = showStartBubble;
        ShowEndBubble = showEndBubble;
        IsVisible = isVisible;
    }

    public Guid Id { get; }
    public string Designation { get; }
    public GridAxisDirection Direction { get; }
    public double PositionMeters { get; }
    public double MinimumExtentMeters { get; }
    public double MaximumExtentMeters { get; }
    public bool ShowStartBubble { get; }
    public bool ShowEndBubble { get; }
    public bool IsVisible { get; }
}

public sealed record StructuralGridSystem
{
    /// <summary>
    /// A shared instance with no axes, metric units and spacing dimensions shown.
    /// </summary>
    public static StructuralGridSystem Empty { get; } =
        new(Array.Empty<GridAxis>(), GridDimensionUnit.Metric);

    public StructuralGridSystem(
        IReadOnlyList<GridAxis> axes,
        GridDimensionUnit dimensionUnit = GridDimensionUnit.Metric,
        bool showSpacingDimensions = true)
    {
        ArgumentNullException.ThrowIfNull(axes);
        // Copying keeps Axes independent of later changes to the caller's list.
        var array = axes.ToArray();
        if (array.Select(axis => axis.Id).Distinct().Count() != array.Length)
            throw new ArgumentException(
                "Grid-axis identifiers must be unique.",
                nameof(axes));
        // Designations are compared case-insensitively within each direction: "A" and "a" on North
        // axes clash, but "A" may appear on both North and East.
        foreach (var group in array.GroupBy(axis => axis.Direction))
            if (group.Select(axis => axis.Designation)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count() != group.Count())
                throw new ArgumentException(
                    $"Grid-axis designations must be unique in the {group.Key} direction.",
                    nameof(axes));
        Axes = new ReadOnlyCollection<GridAxis>(array);
        DimensionUnit = dimensionUnit;
        ShowSpacingDimensions = showSpacingDimensions;
    }

    public IReadOnlyList<GridAxis> Axes { get; }
    public GridDimensionUnit DimensionUnit { get; }
    public bool ShowSpacingDimensions { get; }
}
