/*
 * Changes no project data; it only stamps schema version 14, the version the pipeline stops at.
 */
using System.Text.Json.Nodes;

namespace TordaVel.Persistence.Projects;

public sealed class ProjectJsonMigrationV13ToV14 : IProjectJsonMigration
{
    public int FromVersion => 13;
    public int ToVersion => 14;

    public JsonObject Migrate(JsonObject document)
    {
        document["schemaVersion"] = ToVersion;
        return document;
    }
}
