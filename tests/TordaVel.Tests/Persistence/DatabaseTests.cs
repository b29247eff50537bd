/*
 * Runs the database layer against a PersistenceTestHost that supplies services and file paths. One
 * test checks that the initializer builds every mapped table and can run a second time. The other
 * saves a project file that carries a legacy material catalog. It then checks that the migration
 * service fills the normalized master-material and assembly tables, and that a second run adds
 * nothing.
 */
using Microsoft.EntityFrameworkCore;
using TordaVel.Materials;
using TordaVel.Persistence;
using TordaVel.Persistence.Materials;
using TordaVel.Persistence.Projects;

namespace TordaVel.Tests.Persistence;

public sealed class DatabaseTests
{
    [Fact]
    public async Task InitializerCreatesEveryMappedTableAndCanRunAgain()
    {
        using var host = new PersistenceTestHost();
        var initializer = host.Get<DatabaseInitializer>();
        await initializer.InitializeAsync();
        // A second call on an existing database must not fail.
        await initializer.InitializeAsync();

        await using var context = await host.Get<IDbContextFactory<TordaVelDbContext>>().CreateDbContextAsync();
        context.Projects.Add(new ProjectRecord { Id = Guid.NewGuid(), Name = "House", CreatedAt = DateTimeOffset.UtcNow, ModifiedAt = DateTimeOffset.UtcNow });
        await context.SaveChangesAsync();
        // A write and a count on each mapped set show that the tables exist; only projects get a
        // row.
        Assert.Equal(1, await context.Projects.CountAsync());
        Assert.Equal(0, await context.MasterMaterials.CountAsync());
        Assert.Equal(0, await context.Suppliers.CountAsync());
        Assert.Equal(0, await context.SupplierMaterials.CountAsync());
        Assert.Equal(0, await context.MaterialAssemblies.CountAsync());
        Assert.Equal(0, await context.MaterialAssemblyComponents.CountAsync());
        // Initialization leaves no migration pending.
        Assert.Empty(await context.Database.GetPendingMigrationsAsync());
    }

    [Fact]
    public async Task LegacyCatalogInSavedProjectsFillsTheNormalizedTablesOnce()
    {
        using var host = await PersistenceTestHost.InitializedAsync();
        var extra = new MaterialDefinition(Guid.NewGuid(), "PNT-INT", "Interior paint", "Acme", new MaterialCategory("PNT", "Paint"), MaterialUnit.Liter, 9m, "USD");
        var model = SmallProject.Model();
        // The saved catalog holds one material on top of those the elements use.
        await host.Get<IProjectJsonPersistenceService>().SaveAsync(
            SmallProject.Request(model) with { MaterialCatalog = [extra] },
            Path.Combine(host.Paths.ProjectsDirectory, "Small.ffjson"));
        var migration = host.Get<LegacyMaterialCatalogMigrationService>();

        await migration.MigrateAsync();
        // Running twice checks that the migration does not insert the same materials or assemblies
        // again.
        await migration.MigrateAsync();

        var masters = host.Get<IMasterMaterialRepository>();
        var assemblies = host.Get<IMaterialAssemblyRepository>();
        // The expected count is the element materials plus the extra catalog entry, which holds
        // only if each material is stored once.
        var materialCount = model.Elements.SelectMany(element => element.Materials).Count() + 1;
        Assert.Equal(materialCount, (await masters.SearchAsync(new MasterMaterialSearchCriteria())).Count);
        Assert.Equal("Interior paint", (await masters.FindByMaterialNumberAsync("PNT-INT"))!.Name);
        var stored = await assemblies.SearchAsync();
        // There is one stored assembly per element, matched by name regardless of order.
        Assert.Equal(model.Elements.Select(element => element.ConstructionAssembly.Name).Order(), stored.Select(assembly => assembly.AssemblyName).Order());
        var wall = Assert.Single(stored, assembly => assembly.Category == "Wall");
        // The saved wall assembly maps to three components.
        Assert.Equal(3, (await assemblies.ListComponentsAsync(wall.AssemblyId)).Count);
    }
}
