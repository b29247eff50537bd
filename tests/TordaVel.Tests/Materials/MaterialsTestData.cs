/*
 * Supplies shared builders and in-memory repository doubles for the materials tests. The builders
 * give every material a fresh Guid and a fixed maker, category, price and currency. The
 * repositories keep their entries in public Items lists, so tests can seed and inspect them
 * without going through the interfaces.
 */
using TordaVel.Materials;

namespace TordaVel.Tests.Materials;

internal static class MaterialsTestData
{
    public static MaterialDefinition Material(string sku, MaterialUnit unit = MaterialUnit.Each, string? description = null) =>
        new(Guid.NewGuid(), sku, description ?? sku + " material", "Maker", new MaterialCategory("FRAMING", "Framing Lumber"), unit, 2m, "USD");

    /// <summary>
    /// Asserts that exactly one line matches both material and unit. An unmerged duplicate or a
    /// missing line therefore fails the calling test here.
    /// </summary>
    public static MaterialRequirement Line(IEnumerable<MaterialRequirement> lines, MaterialDefinition material, MeasurementUnit unit) =>
        Assert.Single(lines, line => line.MaterialId == material.Id && line.Unit == unit);

    /// <summary>
    /// The name doubles as the description, so description-based matching sees the same text.
    /// </summary>
    public static MasterMaterialDefinition Master(string number, string name, MaterialUnit unit = MaterialUnit.Each) =>
        new(Guid.NewGuid(), number, "FRAMING", "Framing Lumber", name, name, "Lumber", unit);
}

internal sealed class InMemoryMasterMaterialRepository : IMasterMaterialRepository
{
    public List<MasterMaterialDefinition> Items { get; } = [];

    public Task<MasterMaterialDefinition?> FindByIdAsync(Guid materialId, CancellationToken cancellationToken = default) =>
        Task.FromResult(Items.FirstOrDefault(item => item.MaterialId == materialId));

    /// <summary>
    /// Trims the query but not the stored numbers, and compares exactly, so a difference in case
    /// misses.
    /// </summary>
    public Task<MasterMaterialDefinition?> FindByMaterialNumberAsync(string materialNumber, CancellationToken cancellationToken = default) =>
        Task.FromResult(Items.FirstOrDefault(item => item.MaterialNumber == materialNumber.Trim()));

    public Task AddAsync(MasterMaterialDefinition material, CancellationToken cancellationToken = default)
    {
        Items.Add(material);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Calling this throws NotSupportedException.
    /// </summary>
    public Task UpdateAsync(MasterMaterialDefinition material, CancellationToken cancellationToken = default) => throw new NotSupportedException();

    public Task<bool> DeleteAsync(Guid materialId, CancellationToken cancellationToken = default) => throw new NotSupportedException();

    /// <summary>
    /// A null Query returns everything. Otherwise it runs a case-insensitive substring search over
    /// number, name and description, then an optional unit filter, then the criteria's Skip and
    /// Take.
    /// </summary>
    public Task<IReadOnlyList<MasterMaterialDefinition>> SearchAsync(MasterMaterialSearchCriteria criteria, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<MasterMaterialDefinition>>(Items
            .Where(item => criteria.Query is null
                || $"{item.MaterialNumber} {item.Name} {item.Description}".Contains(criteria.Query, StringComparison.OrdinalIgnoreCase))
            .Where(item => criteria.Unit is null || item.Unit == criteria.Unit)
            .Skip(criteria.Skip)
            .Take(criteria.Take)
            .ToArray());
}

internal sealed class InMemorySupplierMappingRepository : ISupplierMaterialMappingRepository
{
    public List<SupplierMaterialMapping> Items { get; } = [];

    /// <summary>
    /// The SKU comparison is exact and case-sensitive, and scoped to one supplier.
    /// </summary>
    public Task<SupplierMaterialMapping?> FindBySupplierSkuAsync(Guid supplierId, string supplierSku, CancellationToken cancellationToken = default) =>
        Task.FromResult(Items.FirstOrDefault(item => item.SupplierId == supplierId && item.SupplierSku == supplierSku));

    public Task<IReadOnlyList<SupplierMaterialMapping>> ListByMasterMaterialAsync(Guid masterMaterialId, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<SupplierMaterialMapping>>(Items.Where(item => item.MasterMaterialId == masterMaterialId).ToArray());

    /// <summary>
    /// Replaces by SupplierMaterialId, so an updated mapping keeps one entry but moves to the end
    /// of Items.
    /// </summary>
    public Task UpsertAsync(SupplierMaterialMapping mapping, CancellationToken cancellationToken = default)
    {
        Items.RemoveAll(item => item.SupplierMaterialId == mapping.SupplierMaterialId);
        Items.Add(mapping);
        return Task.CompletedTask;
    }
}
