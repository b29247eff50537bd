/*
 * Moves the legacy material catalog, the MaterialDefinition lists and construction assemblies kept
 * inside saved project files, into the normalized catalog tables. Each project in the projects
 * folder is loaded through the project persistence service; its catalog and assembly materials
 * become master materials and each distinct assembly becomes a material assembly with components,
 * both through the Materials adapters. Anything the catalog holds already, by material id, by
 * material number or by assembly name, is skipped, so a second run changes nothing.
 */
using System.Text.Json;
using TordaVel.Core.Configuration;
using TordaVel.Materials;
using TordaVel.Persistence.Projects;

namespace TordaVel.Persistence.Materials;

public sealed class LegacyMaterialCatalogMigrationService
{
    private readonly ApplicationPaths paths;
    private readonly IProjectJsonPersistenceService projectPersistence;
    private readonly IMasterMaterialRepository masterMaterialRepository;
    private readonly IMaterialAssemblyRepository assemblyRepository;
    private readonly ILegacyMaterialMasterAdapter materialAdapter;
    private readonly IConstructionAssemblyMasterMaterialAdapter assemblyAdapter;

    public LegacyMaterialCatalogMigrationService(
        ApplicationPaths paths,
        IProjectJsonPersistenceService projectPersistence,
        IMasterMaterialRepository masterMaterialRepository,
        IMaterialAssemblyRepository assemblyRepository,
        ILegacyMaterialMasterAdapter materialAdapter,
        IConstructionAssemblyMasterMaterialAdapter assemblyAdapter)
    {
        this.paths = paths;
        this.projectPersistence = projectPersistence;
        this.masterMaterialRepository = masterMaterialRepository;
        this.assemblyRepository = assemblyRepository;
        this.materialAdapter = materialAdapter;
        this.assemblyAdapter = assemblyAdapter;
    }

    public async Task MigrateAsync(CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(paths.ProjectsDirectory)) return;
        foreach (var path in Directory.EnumerateFiles(paths.ProjectsDirectory, "*.ffjson").Order(StringComparer.OrdinalIgnoreCase))
        {
            ProjectPersistenceDocument document;
            try
            {
                document = await projectPersistence.LoadAsync(path, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (error is JsonException or InvalidDataException)
            {
                // A project file that cannot be read holds no catalog to move; opening it reports
                // the fault to the user.
                continue;
            }

            var assemblies = document.Elements.Select(element => element.Assembly).ToArray();
            foreach (var material in document.MaterialCatalog.Concat(assemblies.SelectMany(assembly => assembly.Materials)))
            {
                await MigrateMaterialAsync(material, cancellationToken).ConfigureAwait(false);
            }

            foreach (var assembly in assemblies)
            {
                await MigrateAssemblyAsync(assembly, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private async Task MigrateMaterialAsync(MaterialDefinition material, CancellationToken cancellationToken)
    {
        if (await masterMaterialRepository.FindByIdAsync(material.Id, cancellationToken).ConfigureAwait(false) is not null
            || await masterMaterialRepository.FindByMaterialNumberAsync(material.Sku, cancellationToken).ConfigureAwait(false) is not null)
        {
            return;
        }

        await masterMaterialRepository.AddAsync(materialAdapter.ToMasterMaterial(material), cancellationToken).ConfigureAwait(false);
    }

    private async Task MigrateAssemblyAsync(ConstructionAssemblyDefinition definition, CancellationToken cancellationToken)
    {
        var existing = await assemblyRepository.SearchAsync(definition.Name, cancellationToken).ConfigureAwait(false);
        if (existing.Any(assembly => string.Equals(assembly.AssemblyName, definition.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        var conversion = assemblyAdapter.Convert(Guid.NewGuid(), definition);
        await assemblyRepository.UpsertAsync(conversion.Assembly, conversion.Components, cancellationToken).ConfigureAwait(false);
    }
}
