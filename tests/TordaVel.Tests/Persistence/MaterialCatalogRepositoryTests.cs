/*
 * Exercises the SQLite-backed material catalog repositories against a fresh database per test:
 * master materials, suppliers, supplier-to-material mappings and assemblies. Each test opens an
 * initialized PersistenceTestHost, takes repositories from its container and checks their add,
 * search, update, upsert and delete results. Several checks also cover case-insensitive matching
 * on material numbers, SKUs and supplier names, and trimming of lookup text. The Master helper
 * fills every field from a number and a name, so each test varies only what its check depends on.
 */
using TordaVel.Materials;

namespace TordaVel.Tests.Persistence;

public sealed class MaterialCatalogRepositoryTests
{
    /// <summary>
    /// Every material built here gets category code "SHT" and name "Sheathing", whatever its
    /// number, and a description of the name plus " panel". A fresh Guid per call means two calls
    /// never share an id, even with the same number.
    /// </summary>
    private static MasterMaterialDefinition Master(string number, string name, MaterialUnit unit = MaterialUnit.SquareMeter) =>
        new(Guid.NewGuid(), number, "SHT", "Sheathing", name, name + " panel", "Panel", unit, manufacturer: "Acme");

    [Fact]
    public async Task MasterMaterialsAreAddedSearchedUpdatedAndDeleted()
    {
        using var host = await PersistenceTestHost.InitializedAsync();
        var repository = host.Get<IMasterMaterialRepository>();
        var osb = Master("SHT-OSB", "OSB 7/16");
        await repository.AddAsync(osb);
        await repository.AddAsync(Master("SHT-PLY", "Plywood 1/2"));

        // The query "osb" is lower case while the stored name is "OSB 7/16", so the single hit
        // shows the text search ignores case and leaves out "Plywood 1/2".
        var found = await repository.SearchAsync(new MasterMaterialSearchCriteria { Query = "osb" });
        Assert.Equal(osb.MaterialId, Assert.Single(found).MaterialId);

        // Same id with a new number, name and description, and no manufacturer; the record is
        // replaced under its existing id.
        await repository.UpdateAsync(new MasterMaterialDefinition(
            osb.MaterialId, "SHT-OSB2", "SHT", "Sheathing", "OSB 5/8", "OSB 5/8 panel", "Panel", MaterialUnit.SquareMeter));
        // The number is looked up lower case and padded with spaces, yet finds "SHT-OSB2", so the
        // lookup trims and ignores case.
        Assert.Equal("OSB 5/8", (await repository.FindByMaterialNumberAsync(" sht-osb2 "))!.Name);

        // Delete reports true for a stored id, then false once it is gone, rather than throwing.
        Assert.True(await repository.DeleteAsync(osb.MaterialId));
        Assert.Null(await repository.FindByIdAsync(osb.MaterialId));
        Assert.False(await repository.DeleteAsync(osb.MaterialId));
    }

