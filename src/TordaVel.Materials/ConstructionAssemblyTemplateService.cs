/*
 * Turns stored, versioned assembly templates into new assembly instances, and lets one assembly be
 * swapped for another built from a template of the same kind. A template builds one prototype from
 * its definition when it is constructed. Every assembly it creates carries the template's Id and
 * Version. The service loads a template through the repository, checks its type, then asks it for
 * an assembly. Cost rules stand alone and only validate their costs and optional material link.
 */
namespace TordaVel.Materials;

public sealed record AssemblyCostRule
{
    /// <summary>
    /// Zero costs are accepted but negative ones are not. A null material id leaves the rule
    /// unbound to any material, while Guid.Empty is rejected, because a Guid? holding null never
    /// equals Guid.Empty.
    /// </summary>
    public AssemblyCostRule(
        MeasurementUnit unit,
        decimal materialUnitCost,
        decimal laborUnitCost,
        Guid? materialId = null)
    {
        if (materialUnitCost < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(materialUnitCost));
        }

        if (laborUnitCost < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(laborUnitCost));
        }

        if (materialId == Guid.Empty)
        {
            throw new ArgumentException("Material identifier cannot be empty.", nameof(materialId));
        }

        Unit = unit;
        MaterialUnitCost = materialUnitCost;
        LaborUnitCost = laborUnitCost;
        MaterialId = materialId;
    }

    public MeasurementUnit Unit { get; }
    public decimal MaterialUnitCost { get; }
    public decimal LaborUnitCost { get; }
    public Guid? MaterialId { get; }
}

public sealed class ConstructionAssemblyTemplate
{
    private readonly ConstructionAssembly prototype;

    public ConstructionAssemblyTemplate(
        Guid id,
        string name,
        int version,
        ConstructionAssemblyDefinition definition)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("A template identifier is required.", nameof(id));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (version <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(version));
        }

        Id = id;
        Name = name.Trim();
        Version = version;
        // The prototype is built once here, so a definition the factory rejects fails when the
        // template is constructed, and every later CreateAssembly starts from this same prototype.
        prototype = ConstructionAssemblyFactory.Create(definition);
        AssemblyType = prototype.Type;
    }

    public Guid Id { get; }
    public string Name { get; }
    public int Version { get; }
    public ConstructionAssemblyType AssemblyType { get; }

    public ConstructionAssembly CreateAssembly(string? instanceName = null)
    {
        // A null or whitespace instanceName falls back to the prototype's name; otherwise it is
        // trimmed, e.g. "  Hall door " becomes "Hall door".
        return prototype.Recreate(
            string.IsNullOrWhiteSpace(instanceName) ? prototype.Name : instanceName.Trim(),
            new AssemblyTemplateReference(Id, Version));
    }
}

public sealed class ConstructionAssemblyTemplateService
{
    private readonly IConstructionAssemblyTemplateRepository repository;

    public ConstructionAssemblyTemplateService(IConstructionAssemblyTemplateRepository repository)
    {
        this.repository = repository;
    }

    public async Task<ConstructionAssembly> CreateReplacementAsync(
        Guid templateId,
        ConstructionAssemblyType requiredType,
        string? instanceName = null,
        CancellationToken cancellationToken = default)
    {
        var template = await repository.FindAsync(templateId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Construction assembly template '{templateId}' was not found.");
        // Only the assembly type is compared, so a template of any version is accepted if its type
        // matches.
        if (template.AssemblyType != requiredType)
        {
            throw new InvalidOperationException(
                $"A {template.AssemblyType} template cannot replace a {requiredType} assembly.");
        }

        return template.CreateAssembly(instanceName);
    }

    public Task<ConstructionAssembly> ReplaceAsync(
        ConstructionAssembly current,
        Guid templateId,
        string? instanceName = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(current);
        // The current assembly supplies only its Type and is not changed; the caller receives a
        // new assembly and must put it in place.
        return CreateReplacementAsync(templateId, current.Type, instanceName, cancellationToken);
    }
}
