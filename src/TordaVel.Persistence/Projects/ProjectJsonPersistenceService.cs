/*
 * Turns an in-memory building model into a persisted project document and back. CreateDocument
 * validates the save request, synthesizes floor levels when the model has none, binds each element
 * to a level and gathers one deduplicated material list. SaveAsync passes that document to
 * SaveDocumentAsync, which writes through a temporary file. LoadAsync parses the file into an
 * untyped JSON tree, runs it through the ordered migrations and only then deserializes it, so the
 * typed model always sees the current layout.
 */
using TordaVel.BuildingModel;
using TordaVel.Core.Projects;
using TordaVel.Materials;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TordaVel.Persistence.Projects;

public sealed class ProjectJsonPersistenceService : IProjectJsonPersistenceService
{
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.General)
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };
    private readonly IReadOnlyList<IProjectJsonMigration> migrations;

    /// <summary>
    /// A null or empty sequence falls back to the pipeline's default migrations. Either list is
    /// sorted by FromVersion, so callers may register steps in any order.
    /// </summary>
    public ProjectJsonPersistenceService(IEnumerable<IProjectJsonMigration>? migrations = null) {
        var configured = migrations?.ToArray();
        this.migrations = (configured is { Length: > 0 }
            ? configured
            : ProjectJsonMigrationPipeline.DefaultMigrations).OrderBy(migration => migration.FromVersion).ToArray();
    }

    public ProjectPersistenceDocument CreateDocument(ProjectSaveRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Name);
        ArgumentNullException.ThrowIfNull(request.Document);
        ArgumentNullException.ThrowIfNull(request.Settings);
        ArgumentNullException.ThrowIfNull(request.Camera);
        ArgumentNullException.ThrowIfNull(request.UndoHistory);
        ArgumentNullException.ThrowIfNull(request.MaterialCatalog);
        var now = DateTimeOffset.UtcNow;
        var levels = PersistenceLevels(request.Document);
        // Sorting by Id keeps the saved element order stable across saves of the same model.
        var elements = request.Document.Elements.OrderBy(element => element.Id).Select(element => PersistElement(element, ResolveLevelId(element, levels))).ToArray();
        // Assembly materials come before the catalog, and only the first entry per Id survives, so
        // an assembly's copy wins over a catalog entry with the same Id. The result is then sorted
        // by Sku, ignoring case.
        var materials = elements.SelectMany(element => element.Assembly.Materials).Concat(request.MaterialCatalog)
            .GroupBy(material => material.Id).Select(group => group.First()).OrderBy(material => material.Sku, StringComparer.OrdinalIgnoreCase).ToArray();
        // CreatedAt keeps the request's value or falls back to now, while the modified time is
        // always now. Optional sections missing from the request become their Empty or Default
        // values.
        return new ProjectPersistenceDocument(
            ProjectPersistenceDocument.CurrentSchemaVersion,
            request.ProjectId, request.Name.Trim(), request.CreatedAt ?? now, now,
            request.Settings, request.Camera, request.UndoHistory, materials, elements,
            request.PublishingInformation ?? ProjectPublishingInformation.Empty,
            request.BlueprintPublishing ?? PersistedBlueprintPublishingState.Empty,
            request.ElectricalSettings ?? PersistedElectricalSettings.Default,
            request.PlumbingSettings ?? PersistedPlumbingSettings.Default, levels, request.ActiveLevelId,
            request.RoomLabels ?? [], request.LayerVisibility ?? []);
    }

    public async Task SaveAsync(ProjectSaveRequest request, string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var document = CreateDocument(request);
        await SaveDocumentAsync(document, path, cancellationToken).ConfigureAwait(false);
    }

    public async Task SaveDocumentAsync(ProjectPersistenceDocument document, string path, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        // The temporary file sits beside the target, so the target is replaced only after the
        // whole document has been serialized and flushed.
        var temporaryPath = path + ".tmp";
        try {
            await using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, document, SerializerOptions, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            // If serialization, cancellation or the move fails, the finally block deletes the
            // leftover temporary file and the target is never left half-written. After a
            // successful move, no temporary file remains.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }

    public async Task<ProjectPersistenceDocument> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 8192, FileOptions.Asynchronous);
        // ParseAsync returns null when the file holds the JSON literal null, and that case is
        // reported as an empty project.
        var document = await JsonNode.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("Project file is empty.");
        var current = ProjectJsonMigrationPipeline.Apply(document, migrations);
        return JsonSerializer.Deserialize<ProjectPersistenceDocument>(current, SerializerOptions)
            ?? throw new InvalidDataException("Project file does not contain a valid TordaVel project.");
    }


    private static PersistedBuildingElement PersistElement(BuildingElement element, Guid levelId) =>
        new(element.Id, levelId, element.Name, PersistedElementTypes.FromElement(element), element.Category, PersistedGeometry.FromGeometry(element.Geometry),
            element.ConstructionAssembly.ToSerializableDefinition(), element.Cost, element.StructuralProperties,
            element.ThermalProperties, element.FireRating, element.CustomProperties.Values.ToArray(),
            PersistedUserMetadata.FromDomain(element.UserMetadata), element.Dependencies.ToArray(),
            element.ConnectedElements.ToArray(), PersistedBimCompatibilityData.FromDomain(element.BimCompatibility),
            (element as ElectricalElement)?.CreateElectricalState(),
            (element as PlumbingElement)?.CreatePlumbingState(),
            (element as HvacElement)?.CreateHvacState());

    /// <summary>
    /// When the model defines no levels, they are synthesized with a spacing of the tallest wall
    /// plus 0.2, but at least 3.048. With walls of 3.0 and 3.5 the interval is 3.7. With no walls,
    /// the 2.7432 default gives 2.9432, so 3.048 is used.
    /// </summary>
    private static IReadOnlyList<BuildingLevel> PersistenceLevels(BuildingModelDocument document)
    {
        if (document.Levels.Count > 0) return document.Levels;
        var elements = document.Elements;
        var height = elements.OfType<Wall>().Select(wall => wall.Height).DefaultIfEmpty(2.7432).Max();
        var interval = Math.Max(3.048, height + 0.2);
        var levels = new List<BuildingLevel>();
        // Foundation and Roof levels are added only when such elements exist, each at the lowest
        // base elevation of its elements. Level 1 is always present at elevation 0. Their ids come
        // from the ProjectJsonMigrationV11ToV12 constants.
        if (elements.Any(element => element is FoundationElement))
            levels.Add(DefaultLevel(ProjectJsonMigrationV11ToV12.FoundationLevelId, "Foundation", "FND", -1,
                elements.OfType<FoundationElement>().Min(element => element.Geometry.BaseElevationMeters),
                interval, -1, BuildingLevelType.Foundation));
        levels.Add(DefaultLevel(ProjectJsonMigrationV11ToV12.LevelOneId, "Level 1", "L1", 1, 0, interval, 0,
            BuildingLevelType.Standard));
        if (elements.Any(element => element is RoofElement))
            levels.Add(DefaultLevel(ProjectJsonMigrationV11ToV12.RoofLevelId, "Roof", "RF", 2,
                elements.OfType<RoofElement>().Min(element => element.Geometry.BaseElevationMeters),
                interval, 1, BuildingLevelType.Roof));
        return levels;
    }

    /// <summary>
    /// The two values after the height are capped at that height, so with a 3.048 height they stay
    /// 2.7432 and 2.4384.
    /// </summary>
    private static BuildingLevel DefaultLevel(Guid id, string name, string abbreviation, int number,
        double elevation, double height, int order, BuildingLevelType type) => new(id, name, abbreviation, number,
        elevation, height, Math.Min(2.7432, height),
        Math.Min(2.4384, height), order, type);

    /// <summary>
    /// An explicitly assigned level must exist in the list, or the save fails. Otherwise the
    /// element goes to the first level of the matching type, and First throws if the model's own
    /// levels contain no level of that type.
    /// </summary>
    private static Guid ResolveLevelId(BuildingElement element, IReadOnlyCollection<BuildingLevel> levels)
    {
        if (element.LevelId is { } assigned)
            return levels.All(level => level.Id != assigned)
                ? throw new InvalidOperationException($"Element '{element.Id}' references unknown level '{assigned}'.")
                : assigned;
        var requestedType = element is FoundationElement ? BuildingLevelType.Foundation :
            element is RoofElement ? BuildingLevelType.Roof : BuildingLevelType.Standard;
        return levels.First(level => level.LevelType == requestedType).Id;
    }
}
