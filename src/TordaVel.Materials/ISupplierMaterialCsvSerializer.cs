/*
 * CSV contract that streams supplier products from an input stream as an async sequence. It also
 * writes an async sequence of supplier mapping exports to an output stream.
 */
namespace TordaVel.Materials;

public interface ISupplierMaterialCsvSerializer
{
    IAsyncEnumerable<MaterialDefinition> ReadSupplierProductsAsync(
        Stream input,
        CancellationToken cancellationToken = default);

    Task WriteSupplierMappingsAsync(
        Stream output,
        IAsyncEnumerable<SupplierMaterialMappingExport> mappings,
        CancellationToken cancellationToken = default);
}
