/*
 * Persistence contract for supplier-to-master-material mappings. It looks up one mapping by
 * supplier id and SKU with a nullable result, lists the mappings for a master material, and
 * upserts a single mapping.
 */
namespace TordaVel.Materials;

public interface ISupplierMaterialMappingRepository
{
    Task<SupplierMaterialMapping?> FindBySupplierSkuAsync(
        Guid supplierId,
        string supplierSku,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SupplierMaterialMapping>> ListByMasterMaterialAsync(
        Guid masterMaterialId,
        CancellationToken cancellationToken = default);

    Task UpsertAsync(
        SupplierMaterialMapping mapping,
        CancellationToken cancellationToken = default);
}
