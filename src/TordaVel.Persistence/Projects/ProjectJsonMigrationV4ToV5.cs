/*
 * Gives projects without a publishing section an empty one: empty sheet, template, title block,
 * print style, revision and issue lists, plus a default structural grid. Then it stamps version 5.
 */
using System.Text.Json.Nodes;

namespace TordaVel.Persistence.Projects;

public sealed class ProjectJsonMigrationV4ToV5 : IProjectJsonMigration
{
    public int FromVersion => 4;
    public int ToVersion => 5;

    public JsonObject Migrate(JsonObject document)
    {
        // An explicit JSON null also counts as missing. An existing section is kept untouched,
        // whatever it contains.
        if (document["blueprintPublishing"] is null)
        {
            document["blueprintPublishing"] = new JsonObject
            {
                ["sheets"] = new JsonArray(),
                ["sheetTemplates"] = new JsonArray(),
                ["titleBlocks"] = new JsonArray(),
                ["printStyles"] = new JsonArray(),
                ["structuralGrid"] = new JsonObject
                {
                    ["axes"] = new JsonArray(),
                    ["dimensionUnit"] = 0,
                    ["showSpacingDimensions"] = true
                },
                ["revisions"] = new JsonArray(),
                ["issues"] = new JsonArray()
            };
        }

        document["schemaVersion"] = ToVersion;
        return document;
    }
}
