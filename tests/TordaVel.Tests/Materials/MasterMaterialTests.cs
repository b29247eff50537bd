/*
 * Covers the master material catalog: legacy materials projected through it, supplier products
 * matched against master entries, and a supplier's product stream imported into mappings. Tests
 * seed the in-memory repositories directly through their Items lists. Afterwards they read the
 * same lists back to see what the services wrote.
 */
using TordaVel.Materials;
using static TordaVel.Tests.Materials.MaterialsTestData;

namespace TordaVel.Tests.Materials;

public class MasterMaterialTests
{
    /// <summary>
    /// Task.Yield before each item makes the sequence asynchronous, so the import consumes an
    /// IAsyncEnumerable that does not complete synchronously.
    /// </summary>
    private static async IAsyncEnumerable<MaterialDefinition> Products(params MaterialDefinition[] products)
    {
        foreach (MaterialDefinition product in products)
        {
            await Task.Yield();
            yield return product;
        }
    }

    /// <summary>
    /// Every product carries a coverage of 50 Each, which the import stores as the mapping's
    /// package quantity.
    /// </summary>
    private static MaterialDefinition Product(string sku, string description, decimal price = 10m, MaterialUnit unit = MaterialUnit.Each) =>
        new(Guid.NewGuid(), sku, description, "Maker", new MaterialCategory("FASTENER", "Fasteners"), unit, price, "USD",
            coverage: new MaterialCoverage(50, MeasurementUnit.Each));

    [Fact]
    public async Task Legacy_catalog_materials_round_trip_through_the_master_catalog()
    {
        InMemoryMasterMaterialRepository masters = new();
        MaterialDefinition legacy = new(Guid.NewGuid(), "LBR-2X4", "Stud 2x4", "Mill", new MaterialCategory("FRAMING", "Framing Lumber"),
            MaterialUnit.LinearMeter, 1.95m, "USD", wasteFactor: 0.1, rValue: 1.2, fireRating: "Class C");

        // The master is stored before the projection service reads the repository.
        await masters.AddAsync(new LegacyMaterialMasterAdapter().ToMasterMaterial(legacy));
        MaterialDefinition projected = Assert.Single(await new NormalizedMaterialCatalogProjectionService(masters).ListMaterialDefinitionsAsync());

        // The projected material keeps the legacy Id rather than receiving a new one.
        Assert.Equal(legacy.Id, projected.Id);
        Assert.Equal(legacy.Sku, projected.Sku);
        Assert.Equal(legacy.Category, projected.Category);
        Assert.Equal(legacy.Unit, projected.Unit);
        Assert.Equal(legacy.WasteFactor, projected.WasteFactor);
        Assert.Equal("Class C", projected.FireRating);
        Assert.Equal("Mill", projected.Manufacturer);
    }

    [Fact]
    public async Task Matcher_prefers_the_material_number_then_an_exact_description_in_the_same_unit()
    {
        InMemoryMasterMaterialRepository masters = new();
        MasterMaterialDefinition byNumber = Master("SCR-1", "Deck screw");
        MasterMaterialDefinition byName = Master("NAIL-8D", "Common nail 8d");
        // These are decoys: a description that only extends the target name, and the exact name in
        // a different unit.
        masters.Items.AddRange([byNumber, byName, Master("NAIL-8D-BOX", "Common nail 8d box"), Master("NAIL-LM", "Common nail 8d", MaterialUnit.Kilogram)]);
        MasterMaterialMatcher matcher = new(masters);

        // The number match wins even though the description differs.
        Assert.Same(byNumber, await matcher.MatchAsync(Product("SCR-1", "Anything")));
        // The description comparison ignores case.
        Assert.Same(byName, await matcher.MatchAsync(Product("SUP-77", "COMMON NAIL 8D")));
        // A partial description is not enough to match.
        Assert.Null(await matcher.MatchAsync(Product("SUP-78", "Common nail")));
    }

