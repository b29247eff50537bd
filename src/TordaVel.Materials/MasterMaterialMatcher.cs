/*
 * Finds the master material a supplier product stands for. The product SKU is first looked up as
 * a master material number; failing that, a master material of the same unit whose name or
 * description equals the product description, ignoring case, is taken. With neither the result is
 * null.
 */
namespace TordaVel.Materials;

public sealed class MasterMaterialMatcher : IMasterMaterialMatcher
{
    private readonly IMasterMaterialRepository _masterMaterialRepository;

    public MasterMaterialMatcher(IMasterMaterialRepository masterMaterialRepository)
    {
        _masterMaterialRepository = masterMaterialRepository;
    }

    public async Task<MasterMaterialDefinition?> MatchAsync(
        MaterialDefinition supplierMaterial,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(supplierMaterial);

        var byNumber = await _masterMaterialRepository
            .FindByMaterialNumberAsync(supplierMaterial.Sku, cancellationToken)
            .ConfigureAwait(false);
        if (byNumber is not null)
        {
            return byNumber;
        }

        var candidates = await _masterMaterialRepository.SearchAsync(
            new MasterMaterialSearchCriteria { Query = supplierMaterial.Description, Unit = supplierMaterial.Unit },
            cancellationToken).ConfigureAwait(false);
        return candidates.FirstOrDefault(candidate =>
            string.Equals(candidate.Name, supplierMaterial.Description, StringComparison.OrdinalIgnoreCase)
            || string.Equals(candidate.Description, supplierMaterial.Description, StringComparison.OrdinalIgnoreCase));
    }
}
