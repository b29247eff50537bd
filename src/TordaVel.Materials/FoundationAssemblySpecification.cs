/*
 * Validates and holds one foundation design: the material used in each role (concrete, rebar,
 * gravel, excavation, fill, anchor bolts, vapor barrier) plus the rates and dimensions that go
 * with them. The constructor checks every material id and the shared rates first. It then stores
 * all values and fills in the pier spacings from the single spacing where they are not given.
 * Last, it checks the dimensions that the chosen system type needs. Any failed check throws, so no
 * partly valid record is produced. MaterialIds returns the role ids together.
 */
namespace TordaVel.Materials;

public sealed record FoundationAssemblySpecification
{
    /// <summary>
    /// Every dimension parameter defaults to zero, so callers pass only the ones their system type
    /// needs; a dimension that the type does not check is stored as given.
    /// </summary>
    public FoundationAssemblySpecification(
        FoundationSystemType systemType,
        Guid concreteMaterialId,
        Guid rebarMaterialId,
        double rebarKilogramsPerCubicMeter,
        Guid gravelMaterialId,
        double gravelThicknessMeters,
        Guid excavationMaterialId,
        double excavationDepthMeters,
        Guid fillMaterialId,
        Guid anchorBoltMaterialId,
        double anchorBoltSpacingMeters,
        Guid vaporBarrierMaterialId,
        double slabThicknessMeters = 0,
        double footingWidthMeters = 0,
        double footingDepthMeters = 0,
        double wallThicknessMeters = 0,
        double wallHeightMeters = 0,
        double pierDiameterMeters = 0,
        double pierDepthMeters = 0,
        double pierSpacingMeters = 0,
        double pierHorizontalSpacingMeters = 0,
        double pierVerticalSpacingMeters = 0)
    {
        // Every material id must be non-empty whatever the system type; the rebar rate, gravel
        // thickness and excavation depth may be zero, but the anchor bolt spacing must be above
        // zero.
        ValidateId(concreteMaterialId, nameof(concreteMaterialId));
        ValidateId(rebarMaterialId, nameof(rebarMaterialId));
        ValidateNonNegative(rebarKilogramsPerCubicMeter, nameof(rebarKilogramsPerCubicMeter));
        ValidateId(gravelMaterialId, nameof(gravelMaterialId));
        ValidateNonNegative(gravelThicknessMeters, nameof(gravelThicknessMeters));
        ValidateId(excavationMaterialId, nameof(excavationMaterialId));
        ValidateNonNegative(excavationDepthMeters, nameof(excavationDepthMeters));
        ValidateId(fillMaterialId, nameof(fillMaterialId));
        ValidateId(anchorBoltMaterialId, nameof(anchorBoltMaterialId));
        ValidatePositive(anchorBoltSpacingMeters, nameof(anchorBoltSpacingMeters));
        ValidateId(vaporBarrierMaterialId, nameof(vaporBarrierMaterialId));

        SystemType = systemType;
        ConcreteMaterialId = concreteMaterialId;
        RebarMaterialId = rebarMaterialId;
        RebarKilogramsPerCubicMeter = rebarKilogramsPerCubicMeter;
        GravelMaterialId = gravelMaterialId;
        GravelThicknessMeters = gravelThicknessMeters;
        ExcavationMaterialId = excavationMaterialId;
        ExcavationDepthMeters = excavationDepthMeters;
        FillMaterialId = fillMaterialId;
        AnchorBoltMaterialId = anchorBoltMaterialId;
        AnchorBoltSpacingMeters = anchorBoltSpacingMeters;
        VaporBarrierMaterialId = vaporBarrierMaterialId;
        SlabThicknessMeters = slabThicknessMeters;
        FootingWidthMeters = footingWidthMeters;
        FootingDepthMeters = footingDepthMeters;
        WallThicknessMeters = wallThicknessMeters;
        WallHeightMeters = wallHeightMeters;
        PierDiameterMeters = pierDiameterMeters;
        PierDepthMeters = pierDepthMeters;
        PierSpacingMeters = pierSpacingMeters;
        // A horizontal or vertical spacing that is zero, negative or NaN falls back to
        // PierSpacingMeters; for example, a spacing of 2.4 with horizontal 0 and vertical 3 stores
        // 2.4 and 3.
        PierHorizontalSpacingMeters = pierHorizontalSpacingMeters > 0
            ? pierHorizontalSpacingMeters
            : pierSpacingMeters;
        PierVerticalSpacingMeters = pierVerticalSpacingMeters > 0
            ? pierVerticalSpacingMeters
            : pierSpacingMeters;
        // This runs last because it reads the properties, including the resolved pier spacings,
        // rather than the raw parameters.
        ValidateSystemDimensions();
    }

