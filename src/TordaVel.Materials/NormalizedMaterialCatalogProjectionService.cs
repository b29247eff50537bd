/*
 * Reads the whole master material catalogue page by page and maps each entry to a
 * MaterialDefinition. Fields the catalogue does not carry are filled with fixed defaults.
 */
namespace TordaVel.Materials;

public sealed class NormalizedMaterialCatalogProjectionService : INormalizedMaterialCatalogProjectionService
{
    private const int PageSize = 1000;
    private IMasterMaterialRepository _masterMaterialRepository;

    public NormalizedMaterialCatalogProjectionService(IMasterMaterialRepository masterMaterialRepository)
    {
        _masterMaterialRepository = masterMaterialRepository;
    }

    public async Task<IReadOnlyCollection<MaterialDefinition>> ListMaterialDefinitionsAsync(CancellationToken cancellationToken = default)
    {
        var materials = new List<MaterialDefinition>();
        // Pages of 1000 are requested until one comes back short, so a catalogue of exactly 2000
        // entries costs a third, empty call.
        for (var skip = 0; ; skip += PageSize)
        {
            var page = await _masterMaterialRepository.SearchAsync(new MasterMaterialSearchCriteria { Skip = skip, Take = PageSize }, cancellationToken).ConfigureAwait(false);
            materials.AddRange(page.Select(ToMaterialDefinition));
            if (page.Count < PageSize) break;
        }

        return materials;
    }

    /// <summary>
    /// A blank description falls back to the name, and a null manufacturer becomes "Unspecified".
    /// Price is always 0 in USD, and the environmental figures are all zeros.
    /// </summary>
    private static MaterialDefinition ToMaterialDefinition(MasterMaterialDefinition material) => new(
        material.MaterialId,
        material.MaterialNumber,
        string.IsNullOrWhiteSpace(material.Description) ? material.Name : material.Description,
        material.Manufacturer ?? "Unspecified",
        new MaterialCategory(material.Category, material.SubCategory),
        material.Unit,
        0m,
        "USD",
        material.DensityKgPerCubicMeter,
        material.Coverage,
        material.WeightKgPerUnit,
        material.WasteFactor,
        material.RValue,
        material.FireRating,
        default,
        new EnvironmentalData(0, 0, 0, false));
}
