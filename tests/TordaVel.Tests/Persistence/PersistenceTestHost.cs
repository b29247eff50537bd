/*
 * Builds a throwaway application folder under the system temp directory and a DI container that
 * wires the persistence services to a SQLite database file inside it. Tests that touch only files
 * construct it directly. Repository tests call InitializedAsync, which also runs
 * DatabaseInitializer before handing the host back. Dispose tears down the container, the
 * connection pools and the folder, in that order.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TordaVel.Core.Configuration;
using TordaVel.Materials;
using TordaVel.Persistence;
using TordaVel.Persistence.Materials;
using TordaVel.Persistence.Projects;

namespace TordaVel.Tests.Persistence;

/// <summary>
/// A temporary application folder with the persistence services registered as App.xaml.cs does.
/// </summary>
internal sealed class PersistenceTestHost : IDisposable
{
    /// <summary>
    /// Format "N" gives 32 hex digits with no hyphens; a new Guid per host gives every test its own
    /// folder and database file.
    /// </summary>
    private readonly string baseDirectory = Path.Combine(Path.GetTempPath(), "tordavel-tests", Guid.NewGuid().ToString("N"));

    public PersistenceTestHost()
    {
        Paths = new ApplicationPaths(baseDirectory);
        // The root folder is created up front so the database and settings files can be written
        // into it.
        Directory.CreateDirectory(Paths.RootDirectory);
        var services = new ServiceCollection();
        services.AddSingleton(Paths);
        // The factory is registered as a singleton so the singleton repositories can take it; with
        // ValidateScopes, a scoped factory consumed by a singleton would be rejected.
        services.AddDbContextFactory<TordaVelDbContext>(
            options => options.UseSqlite($"Data Source={Paths.DatabasePath}"),
            ServiceLifetime.Singleton);
        services.AddSingleton<DatabaseInitializer>();
        services.AddSingleton<IProjectJsonPersistenceService, ProjectJsonPersistenceService>();
        services.AddSingleton<ISupplierMaterialCsvSerializer, CsvSupplierMaterialSerializer>();
        services.AddSingleton<LegacyMaterialCatalogMigrationService>();
        services.AddSingleton<IMasterMaterialRepository, SqliteMasterMaterialRepository>();
        services.AddSingleton<ISupplierRepository, SqliteSupplierRepository>();
        services.AddSingleton<ISupplierMaterialMappingRepository, SqliteSupplierMaterialMappingRepository>();
        services.AddSingleton<IMaterialAssemblyRepository, SqliteMaterialAssemblyRepository>();
        services.AddSingleton<ILegacyMaterialMasterAdapter, LegacyMaterialMasterAdapter>();
        services.AddSingleton<IConstructionAssemblyMasterMaterialAdapter, ConstructionAssemblyMasterMaterialAdapter>();
        services.AddSingleton<IMasterMaterialMatcher, MasterMaterialMatcher>();
        services.AddSingleton<ISupplierMaterialImportService, SupplierMaterialImportService>();
        // ValidateOnBuild makes a missing dependency fail here, when the host is built, instead of
        // at first use.
        Services = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
    }

    public ApplicationPaths Paths { get; }

    public ServiceProvider Services { get; }

    /// <summary>
    /// GetRequiredService throws for an unregistered type instead of returning null.
    /// </summary>
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Repository tests need this path; constructing the host alone leaves the database
    /// uninitialized.
    /// </summary>
    public static async Task<PersistenceTestHost> InitializedAsync()
    {
        var host = new PersistenceTestHost();
        await host.Get<DatabaseInitializer>().InitializeAsync();
        return host;
    }

    public void Dispose()
    {
        Services.Dispose();
        // Pooled SQLite connections can keep the database file open after the container is
        // disposed, which can make the folder delete fail; clearing the pools releases them first.
        SqliteConnection.ClearAllPools();
        Directory.Delete(baseDirectory, recursive: true);
    }
}
