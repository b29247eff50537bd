/*
 * Holds a cabinet's intrinsic dimensions and features. They are validated once in the constructor
 * and exposed through get-only properties, so every constructed instance holds accepted values. As
 * a record it compares by value across all nine properties, which CabinetGeometry relies on for
 * its own equality and hashing.
 */
namespace TordaVel.BuildingModel;

/// <summary>Intrinsic cabinet dimensions and features, independent of placement geometry.</summary>
public sealed record CabinetParameters
{
    /// <summary>Initializes a validated set of semantic cabinet parameters.</summary>
    /// <param name="type">Cabinet type.</param>
    /// <param name="widthMeters">Nominal width; must be finite and positive.</param>
    /// <param name="depthMeters">Nominal depth; must be finite and positive.</param>
    /// <param name="heightMeters">Cabinet-body height; must be finite and positive.</param>
    /// <param name="doorCount">Number of doors; must be zero or greater.</param>
    /// <param name="drawerCount">Number of drawers; must be zero or greater.</param>
    /// <param name="countertopOverhangMeters">Countertop overhang; must be zero or greater.</param>
    /// <param name="toeKickHeightMeters">Toe-kick height; must be zero or greater.</param>
    /// <param name="toeKickDepthMeters">Toe-kick depth; must be zero or greater.</param>
    public CabinetParameters(
        CabinetType type,
        double widthMeters,
        double depthMeters,
        double heightMeters,
        int doorCount = 2,
        int drawerCount = 0,
        double countertopOverhangMeters = 0d,
        double toeKickHeightMeters = 0d,
        double toeKickDepthMeters = 0d)
    {
        // Width, depth and height must be strictly positive, so zero-sized cabinets are rejected.
        // Overhang and toe-kick values may be zero, which is also their default.
        ValidatePositive(widthMeters, nameof(widthMeters));
        ValidatePositive(depthMeters, nameof(depthMeters));
        ValidatePositive(heightMeters, nameof(heightMeters));
        ValidateNonNegative(countertopOverhangMeters, nameof(countertopOverhangMeters));
        ValidateNonNegative(toeKickHeightMeters, nameof(toeKickHeightMeters));
        ValidateNonNegative(toeKickDepthMeters, nameof(toeKickDepthMeters));

        // Door and drawer counts may be zero, and neither has an upper limit. Nothing here ties
        // them to the width, and they default to two doors and no drawers.
        if (doorCount < 0)
            throw new ArgumentOutOfRangeException(nameof(doorCount));

        if (drawerCount < 0)
            throw new ArgumentOutOfRangeException(nameof(drawerCount));

        // Properties are assigned only after every check has passed, so a rejected value throws
        // before any state is set.
        Type = type;
        WidthMeters = widthMeters;
        DepthMeters = depthMeters;
        HeightMeters = heightMeters;
        DoorCount = doorCount;
        DrawerCount = drawerCount;
        CountertopOverhangMeters = countertopOverhangMeters;
        ToeKickHeightMeters = toeKickHeightMeters;
        ToeKickDepthMeters = toeKickDepthMeters;
    }

    /// <summary>Gets the cabinet type.</summary>
    public CabinetType Type { get; }

    /// <summary>Gets the nominal cabinet width in meters.</summary>
    public double WidthMeters { get; }

    /// <summary>Gets the nominal cabinet depth in meters.</summary>
    public double DepthMeters { get; }

    /// <summary>Gets the cabinet box height in meters.</summary>
    public double HeightMeters { get; }

    /// <summary>Gets the nominal number of doors.</summary>
    public int DoorCount { get; }

    /// <summary>Gets the nominal number of drawers.</summary>
    public int DrawerCount { get; }

    /// <summary>Gets the outward countertop overhang in meters.</summary>
    public double CountertopOverhangMeters { get; }

    /// <summary>Gets the toe-kick height in meters.</summary>
    public double ToeKickHeightMeters { get; }

    /// <summary>Gets the toe-kick depth in meters.</summary>
    public double ToeKickDepthMeters { get; }

    private static void ValidatePositive(double value, string parameterName)
    {
        // IsFinite rejects NaN and both infinities before the sign test. Zero, negative zero and
        // every negative value then fail the positivity test.
        if (!double.IsFinite(value) || value <= 0d)
            throw new ArgumentOutOfRangeException(parameterName);
    }

    private static void ValidateNonNegative(double value, string parameterName)
    {
        // Zero passes, including negative zero, since -0.0 < 0 is false. NaN, infinities and any
        // negative value throw, reporting the parameter's name.
        if (!double.IsFinite(value) || value < 0d)
            throw new ArgumentOutOfRangeException(parameterName);
    }
}
