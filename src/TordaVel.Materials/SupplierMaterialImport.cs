/*
 * Records passed to and from a supplier material import, and one exported supplier mapping row.
 * A request names the supplier, the products read from its price list and whether products with
 * no master material get one created. The result counts new mappings, updated mappings and
 * created master materials, and lists the products left for review with the reason.
 */
namespace TordaVel.Materials;

public sealed record SupplierMaterialImportRequest(
    SupplierDefinition Supplier,
    IAsyncEnumerable<MaterialDefinition> Products,
    bool CreateMasterMaterialsForUnmapped = false);

public sealed record SupplierMaterialImportResult(
    int Mapped,
    int Updated,
    int CreatedMasterMaterials,
    IReadOnlyList<SupplierMaterialReviewItem> ReviewItems);

public sealed record SupplierMaterialReviewItem(
    string SupplierSku,
    string SupplierDescription,
    string Reason);

public sealed record SupplierMaterialMappingExport(
    string SupplierName,
    string MaterialNumber,
    string MaterialName,
    SupplierMaterialMapping Mapping);
