/*
 * Round-trips projects through the JSON project persistence service. Tests save SmallProject's
 * model, load the file back and rebuild a BuildingModelDocument with ProjectDocumentRestorer. They
 * then compare elements, levels and the saved publishing, sheet, room-label and camera data. One
 * test rewrites a saved file into a version-1 shape to check migration on load, and others feed
 * broken or unsupported contents to check the errors raised. No test here needs the database, so
 * hosts are built without InitializedAsync.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TordaVel.BuildingModel;
using TordaVel.Persistence.Projects;

namespace TordaVel.Tests.Persistence;

public sealed class ProjectPersistenceTests
{
    /// <summary>
    /// Compares elements by id, runtime type name and name, ordered by id, so the order elements
    /// are stored in does not affect equality.
    /// </summary>
    private static (Guid, string, string)[] Elements(BuildingModelDocument document) =>
        document.Elements.Select(element => (element.Id, element.GetType().Name, element.Name)).OrderBy(item => item.Id).ToArray();

    [Fact]
    public async Task SavedProjectLoadsAndRestoresTheSameModel()
    {
        using var host = new PersistenceTestHost();
        var service = host.Get<IProjectJsonPersistenceService>();
        var model = SmallProject.Model();
        var path = Path.Combine(host.Paths.ProjectsDirectory, "Small.ffjson");

        await service.SaveAsync(SmallProject.Request(model), path);
        var loaded = await service.LoadAsync(path);
        var restored = new BuildingModelDocument();
        // Restore fills the empty document passed to it from the loaded persistence document.
        new ProjectDocumentRestorer().Restore(loaded, restored);

        Assert.Equal(Elements(model), Elements(restored));
        Assert.Equal(SmallProject.LevelId, Assert.Single(restored.Levels).Id);
        Assert.All(restored.Elements, element => Assert.Equal(SmallProject.LevelId, element.LevelId));
        // The two openings are the door and the window SmallProject attaches to its only wall.
        Assert.Equal(2, restored.Elements.OfType<Wall>().Single().Geometry.Openings.Count);
        Assert.Equal(("Small house", "Client"), (loaded.PublishingInformation.ProjectName, loaded.PublishingInformation.ClientName));
        Assert.Equal("A-101", Assert.Single(loaded.BlueprintPublishing.Sheets).Number);
        Assert.Equal("101 Kitchen", Assert.Single(loaded.RoomLabels!).Text);
        // These match the camera values (3, 4, 1.5) passed in SmallProject.Request.
        Assert.Equal((3.0, 4.0, 1.5), (loaded.Camera.CenterX, loaded.Camera.CenterY, loaded.Camera.Zoom));
    }

    [Fact]
    public async Task VersionOneProjectIsMigratedAndLoaded()
    {
        using var host = new PersistenceTestHost();
        var service = host.Get<IProjectJsonPersistenceService>();
        var model = SmallProject.Model();
        var path = Path.Combine(host.Paths.ProjectsDirectory, "Old.ffjson");
        await service.SaveAsync(SmallProject.Request(model), path);
        // Strip everything the versions after 1 added.
        var document = JsonNode.Parse(await File.ReadAllTextAsync(path))!.AsObject();
        foreach (var key in new[] { "schemaVersion", "levels", "activeLevelId", "publishingInformation", "blueprintPublishing", "electricalSettings", "plumbingSettings", "roomLabels", "layerVisibility" })
        {
            document.Remove(key);
        }

        // OfType<JsonObject> skips any non-object entry in the elements array.
        foreach (var element in document["elements"]!.AsArray().OfType<JsonObject>())
        {
            element.Remove("elementType");
            element.Remove("levelId");
            // The null-forgiving operator assumes every saved element has a structuralProperties
            // object.
            element["structuralProperties"]!.AsObject().Remove("analysisData");
        }

        await File.WriteAllTextAsync(path, document.ToJsonString());

        var loaded = await service.LoadAsync(path);
        var restored = new BuildingModelDocument();
        new ProjectDocumentRestorer().Restore(loaded, restored);

        // After migration, the loaded document reports the current schema version, not the version
        // the file was written in.
        Assert.Equal(ProjectPersistenceDocument.CurrentSchemaVersion, loaded.SchemaVersion);
        Assert.Equal(Elements(model), Elements(restored));
        // With the levels removed, the restored model gets a single level named "Level 1" instead
        // of the saved "Ground" level.
        Assert.Equal("Level 1", Assert.Single(restored.Levels).Name);
        Assert.Equal("Small house", loaded.PublishingInformation.ProjectName);
    }

    [Fact]
    public async Task MalformedProjectFileGivesAClearError()
    {
        using var host = new PersistenceTestHost();
        var path = Path.Combine(host.Paths.RootDirectory, "Broken.ffjson");
        // Truncated JSON; ThrowsAnyAsync also accepts types derived from JsonException.
        await File.WriteAllTextAsync(path, "{ \"name\": \"Broken\", ");

        await Assert.ThrowsAnyAsync<JsonException>(() => host.Get<IProjectJsonPersistenceService>().LoadAsync(path));
    }

    /// <summary>
    /// Each case fails a different check: a JSON array root, a JSON null, and a schema version
    /// above the supported one; the error message must contain the given fragment.
    /// </summary>
    [Theory]
    [InlineData("[]", "root must be a JSON object")]
    [InlineData("null", "empty")]
    [InlineData("{\"schemaVersion\": 15}", "newer than this application supports")]
    public async Task ProjectFilesThePipelineCannotReadAreRejected(string content, string message)
    {
        using var host = new PersistenceTestHost();
        var path = Path.Combine(host.Paths.RootDirectory, "Odd.ffjson");
        await File.WriteAllTextAsync(path, content);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => host.Get<IProjectJsonPersistenceService>().LoadAsync(path));
        Assert.Contains(message, error.Message);
    }
}
