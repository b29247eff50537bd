/*
 * Holds opening framing data that is checked before assignment. The constructor validates every
 * dimension, ply count and material id, so any instance that exists meets those rules. Rough
 * opening size is derived on demand. Door and window specifications each only wrap a required
 * framing specification.
 */
namespace TordaVel.Materials;

/// <summary>
/// Rough framing, trim, flashing, and sealant requirements for a rectangular wall opening.
/// Reusable door/window assembly definitions are represented by their embedded framing spec.
/// </summary>
public sealed record OpeningFramingSpecification
{
    public OpeningFramingSpecification(
        double nominalWidthMeters,
        double nominalHeightMeters,
        double sideClearanceMeters,
        double headClearanceMeters,
        double headerDepthMeters,
        int headerPlyCount,
        Guid headerMaterialId,
        Guid framingMaterialId,
        Guid trimMaterialId,
        Guid flashingMaterialId,
        Guid sealantMaterialId)
    {
        // Width, height and header depth must be finite and above zero, while clearances may be
        // zero. Any failure throws before a single property is set.
        ValidatePositive(nominalWidthMeters, nameof(nominalWidthMeters));
        ValidatePositive(nominalHeightMeters, nameof(nominalHeightMeters));
        ValidateNonNegative(sideClearanceMeters, nameof(sideClearanceMeters));
        ValidateNonNegative(headClearanceMeters, nameof(headClearanceMeters));
        ValidatePositive(headerDepthMeters, nameof(headerDepthMeters));
        // At least one header ply is required; zero or negative counts throw.
        if (headerPlyCount <= 0) throw new ArgumentOutOfRangeException(nameof(headerPlyCount));
        // Each of the five material roles must name a non-empty id, though the same id may fill
        // several roles.
        ValidateId(headerMaterialId, nameof(headerMaterialId));
        ValidateId(framingMaterialId, nameof(framingMaterialId));
        ValidateId(trimMaterialId, nameof(trimMaterialId));
        ValidateId(flashingMaterialId, nameof(flashingMaterialId));
        ValidateId(sealantMaterialId, nameof(sealantMaterialId));

        NominalWidthMeters = nominalWidthMeters;
        NominalHeightMeters = nominalHeightMeters;
        SideClearanceMeters = sideClearanceMeters;
        HeadClearanceMeters = headClearanceMeters;
        HeaderDepthMeters = headerDepthMeters;
        HeaderPlyCount = headerPlyCount;
        HeaderMaterialId = headerMaterialId;
        FramingMaterialId = framingMaterialId;
        TrimMaterialId = trimMaterialId;
        FlashingMaterialId = flashingMaterialId;
        SealantMaterialId = sealantMaterialId;
    }

    public double NominalWidthMeters { get; }
    public double NominalHeightMeters { get; }
    public double SideClearanceMeters { get; }
    public double HeadClearanceMeters { get; }
    public double HeaderDepthMeters { get; }
    public int HeaderPlyCount { get; }
    public Guid HeaderMaterialId { get; }
    public Guid FramingMaterialId { get; }
    public Guid TrimMaterialId { get; }
    public Guid FlashingMaterialId { get; }
    public Guid SealantMaterialId { get; }

    /// <summary>
    /// Side clearance applies on both sides: a 0.9 m opening with 0.01 m clearance gives a 0.92 m
    /// rough width.
    /// </summary>
    public double RoughWidthMeters => NominalWidthMeters + 2 * SideClearanceMeters;
    /// <summary>
    /// Head clearance is added once, at the top only: 2.1 m plus 0.02 m gives 2.12 m.
    /// </summary>
    public double RoughHeightMeters => NominalHeightMeters + HeadClearanceMeters;
    /// <summary>
    /// A new collection is built on each read, in a fixed header, framing, trim, flashing, sealant
    /// order. A repeated id appears once per role.
    /// </summary>
    public IReadOnlyCollection<Guid> MaterialIds => [HeaderMaterialId, FramingMaterialId, TrimMaterialId, FlashingMaterialId, SealantMaterialId];

    private static void ValidatePositive(double value, string parameterName)
    {
        // The finiteness check is needed because NaN fails every comparison and would pass the <=
        // 0 test.
        if (!double.IsFinite(value) || value <= 0) throw new ArgumentOutOfRangeException(parameterName);
    }

    private static void ValidateNonNegative(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value < 0) throw new ArgumentOutOfRangeException(parameterName);
    }

    private static void ValidateId(Guid id, string parameterName)
    {
        if (id == Guid.Empty) throw new ArgumentException("A material identifier is required.", parameterName);
    }
}

public sealed record DoorAssemblySpecification
{
    /// <summary>
    /// A door specification adds nothing beyond its framing, and a null framing throws at
    /// construction.
    /// </summary>
    public DoorAssemblySpecification(OpeningFramingSpecification framing)
    {
        Framing = framing ?? throw new ArgumentNullException(nameof(framing));
    }

    public OpeningFramingSpecification Framing { get; }
}

public sealed record WindowAssemblySpecification
{
    /// <summary>
    /// A window specification mirrors the door one, and a null framing likewise throws.
    /// </summary>
    public WindowAssemblySpecification(OpeningFramingSpecification framing)
    {
        Framing = framing ?? throw new ArgumentNullException(nameof(framing));
    }

    public OpeningFramingSpecification Framing { get; }
}
