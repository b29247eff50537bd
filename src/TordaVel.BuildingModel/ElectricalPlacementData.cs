/*
 * Holds the size, mounting height, plan rotation and optional host-wall or room link for one
 * electrical device, and checks every value once in the constructor so later readers never see an
 * invalid state. Sizes must be finite and above zero, and mounting height and host distance must
 * be finite and not negative. Rotation may be any finite angle and is wrapped into [0, 360). Only
 * empty identifiers are rejected, so a placement may carry a wall, a room, both or neither.
 * Devices rebuild a new instance through this constructor whenever they resize or follow a wall,
 * so these checks run again on every change.
 */
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

/// <summary>
/// Placement data for an electrical device mounted on a wall or inside a room.
/// </summary>
public sealed record ElectricalPlacementData
{
    /// <summary>
    /// Initializes a new electrical device placement definition.
    /// </summary>
    /// <param name="widthMeters">Device width in meters.</param>
    /// <param name="heightMeters">Device height in meters.</param>
    /// <param name="mountingHeightMeters">Distance from the floor to the lower bound of the device.</param>
    /// <param name="rotationDegrees">Plan rotation in degrees. Values are normalized to the [0, 360) interval.</param>
    /// <param name="hostWallId">The optional identifier of the wall that hosts the device.</param>
    /// <param name="roomId">The optional identifier of the room that contains the device when it is not wall-hosted.</param>
    /// <param name="depthMeters">Device depth in meters. The default represents a slim electrical device.</param>
    /// <param name="distanceFromHostStartMeters">The optional distance from the host wall start to the device center.</param>
    public ElectricalPlacementData(
        double widthMeters,
        double heightMeters,
        double mountingHeightMeters,
        double rotationDegrees = 0,
        Guid? hostWallId = null,
        Guid? roomId = null,
        double depthMeters = 0.05,
        double? distanceFromHostStartMeters = null)
    {
        // Depth is checked with the same rule as width and height, so the 0.05 default passes but
        // an explicit zero throws.
        ValidatePositive(widthMeters, nameof(widthMeters));
        ValidatePositive(heightMeters, nameof(heightMeters));
        ValidatePositive(depthMeters, nameof(depthMeters));
        ValidateNonNegative(mountingHeightMeters, nameof(mountingHeightMeters));
        if (double.IsNaN(rotationDegrees) || double.IsInfinity(rotationDegrees))
        {
            throw new ArgumentOutOfRangeException(nameof(rotationDegrees));
        }

        // A null identifier is allowed and means there is no link; only a present but empty
        // identifier throws.
        if (hostWallId == Guid.Empty)
        {
            throw new ArgumentException("A host-wall identifier cannot be empty.", nameof(hostWallId));
        }

        if (roomId == Guid.Empty)
        {
            throw new ArgumentException("A room identifier cannot be empty.", nameof(roomId));
        }

        // Only a present distance is checked; null is kept as "unknown", and a wall-hosted device
        // then derives the distance by projecting its center onto the wall.
        if (distanceFromHostStartMeters.HasValue)
        {
            ValidateNonNegative(
                distanceFromHostStartMeters.Value,
                nameof(distanceFromHostStartMeters));
        }

        WidthMeters = widthMeters;
        HeightMeters = heightMeters;
        DepthMeters = depthMeters;
        MountingHeightMeters = mountingHeightMeters;
        // Rotation is stored after wrapping, so 450 is kept as 90 and -90 as 270.
        RotationDegrees = NormalizeDegrees(rotationDegrees);
        HostWallId = hostWallId;
        RoomId = roomId;
        DistanceFromHostStartMeters = distanceFromHostStartMeters;
    }

    /// <summary>
    /// Gets the device width in meters.
    /// </summary>
    public double WidthMeters { get; }

    /// <summary>
    /// Gets the device height in meters.
    /// </summary>
    public double HeightMeters { get; }

    /// <summary>
    /// Gets the device depth in meters.
    /// </summary>
    public double DepthMeters { get; }

    /// <summary>
    /// Gets the distance from the floor to the lower mounting elevation.
    /// </summary>
    public double MountingHeightMeters { get; }

    /// <summary>
    /// Gets the normalized plan rotation in degrees.
    /// </summary>
    public double RotationDegrees { get; }

    /// <summary>
    /// Gets the identifier of the host wall when the device is wall-mounted.
    /// </summary>
    public Guid? HostWallId { get; }

    /// <summary>
    /// Gets the identifier of the containing room when the device is not wall-hosted.
    /// </summary>
    public Guid? RoomId { get; }

    /// <summary>
    /// Gets the distance from the host wall start to the device center when known.
    /// </summary>
    public double? DistanceFromHostStartMeters { get; }

    /// <summary>
    /// The C# remainder keeps the sign of the dividend, so -90 % 360 is -90 and needs 360 added to
    /// give 270, while 725 % 360 gives 5 directly.
    /// </summary>
    private static double NormalizeDegrees(double value)
    {
        var normalized = value % 360;
        return normalized < 0 ? normalized + 360 : normalized;
    }

    /// <summary>
    /// NaN fails every comparison, so it is tested on its own; without that test NaN would pass the
    /// "&lt;= 0" check.
    /// </summary>
    private static void ValidatePositive(double value, string parameterName)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    /// <summary>
    /// Differs from ValidatePositive only in accepting exactly zero.
    /// </summary>
    private static void ValidateNonNegative(double value, string parameterName)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value < 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
