/*
 * Persistence contract for suppliers. It offers nullable lookups by id or by name, an upsert, a
 * delete that returns a bool, and a list of all suppliers.
 */
namespace TordaVel.Materials;

public interface ISupplierRepository
{
    Task<SupplierDefinition?> FindByIdAsync(
        Guid supplierId,
        CancellationToken cancellationToken = default);

    Task<SupplierDefinition?> FindByNameAsync(
        string supplierName,
        CancellationToken cancellationToken = default);

    Task UpsertAsync(
        SupplierDefinition supplier,
        CancellationToken cancellationToken = default);

    Task<bool> DeleteAsync(
        Guid supplierId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SupplierDefinition>> ListAsync(
        CancellationToken cancellationToken = default);
}
