/*
 * Makes sure every element carries structural properties with an analysis data block, then stamps
 * version 13. Elements without structural properties get non-load-bearing defaults. Any structural
 * object lacking analysis data gets an empty one.
 */
using System.Text.Json.Nodes;

namespace TordaVel.Persistence.Projects;

public sealed class ProjectJsonMigrationV12ToV13 : IProjectJsonMigration
{
    public int FromVersion => 12;
    public int ToVersion => 13;

    public JsonObject Migrate(JsonObject document)
    {
        if (document["elements"] is JsonArray elements)
        {
            foreach (var element in elements.OfType<JsonObject>())
            {
                // A value that is not a JSON object, including null, is replaced by the defaults
                // rather than merged.
                var structural = element["structuralProperties"] as JsonObject;
                if (structural is null)
                {
                    structural = new()
                    {
                        ["isLoadBearing"] = false,
                        ["designLoadKilonewtons"] = null,
                        ["allowableStressMegapascals"] = null,
                        ["structuralSystem"] = null
                    };
                    element["structuralProperties"] = structural;
                }
                // Existing analysis data is kept. The empty block has zero role and source codes,
                // empty load, support, span and connection lists, and null directions and notes.
                if (structural["analysisData"] is null)
                {
                    structural["analysisData"] = EmptyAnalysisData();
                }
            }
        }

        document["schemaVersion"] = ToVersion;
        return document;
    }

    private static JsonObject EmptyAnalysisData() => new()
    {
        ["memberRole"] = 0,
        ["dataSource"] = 0,
        ["loads"] = new JsonArray(),
        ["supports"] = new JsonArray(),
        ["spans"] = new JsonArray(),
        ["loadPathNode"] = null,
        ["loadPathConnections"] = new JsonArray(),
        ["bearingDirectionRadians"] = null,
        ["spanDirectionRadians"] = null,
        ["notes"] = null
    };
}