    [Fact]
    public async Task Import_maps_updates_and_leaves_unmatched_products_for_review()
    {
        InMemoryMasterMaterialRepository masters = new();
        InMemorySupplierMappingRepository mappings = new();
        MasterMaterialDefinition screw = Master("SCR-1", "Deck screw");
        MasterMaterialDefinition wire = Master("WIRE-14", "Wire 14 AWG", MaterialUnit.LinearMeter);
        masters.Items.AddRange([screw, wire]);
        SupplierDefinition supplier = new(Guid.NewGuid(), "Yard");
        // The existing mapping has price 5 and package 100, so updated values can be told apart
        // from old ones.
        SupplierMaterialMapping existing = new(Guid.NewGuid(), supplier.SupplierId, screw.MaterialId, "OLD-1", "Old screw", 100, MaterialUnit.Each, 5m, DateTimeOffset.UnixEpoch);
        mappings.Items.Add(existing);
        SupplierMaterialImportService service = new(new MasterMaterialMatcher(masters), masters, mappings, new LegacyMaterialMasterAdapter());

        // Each of the four products takes a different path. OLD-1 updates its mapping and SCR-1
        // maps by number. WIRE-14 matches a number in another unit, and X-1 matches nothing.
        SupplierMaterialImportResult result = await service.ImportAsync(new SupplierMaterialImportRequest(
            supplier,
            Products(Product("OLD-1", "Old screw", 7m), Product("SCR-1", "Screw box"), Product("WIRE-14", "Wire coil"), Product("X-1", "Mystery part"))));

        // Only SCR-1 counts as mapped; the OLD-1 update is counted separately.
        Assert.Equal((1, 1, 0), (result.Mapped, result.Updated, result.CreatedMasterMaterials));
        // Review items keep the order of the input stream.
        Assert.Equal(["WIRE-14", "X-1"], result.ReviewItems.Select(item => item.SupplierSku));
        Assert.StartsWith("Unit Each differs", result.ReviewItems[0].Reason);
        SupplierMaterialMapping updated = Assert.Single(mappings.Items, mapping => mapping.SupplierSku == "OLD-1");
        // The update keeps the mapping's SupplierMaterialId and takes price 7 and package quantity
        // 50 from the new product.
        Assert.Equal((existing.SupplierMaterialId, screw.MaterialId, 7m, 50d), (updated.SupplierMaterialId, updated.MasterMaterialId, updated.UnitPrice, updated.PackageQuantity));
        Assert.Equal(screw.MaterialId, Assert.Single(mappings.Items, mapping => mapping.SupplierSku == "SCR-1").MasterMaterialId);
    }

    [Fact]
    public async Task Import_can_create_master_materials_for_unmatched_products()
    {
        InMemoryMasterMaterialRepository masters = new();
        InMemorySupplierMappingRepository mappings = new();
        SupplierMaterialImportService service = new(new MasterMaterialMatcher(masters), masters, mappings, new LegacyMaterialMasterAdapter());

        SupplierMaterialImportResult result = await service.ImportAsync(new SupplierMaterialImportRequest(
            new SupplierDefinition(Guid.NewGuid(), "Yard"),
            Products(Product("X-1", "Mystery part")),
            CreateMasterMaterialsForUnmapped: true));

        Assert.Equal((1, 0, 1), (result.Mapped, result.Updated, result.CreatedMasterMaterials));
        MasterMaterialDefinition created = Assert.Single(masters.Items);
        // The new master takes the product's SKU as its number, and the product's category code
        // and name as its category and subcategory.
        Assert.Equal(("X-1", "FASTENER", "Fasteners"), (created.MaterialNumber, created.Category, created.SubCategory));
        Assert.Equal(created.MaterialId, Assert.Single(mappings.Items).MasterMaterialId);
        Assert.Empty(result.ReviewItems);
    }
}
