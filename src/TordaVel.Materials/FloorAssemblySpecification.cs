/*
 * Describes one floor's materials as an immutable record and rejects combinations that do not fit
 * the chosen floor system when it is built. The constructor first checks the subfloor and fastener
 * fields, which every system needs. It then stores all values and calls ValidateForSystemType,
 * which reads the stored properties to apply the per-system rules. MaterialIds gathers every
 * identifier that is set so callers can look the materials up.
 */
namespace TordaVel.Materials;

public sealed record FloorAssemblySpecification
{
    public FloorAssemblySpecification(FloorSystemType systemType, Guid subfloorMaterialId, double subfloorThicknessMeters, Guid fastenerMaterialId, double fastenersPerSquareMeter, Guid? joistMaterialId = null, double joistSpacingMeters = 0, Guid? blockingMaterialId = null, double blockingSpacingMeters = 0, Guid? beamMaterialId = null, int beamCount = 0, Guid? adhesiveMaterialId = null, double adhesiveQuantityPerSquareMeter = 0, Guid? concreteMaterialId = null, double slabThicknessMeters = 0, Guid? rebarMaterialId = null, double rebarKilogramsPerSquareMeter = 0)
    {
        // The subfloor and fasteners are checked before assignment because they are required for
        // every system type; an invalid value throws before any property is set.
        ValidateId(subfloorMaterialId, nameof(subfloorMaterialId));
        ValidatePositive(subfloorThicknessMeters, nameof(subfloorThicknessMeters));
        ValidateId(fastenerMaterialId, nameof(fastenerMaterialId));
        ValidatePositive(fastenersPerSquareMeter, nameof(fastenersPerSquareMeter));

        SystemType = systemType;
        SubfloorMaterialId = subfloorMaterialId;
        SubfloorThicknessMeters = subfloorThicknessMeters;
        FastenerMaterialId = fastenerMaterialId;
        FastenersPerSquareMeter = fastenersPerSquareMeter;
        JoistMaterialId = joistMaterialId;
        JoistSpacingMeters = joistSpacingMeters;
        BlockingMaterialId = blockingMaterialId;
        BlockingSpacingMeters = blockingSpacingMeters;
        BeamMaterialId = beamMaterialId;
        BeamCount = beamCount;
        AdhesiveMaterialId = adhesiveMaterialId;
        AdhesiveQuantityPerSquareMeter = adhesiveQuantityPerSquareMeter;
        ConcreteMaterialId = concreteMaterialId;
        SlabThicknessMeters = slabThicknessMeters;
        RebarMaterialId = rebarMaterialId;
        RebarKilogramsPerSquareMeter = rebarKilogramsPerSquareMeter;

        // This must stay after the assignments, because the checks read the properties rather than
        // the constructor parameters.
        ValidateForSystemType();
    }

    public FloorSystemType SystemType { get; }
    public Guid SubfloorMaterialId { get; }
    public double SubfloorThicknessMeters { get; }
    public Guid FastenerMaterialId { get; }
    public double FastenersPerSquareMeter { get; }
    public Guid? JoistMaterialId { get; }
    public double JoistSpacingMeters { get; }
    public Guid? BlockingMaterialId { get; }
    public double BlockingSpacingMeters { get; }
    public Guid? BeamMaterialId { get; }
    public int BeamCount { get; }
    public Guid? AdhesiveMaterialId { get; }
    public double AdhesiveQuantityPerSquareMeter { get; }
    public Guid? ConcreteMaterialId { get; }
    public double SlabThicknessMeters { get; }
    public Guid? RebarMaterialId { get; }
    public double RebarKilogramsPerSquareMeter { get; }

    /// <summary>
    /// Builds a new list on every read: subfloor, then fastener, then the optional identifiers that
    /// are set, in the array's order. Duplicate identifiers are kept. For example, a Wood floor
    /// with joists and blocking gives four entries.
    /// </summary>
    public IReadOnlyCollection<Guid> MaterialIds
    {
        get
        {
            var result = new List<Guid>
            {
                SubfloorMaterialId,
                FastenerMaterialId
            };

            foreach (var id in new Guid?[] { JoistMaterialId, BlockingMaterialId, BeamMaterialId, AdhesiveMaterialId, ConcreteMaterialId, RebarMaterialId })
            {
                if (id.HasValue)
                {
                    result.Add(id.Value);
                }
            }

            return result;
        }
    }

    private void ValidateForSystemType()
    {
        // Wood and RaisedFloor share the joist and blocking rules. A raised floor must also pass
        // the beam rules below.
        if (SystemType is FloorSystemType.WoodFraming or FloorSystemType.RaisedFloor)
        {
            ValidateOptionalId(JoistMaterialId, nameof(JoistMaterialId), required: true);
            ValidatePositive(JoistSpacingMeters, nameof(JoistSpacingMeters));
            ValidateOptionalId(BlockingMaterialId, nameof(BlockingMaterialId), required: true);
            ValidatePositive(BlockingSpacingMeters, nameof(BlockingSpacingMeters));
        }

        // Only a raised floor needs a beam material and at least one beam. For other systems,
        // BeamCount may be zero or positive, and the beam identifier is not checked.
        if (SystemType == FloorSystemType.RaisedFloor)
        {
            ValidateOptionalId(BeamMaterialId, nameof(BeamMaterialId), required: true);
            if (BeamCount <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(BeamCount));
            }
        }
        else if (BeamCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(BeamCount));
        }

        // Adhesive is optional for every system type. With an adhesive material the quantity must
        // be positive; without one it must be exactly zero.
        if (AdhesiveMaterialId.HasValue)
        {
            ValidatePositive(AdhesiveQuantityPerSquareMeter, nameof(AdhesiveQuantityPerSquareMeter));
        }
        else if (AdhesiveQuantityPerSquareMeter != 0)
        {
            throw new ArgumentException("Adhesive quantity requires an adhesive material.");
        }

        // A slab needs concrete and a positive thickness. Rebar stays optional, and its quantity
        // is checked only when a rebar material is given.
        if (SystemType == FloorSystemType.Slab)
        {
            ValidateOptionalId(ConcreteMaterialId, nameof(ConcreteMaterialId), required: true);
            ValidatePositive(SlabThicknessMeters, nameof(SlabThicknessMeters));
            if (RebarMaterialId.HasValue)
            {
                ValidatePositive(RebarKilogramsPerSquareMeter, nameof(RebarKilogramsPerSquareMeter));
            }
        }
        else if (ConcreteMaterialId.HasValue || SlabThicknessMeters != 0)
        {
            // Non-slab systems reject a concrete identifier or any nonzero slab thickness. The
            // rebar fields are not checked on this path.
            throw new ArgumentException("Concrete slab properties are only valid for slab floor systems.");
        }
    }

    private static void ValidateId(Guid id, string parameterName)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("A material identifier is required.", parameterName);
        }
    }

    /// <summary>
    /// A null identifier does not equal Guid.Empty, so it passes the first check. Only the required
    /// flag turns null into an error.
    /// </summary>
    private static void ValidateOptionalId(Guid? id, string parameterName, bool required)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("Material identifier cannot be empty.", parameterName);
        }

        if (required && !id.HasValue)
        {
            throw new ArgumentException("A material identifier is required.", parameterName);
        }
    }

    private static void ValidatePositive(double value, string parameterName)
    {
        // IsFinite rejects NaN and both infinities, so NaN cannot slip past the comparison with
        // zero.
        if (!double.IsFinite(value) || value <= 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
