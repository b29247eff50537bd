/*
 * Holds an immutable wall framing description: stud size and spacing, top and bottom plate counts,
 * and six material ids. The constructor checks the stud size, then spacing, then plate counts,
 * then ids, and throws on the first failure. No instance is produced unless every check passes.
 */
namespace TordaVel.Materials;

public sealed record WallAssemblySpecification
{
    public WallAssemblySpecification(
        StudSize studSize,
        double studSpacingMeters,
        int topPlateCount,
        int bottomPlateCount,
        Guid studMaterialId,
        Guid plateMaterialId,
        Guid sheathingMaterialId,
        Guid insulationMaterialId,
        Guid interiorFinishMaterialId,
        Guid exteriorFinishMaterialId)
    {
        // StudSize is assigned before the other checks run. If a later check throws, the object is
        // discarded, so no half-initialized instance escapes.
        StudSize = studSize ?? throw new ArgumentNullException(nameof(studSize));
        // NaN and infinities are rejected explicitly, because NaN would slip past the `<= 0`
        // comparison.
        if (!double.IsFinite(studSpacingMeters) || studSpacingMeters <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(studSpacingMeters));
        }

        // Each wall needs at least one top plate and one bottom plate. No upper limit is enforced.
        if (topPlateCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(topPlateCount));
        }

        if (bottomPlateCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(bottomPlateCount));
        }

        // Each id must be set (not Guid.Empty). The same id may be reused across layers.
        ValidateId(studMaterialId, nameof(studMaterialId));
        ValidateId(plateMaterialId, nameof(plateMaterialId));
        ValidateId(sheathingMaterialId, nameof(sheathingMaterialId));
        ValidateId(insulationMaterialId, nameof(insulationMaterialId));
        ValidateId(interiorFinishMaterialId, nameof(interiorFinishMaterialId));
        ValidateId(exteriorFinishMaterialId, nameof(exteriorFinishMaterialId));

        StudSpacingMeters = studSpacingMeters;
        TopPlateCount = topPlateCount;
        BottomPlateCount = bottomPlateCount;
        StudMaterialId = studMaterialId;
        PlateMaterialId = plateMaterialId;
        SheathingMaterialId = sheathingMaterialId;
        InsulationMaterialId = insulationMaterialId;
        InteriorFinishMaterialId = interiorFinishMaterialId;
        ExteriorFinishMaterialId = exteriorFinishMaterialId;
    }

    public StudSize StudSize { get; }
    public double StudSpacingMeters { get; }
    public int TopPlateCount { get; }
    public int BottomPlateCount { get; }
    public Guid StudMaterialId { get; }
    public Guid PlateMaterialId { get; }
    public Guid SheathingMaterialId { get; }
    public Guid InsulationMaterialId { get; }
    public Guid InteriorFinishMaterialId { get; }
    public Guid ExteriorFinishMaterialId { get; }

    private static void ValidateId(Guid id, string parameterName)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException(
                "A material identifier is required.",
                parameterName);
        }
    }
}
