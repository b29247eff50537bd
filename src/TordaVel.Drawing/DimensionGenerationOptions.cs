/*
 * Holds the settings for automatic dimensioning: a shared style, three independent switches for
 * wall, room and overall building dimensions, and two offset distances. The constructor checks or
 * defaults every value, and all properties are get-only.
 */
namespace TordaVel.Drawing;

/// <summary>Controls how automatic architectural dimensions are created from model extents.</summary>
public sealed record DimensionGenerationOptions
{
    /// <summary>Creates dimension-generation options.</summary>
    public DimensionGenerationOptions(
        DimensionStyle? style = null,
        bool includeWallDimensions = true,
        bool includeRoomDimensions = true,
        bool includeOverallBuildingDimensions = true,
        double roomOffsetMeters = 0.25,
        double overallOffsetMeters = 0.75)
    {
        // Zero is allowed; negative, infinite and NaN offsets throw, matching the rule on each
        // annotation's own offset.
        if (!double.IsFinite(roomOffsetMeters) || roomOffsetMeters < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(roomOffsetMeters));
        }

        if (!double.IsFinite(overallOffsetMeters) || overallOffsetMeters < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(overallOffsetMeters));
        }

        // A null style selects DimensionStyle.ArchitecturalDefault, so Style is never null for
        // callers.
        Style = style ?? DimensionStyle.ArchitecturalDefault;
        IncludeWallDimensions = includeWallDimensions;
        IncludeRoomDimensions = includeRoomDimensions;
        IncludeOverallBuildingDimensions = includeOverallBuildingDimensions;
        // No ordering between the two offsets is enforced. With the defaults, overall dimension
        // lines sit 0.5 m further from the model than room dimension lines.
        RoomOffsetMeters = roomOffsetMeters;
        OverallOffsetMeters = overallOffsetMeters;
    }

    /// <summary>Gets the style applied to every generated dimension.</summary>
    public DimensionStyle Style { get; }

    /// <summary>Gets whether wall centerline dimensions are produced.</summary>
    public bool IncludeWallDimensions { get; }

    /// <summary>Gets whether room boundary dimensions are produced.</summary>
    public bool IncludeRoomDimensions { get; }

    /// <summary>Gets whether overall building extent dimensions are produced.</summary>
    public bool IncludeOverallBuildingDimensions { get; }

    /// <summary>Gets the room-dimension offset from the measured edges in meters.</summary>
    public double RoomOffsetMeters { get; }

    /// <summary>Gets the overall-dimension offset from the model extents in meters.</summary>
    public double OverallOffsetMeters { get; }
}
