/*
 * Carries the pipe, fitting, fixture and connection material ids for a plumbing assembly, together
 * with the connection count per fixture and three separate waste factors. The constructor enforces
 * every numeric rule up front, so a built instance always holds non-empty ids, a connection count
 * of zero or more and waste factors between 0 and 1. Validate checks the ids against the
 * assembly's material list afterwards.
 */
namespace TordaVel.Materials;

public sealed record PlumbingAssemblySpecification
{
    public PlumbingAssemblySpecification(
        Guid pipeMaterialId,
        Guid fittingMaterialId,
        Guid fixtureMaterialId,
        Guid connectionMaterialId,
        int connectionsPerFixture = 2,
        double pipeWasteFactor = 0.10,
        double fittingWasteFactor = 0.05,
        double connectionWasteFactor = 0.05)
    {
        if (pipeMaterialId == Guid.Empty)
        {
            throw new ArgumentException("A pipe material is required.", nameof(pipeMaterialId));
        }

        if (fittingMaterialId == Guid.Empty)
        {
            throw new ArgumentException("A fitting material is required.", nameof(fittingMaterialId));
        }

        if (fixtureMaterialId == Guid.Empty)
        {
            throw new ArgumentException("A fixture material is required.", nameof(fixtureMaterialId));
        }

        if (connectionMaterialId == Guid.Empty)
        {
            throw new ArgumentException("A connection material is required.", nameof(connectionMaterialId));
        }

        // Zero connections per fixture is allowed, and it leads to a connection requirement of
        // zero quantity whenever fixtures are present.
        if (connectionsPerFixture < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(connectionsPerFixture));
        }

        // Each factor is a fraction of its base quantity, bounded inclusively, and IsFinite
        // catches NaN because NaN fails no comparison. The checks run in parameter order, so the
        // first bad value is the one reported.
        if (!double.IsFinite(pipeWasteFactor) || pipeWasteFactor < 0 || pipeWasteFactor > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(pipeWasteFactor));
        }

        if (!double.IsFinite(fittingWasteFactor) || fittingWasteFactor < 0 || fittingWasteFactor > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(fittingWasteFactor));
        }

        if (!double.IsFinite(connectionWasteFactor)
            || connectionWasteFactor < 0
            || connectionWasteFactor > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(connectionWasteFactor));
        }

        PipeMaterialId = pipeMaterialId;
        FittingMaterialId = fittingMaterialId;
        FixtureMaterialId = fixtureMaterialId;
        ConnectionMaterialId = connectionMaterialId;
        ConnectionsPerFixture = connectionsPerFixture;
        PipeWasteFactor = pipeWasteFactor;
        FittingWasteFactor = fittingWasteFactor;
        ConnectionWasteFactor = connectionWasteFactor;
    }

    public Guid PipeMaterialId { get; }

    public Guid FittingMaterialId { get; }

    public Guid FixtureMaterialId { get; }

    public Guid ConnectionMaterialId { get; }

    public int ConnectionsPerFixture { get; }

    public double PipeWasteFactor { get; }

    public double FittingWasteFactor { get; }

    public double ConnectionWasteFactor { get; }

    internal void Validate(IReadOnlyList<MaterialDefinition> materials)
    {
        // Building a set makes each lookup constant time and ignores duplicate material entries.
        // The first missing id stops the loop, and its value goes into the message.
        var materialIds = materials.Select(material => material.Id).ToHashSet();
        foreach (var materialId in new[]
                 {
                     PipeMaterialId,
                     FittingMaterialId,
                     FixtureMaterialId,
                     ConnectionMaterialId
                 })
        {
            if (!materialIds.Contains(materialId))
            {
                throw new ArgumentException($"Plumbing assembly material '{materialId}' is not in the material list.");
            }
        }
    }
}
