/*
 * Upgrades a version 1 project document to version 2 by supplying defaults for every top-level
 * section the older file lacks, keeping any section that is already present.
 */
using System.Text.Json.Nodes;

namespace TordaVel.Persistence.Projects;

public sealed class ProjectJsonMigrationV1ToV2 : IProjectJsonMigration
{
    public int FromVersion => 1;
    public int ToVersion => 2;

    public JsonObject Migrate(JsonObject document)
    {
        document["schemaVersion"] = ToVersion;
        document["settings"] ??= new JsonObject { ["theme"] = "Dark", ["restorePreviousSession"] = true, ["autoSaveInterval"] = "00:05:00" };
        document["camera"] ??= new JsonObject { ["centerX"] = 0, ["centerY"] = 0, ["zoom"] = 1, ["rotationRadians"] = 0 };
        document["undoHistory"] ??= new JsonObject { ["undoDescriptions"] = new JsonArray(), ["redoDescriptions"] = new JsonArray(), ["maximumDepth"] = 100 };
        document["materialCatalog"] ??= new JsonArray();
        document["elements"] ??= new JsonArray();
        // Timestamps use the round-trip "O" format, and each one reads the clock separately. A
        // missing projectId becomes a new random GUID, so loading the same file twice yields
        // different ids.
        document["createdAt"] ??= DateTimeOffset.UtcNow.ToString("O");
        document["modifiedAt"] ??= DateTimeOffset.UtcNow.ToString("O");
        document["name"] ??= "Untitled";
        document["projectId"] ??= Guid.NewGuid().ToString();
        return document;
    }
}
