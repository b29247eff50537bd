/*
 * Adds plumbing settings when they are absent, with every plumbing layer visible except
 * annotations. It also turns on the plumbing feature flag in general settings if that flag is
 * unset, then stamps version 9.
 */
using System.Text.Json.Nodes;

namespace TordaVel.Persistence.Projects;

public sealed class ProjectJsonMigrationV8ToV9 : IProjectJsonMigration
{
    public int FromVersion => 8;
    public int ToVersion => 9;

    public JsonObject Migrate(JsonObject document)
    {
        if (document["plumbingSettings"] is null)
        {
            document["plumbingSettings"] = new JsonObject
            {
                ["isFeatureEnabled"] = true,
                ["isColdWaterLayerVisible"] = true,
                ["isHotWaterLayerVisible"] = true,
                ["isDrainWasteLayerVisible"] = true,
                ["isVentLayerVisible"] = true,
                ["isFixtureLayerVisible"] = true,
                ["isAnnotationLayerVisible"] = false
            };
        }

        // Only an existing settings object gets the flag. A stored false is kept, because only a
        // missing or null value counts as unset.
        if (document["settings"] is JsonObject settings && settings["enablePlumbingFeatures"] is null)
        {
            settings["enablePlumbingFeatures"] = true;
        }

        document["schemaVersion"] = ToVersion;
        return document;
    }
}