    public FoundationSystemType SystemType { get; }

    public Guid ConcreteMaterialId { get; }

    public Guid RebarMaterialId { get; }

    public double RebarKilogramsPerCubicMeter { get; }

    public Guid GravelMaterialId { get; }

    public double GravelThicknessMeters { get; }

    public Guid ExcavationMaterialId { get; }

    public double ExcavationDepthMeters { get; }

    public Guid FillMaterialId { get; }

    public Guid AnchorBoltMaterialId { get; }

    public double AnchorBoltSpacingMeters { get; }

    public Guid VaporBarrierMaterialId { get; }

    public double SlabThicknessMeters { get; }

    public double FootingWidthMeters { get; }

    public double FootingDepthMeters { get; }

    public double WallThicknessMeters { get; }

    public double WallHeightMeters { get; }

    public double PierDiameterMeters { get; }

    public double PierDepthMeters { get; }

    public double PierSpacingMeters { get; }

    public double PierHorizontalSpacingMeters { get; }

    public double PierVerticalSpacingMeters { get; }

    /// <summary>
    /// A new collection is built on each read, in a fixed role order; if the same id is passed for
    /// two roles, it appears twice.
    /// </summary>
    public IReadOnlyCollection<Guid> MaterialIds =>
    [
        ConcreteMaterialId,
        RebarMaterialId,
        GravelMaterialId,
        ExcavationMaterialId,
        FillMaterialId,
        AnchorBoltMaterialId,
        VaporBarrierMaterialId
    ];

    private void ValidateSystemDimensions()
    {
        // A basement matches both this block and the next, so it needs a slab thickness as well as
        // footing and wall sizes.
        if (SystemType is FoundationSystemType.Slab or
            FoundationSystemType.Basement)
        {
            ValidatePositive(SlabThicknessMeters, nameof(SlabThicknessMeters));
        }

        if (SystemType is FoundationSystemType.Basement or
            FoundationSystemType.Crawlspace or
            FoundationSystemType.StemWall)
        {
            ValidatePositive(FootingWidthMeters, nameof(FootingWidthMeters));
            ValidatePositive(FootingDepthMeters, nameof(FootingDepthMeters));
            ValidatePositive(WallThicknessMeters, nameof(WallThicknessMeters));
            ValidatePositive(WallHeightMeters, nameof(WallHeightMeters));
        }

        // PierSpacingMeters must be positive itself, even when both directional spacings are
        // given, so a spacing of 0 with horizontal 2 and vertical 3 still throws. System types not
        // named in these blocks have no dimension checks.
        if (SystemType == FoundationSystemType.Pier)
        {
            ValidatePositive(PierDiameterMeters, nameof(PierDiameterMeters));
            ValidatePositive(PierDepthMeters, nameof(PierDepthMeters));
            ValidatePositive(PierSpacingMeters, nameof(PierSpacingMeters));
            ValidatePositive(
                PierHorizontalSpacingMeters,
                nameof(PierHorizontalSpacingMeters));
            ValidatePositive(
                PierVerticalSpacingMeters,
                nameof(PierVerticalSpacingMeters));
        }
    }

    /// <summary>
    /// Guid.Empty counts as a missing material, and the exception names the parameter that failed.
    /// </summary>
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
    /// NaN and the infinities fail the IsFinite test, so only finite values above zero pass.
    /// </summary>
    private static void ValidatePositive(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value <= 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    /// <summary>
    /// Same test as ValidatePositive, but zero is allowed.
    /// </summary>
    private static void ValidateNonNegative(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value < 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