    [Fact]
    public async Task MasterMaterialNumbersStayUniqueIgnoringCase()
    {
        using var host = await PersistenceTestHost.InitializedAsync();
        var repository = host.Get<IMasterMaterialRepository>();
        var first = Master("AB-1", "First");
        var second = Master("CD-2", "Second");
        await repository.AddAsync(first);
        await repository.AddAsync(second);

        // "ab-1" differs from the stored "AB-1" only in case, and the add is expected to throw
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.AddAsync(Master("ab-1", "Copy")));
        // Changing the second material's number to the first one's is rejected the same way as a
        // duplicate add.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.UpdateAsync(
            new MasterMaterialDefinition(second.MaterialId, "AB-1", "SHT", "Sheathing", "Second", "Second", "Panel", MaterialUnit.SquareMeter)));
        // Updating an id that was never added throws KeyNotFoundException instead of inserting a
        // new row.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => repository.UpdateAsync(Master("EF-3", "Unknown")));
    }

    [Fact]
    public async Task SearchFiltersByCategoryAndUnitAndTreatsWildcardsLiterally()
    {
        using var host = await PersistenceTestHost.InitializedAsync();
        var repository = host.Get<IMasterMaterialRepository>();
        await repository.AddAsync(Master("LBR-2_4", "Stud 2_4", MaterialUnit.LinearMeter));
        await repository.AddAsync(Master("LBR-2X4", "Stud 2x4", MaterialUnit.LinearMeter));
        await repository.AddAsync(Master("SHT-1", "Sheet", MaterialUnit.SquareMeter));

        // In SQL LIKE, "_" matches any single character, so "2_4" would also hit "2X4" if passed
        // through; one result shows the underscore is matched literally.
        Assert.Single(await repository.SearchAsync(new MasterMaterialSearchCriteria { Query = "2_4" }));
        Assert.Equal(2, (await repository.SearchAsync(new MasterMaterialSearchCriteria { Unit = MaterialUnit.LinearMeter })).Count);
        // All three are found because Master gives every material category code "SHT", including
        // the "LBR-" ones; "sht" also shows the category match ignores case.
        Assert.Equal(3, (await repository.SearchAsync(new MasterMaterialSearchCriteria { Category = "sht" })).Count);
        // With three materials stored, skipping 2 leaves one, even though Take allows 5.
        Assert.Single(await repository.SearchAsync(new MasterMaterialSearchCriteria { Skip = 2, Take = 5 }));
    }

    [Fact]
    public async Task SuppliersAreUpsertedListedAndDeletedWithTheirMappings()
    {
        using var host = await PersistenceTestHost.InitializedAsync();
        var suppliers = host.Get<ISupplierRepository>();
        var mappings = host.Get<ISupplierMaterialMappingRepository>();
        var masters = host.Get<IMasterMaterialRepository>();
        var master = Master("SHT-OSB", "OSB");
        await masters.AddAsync(master);
        // The phone number is dropped by the later same-name upsert, which passes only a website.
        var oak = new SupplierDefinition(Guid.NewGuid(), "Oak Supply", phone: "555");
        await suppliers.UpsertAsync(oak);
        await suppliers.UpsertAsync(new SupplierDefinition(Guid.NewGuid(), "Birch Depot"));
        // The same name under a new id updates the stored supplier in place.
        await suppliers.UpsertAsync(new SupplierDefinition(Guid.NewGuid(), "OAK SUPPLY", website: "https://oak.example"));
        // The price has seven decimal places; the store is expected to round it to six, giving
        // 12.345679.
        await mappings.UpsertAsync(new SupplierMaterialMapping(
            Guid.NewGuid(), oak.SupplierId, master.MaterialId, "X1", "OSB sheet", 2.97, MaterialUnit.SquareMeter, 12.3456789m, DateTimeOffset.UtcNow));

        var listed = await suppliers.ListAsync();
        // Suppliers list in name order, and the stored name is the later upsert's "OAK SUPPLY",
        // not the first "Oak Supply".
        Assert.Equal(["Birch Depot", "OAK SUPPLY"], listed.Select(supplier => supplier.SupplierName));
        // The merged supplier keeps the first id, so the mapping saved under oak.SupplierId still
        // points at it.
        Assert.Equal(oak.SupplierId, listed[1].SupplierId);
        // The SKU is looked up as " x1 ", padded and lower case, and still finds "X1".
        Assert.Equal(12.345679m, (await mappings.FindBySupplierSkuAsync(oak.SupplierId, " x1 "))!.UnitPrice);

        // Deleting the supplier also removes its mapping, so the master material is left with
        // none.
        Assert.True(await suppliers.DeleteAsync(oak.SupplierId));
        Assert.Single(await suppliers.ListAsync());
        Assert.Empty(await mappings.ListByMasterMaterialAsync(master.MaterialId));
    }

    [Fact]
    public async Task AssembliesAndComponentsAreUpsertedAndSearched()
    {
        using var host = await PersistenceTestHost.InitializedAsync();
        var assemblies = host.Get<IMaterialAssemblyRepository>();
        var wall = new MaterialAssemblyDefinition(Guid.NewGuid(), "Exterior wall 2x6", "Wall", "Studs and sheathing at 50% coverage");
        var studs = Guid.NewGuid();
        var sheathing = Guid.NewGuid();
        // Components are passed with their owning assembly id; formulas are stored as text.
        await assemblies.UpsertAsync(wall, [new(wall.AssemblyId, studs, "length * 1.1"), new(wall.AssemblyId, sheathing, "netArea * 1")]);
        await assemblies.UpsertAsync(new MaterialAssemblyDefinition(Guid.NewGuid(), "Roof", "Roof", "Shingles"), []);

        // Upserting again replaces the component list.
        await assemblies.UpsertAsync(wall, [new(wall.AssemblyId, studs, "length * 1.2", 0.1)]);

        // The padded query " 50% " still finds the wall through its description, and the roof,
        // whose text has no "50%", is left out.
        Assert.Equal(wall, Assert.Single(await assemblies.SearchAsync(" 50% ")));
        // With no argument, search returns every assembly.
        Assert.Equal(2, (await assemblies.SearchAsync()).Count);
        var component = Assert.Single(await assemblies.ListComponentsAsync(wall.AssemblyId));
        // The second upsert replaced both components with one, carrying the new formula and a
        // waste factor of 0.1.
        Assert.Equal(("length * 1.2", 0.1), (component.QuantityFormula, component.WasteFactor));
        Assert.Equal("Wall", (await assemblies.FindAsync(wall.AssemblyId))!.Category);
    }

    [Fact]
    public async Task AssemblySavedUnderAnExistingNameKeepsItsRowAndReplacesItsComponents()
    {
        using var host = await PersistenceTestHost.InitializedAsync();
        var assemblies = host.Get<IMaterialAssemblyRepository>();
        var wall = new MaterialAssemblyDefinition(Guid.NewGuid(), "Exterior wall 2x6", "Wall", "Studs and sheathing");
        var studs = Guid.NewGuid();
        await assemblies.UpsertAsync(wall, [new(wall.AssemblyId, studs, "length * 1.1"), new(wall.AssemblyId, Guid.NewGuid(), "netArea * 1")]);

        // Same name as the wall but a new id and description.
        var sameName = new MaterialAssemblyDefinition(Guid.NewGuid(), "Exterior wall 2x6", "Wall", "Studs only");
        await assemblies.UpsertAsync(sameName, [new(sameName.AssemblyId, studs, "length * 1.2")]);

        // The components passed under sameName's id end up stored under the wall's original id,
        // replacing its two components.
        Assert.Equal("length * 1.2", Assert.Single(await assemblies.ListComponentsAsync(wall.AssemblyId)).QuantityFormula);
        // No assembly row exists under the new id, so nothing is listed for it.
        Assert.Empty(await assemblies.ListComponentsAsync(sameName.AssemblyId));
    }
}
