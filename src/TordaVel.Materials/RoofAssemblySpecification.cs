/*
 * Holds an immutable description of a roof assembly: system and covering types, pitch, rafter
 * spacing, ventilation and fastener rates per square meter, and the material id for each layer.
 * The constructor checks every number and id before it assigns any property, so a constructed
 * instance always satisfies those checks. SlopeFactor and MaterialIds are recomputed from the
 * stored values on every read.
 */
namespace TordaVel.Materials;

public sealed record RoofAssemblySpecification
{
    /// <summary>
    /// Checks run in parameter order, so the first bad argument decides which exception is thrown
    /// and its parameter name. Guid.Empty ids throw ArgumentException, and non-finite or
    /// out-of-range numbers throw ArgumentOutOfRangeException.
    /// </summary>
    public RoofAssemblySpecification(
        RoofSystemType systemType,
        RoofCoveringType coveringType,
        double slopeRisePerRun,
        Guid rafterMaterialId,
        double rafterSpacingMeters,
        Guid sheathingMaterialId,
        Guid underlaymentMaterialId,
        Guid primaryRoofingMaterialId,
        Guid flashingMaterialId,
        Guid fasciaMaterialId,
        Guid soffitMaterialId,
        Guid ventilationMaterialId,
        double ventilationUnitsPerSquareMeter,
        Guid fastenerMaterialId,
        double fastenersPerSquareMeter)
    {
        // Zero passes here so flat roofs can have no pitch. The system-specific check below is
        // stricter for sloped roofs.
        ValidateNonNegative(slopeRisePerRun, nameof(slopeRisePerRun));
        ValidateId(rafterMaterialId, nameof(rafterMaterialId));
        ValidatePositive(rafterSpacingMeters, nameof(rafterSpacingMeters));
        ValidateId(sheathingMaterialId, nameof(sheathingMaterialId));
        ValidateId(underlaymentMaterialId, nameof(underlaymentMaterialId));
        ValidateId(primaryRoofingMaterialId, nameof(primaryRoofingMaterialId));
        ValidateId(flashingMaterialId, nameof(flashingMaterialId));
        ValidateId(fasciaMaterialId, nameof(fasciaMaterialId));
        ValidateId(soffitMaterialId, nameof(soffitMaterialId));
        ValidateId(ventilationMaterialId, nameof(ventilationMaterialId));
        // Unlike the fastener rate, a ventilation rate of zero is allowed.
        ValidateNonNegative(
            ventilationUnitsPerSquareMeter, nameof(ventilationUnitsPerSquareMeter));
        ValidateId(fastenerMaterialId, nameof(fastenerMaterialId));
        ValidatePositive(fastenersPerSquareMeter, nameof(fastenersPerSquareMeter));

        // This runs after the generic checks, so a negative or NaN pitch has already thrown
        // ArgumentOutOfRangeException and only an exact 0 reaches it. For example, Flat with pitch
        // 0 passes, while any other system with pitch 0 throws ArgumentException.
        if (systemType is not RoofSystemType.Flat && slopeRisePerRun <= 0)
        {
            throw new ArgumentException(
                "Sloped roof systems require a positive pitch.",
                nameof(slopeRisePerRun));
        }

        SystemType = systemType;
        CoveringType = coveringType;
        SlopeRisePerRun = slopeRisePerRun;
        RafterMaterialId = rafterMaterialId;
        RafterSpacingMeters = rafterSpacingMeters;
        SheathingMaterialId = sheathingMaterialId;
        UnderlaymentMaterialId = underlaymentMaterialId;
        PrimaryRoofingMaterialId = primaryRoofingMaterialId;
        FlashingMaterialId = flashingMaterialId;
        FasciaMaterialId = fasciaMaterialId;
        SoffitMaterialId = soffitMaterialId;
        VentilationMaterialId = ventilationMaterialId;
        VentilationUnitsPerSquareMeter = ventilationUnitsPerSquareMeter;
        FastenerMaterialId = fastenerMaterialId;
        FastenersPerSquareMeter = fastenersPerSquareMeter;
    }

    public RoofSystemType SystemType { get; }
    public RoofCoveringType CoveringType { get; }
    public double SlopeRisePerRun { get; }
    public Guid RafterMaterialId { get; }
    public double RafterSpacingMeters { get; }
    public Guid SheathingMaterialId { get; }
    public Guid UnderlaymentMaterialId { get; }
    public Guid PrimaryRoofingMaterialId { get; }
    public Guid FlashingMaterialId { get; }
    public Guid FasciaMaterialId { get; }
    public Guid SoffitMaterialId { get; }
    public Guid VentilationMaterialId { get; }
    public double VentilationUnitsPerSquareMeter { get; }
    public Guid FastenerMaterialId { get; }
    public double FastenersPerSquareMeter { get; }
    /// <summary>
    /// Converts a horizontal run to the sloped length as sqrt(1 + pitch²). For example, a pitch of
    /// 0.5 gives sqrt(1.25) ≈ 1.118, and a flat pitch of 0 gives exactly 1.
    /// </summary>
    public double SlopeFactor => Math.Sqrt(1 + SlopeRisePerRun * SlopeRisePerRun);

    /// <summary>
    /// A new collection is built on each access. It holds all nine ids in fixed order and keeps
    /// duplicates when one material serves several layers, so callers that need distinct ids must
    /// remove duplicates themselves.
    /// </summary>
    public IReadOnlyCollection<Guid> MaterialIds =>
    [
        RafterMaterialId,
        SheathingMaterialId,
        UnderlaymentMaterialId,
        PrimaryRoofingMaterialId,
        FlashingMaterialId,
        FasciaMaterialId,
        SoffitMaterialId,
        VentilationMaterialId,
        FastenerMaterialId
    ];

    private static void ValidateId(Guid id, string parameterName)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException(
                "A material identifier is required.",
                parameterName);
        }
    }

    /// <summary>
    /// IsFinite rejects NaN and infinities. NaN would otherwise pass `&lt;= 0`, because every
    /// comparison with NaN is false.
    /// </summary>
    private static void ValidatePositive(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value <= 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    /// <summary>
    /// NaN and infinities are rejected for the same reason. Negative zero passes, because -0.0 &lt;
    /// 0 is false.
    /// </summary>
    private static void ValidateNonNegative(
        double value, string parameterName)
    {
        if (!double.IsFinite(value) || value < 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
