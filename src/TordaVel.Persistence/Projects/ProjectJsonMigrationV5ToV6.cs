/*
 * Adds default electrical settings when the project has none: a visible layer and opaque colors
 * for wires, outlets, lights, fans and panels. Then it stamps version 6.
 */
using System.Text.Json.Nodes;

namespace TordaVel.Persistence.Projects;

public sealed class ProjectJsonMigrationV5ToV6 : IProjectJsonMigration
{
    public int FromVersion => 5;
    public int ToVersion => 6;

    public JsonObject Migrate(JsonObject document)
    {
        if (document["electricalSettings"] is null)
        {
            document["electricalSettings"] = new JsonObject
            {
                ["isLayerVisible"] = true,
                ["wireColor"] = Color(45, 125, 225),
                ["outletColor"] = Color(40, 105, 210),
                ["lightColor"] = Color(235, 145, 45),
                ["fanColor"] = Color(235, 205, 55),
                ["panelColor"] = Color(190, 195, 202)
            };
        }

        document["schemaVersion"] = ToVersion;
        return document;
    }

    /// <summary>
    /// Builds an RGBA color object with alpha fixed at 255, so every default color here is opaque.
    /// </summary>
    private static JsonObject Color(int red, int green, int blue) => new()
    {
        ["red"] = red,
        ["green"] = green,
        ["blue"] = blue,
        ["alpha"] = 255
    };
}
