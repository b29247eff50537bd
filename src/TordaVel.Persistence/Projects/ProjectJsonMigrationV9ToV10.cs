/*
 * Changes no project data; it only stamps schema version 10 so the pipeline can continue.
 */
using System.Text.Json.Nodes;

namespace TordaVel.Persistence.Projects;

public sealed class ProjectJsonMigrationV9ToV10 : IProjectJsonMigration
{
    public int FromVersion => 9;
    public int ToVersion => 10;

    public JsonObject Migrate(JsonObject document)
    {
        document["schemaVersion"] = ToVersion;
        return document;
    }
}
