/*
 * Single async entry point that runs a supplier material import request and returns its result.
 */
namespace TordaVel.Materials;

public interface ISupplierMaterialImportService
{
    Task<SupplierMaterialImportResult> ImportAsync(
        SupplierMaterialImportRequest request,
        CancellationToken cancellationToken = default);
}
