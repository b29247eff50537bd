/*
 * Adds five plumbing line roles to every print style, both the shared ones and those inside sheet
 * templates, then stamps version 11. The roles cover cold water, hot water, drain waste, vent and
 * fixture lines. Existing roles, and styles without a lines table, are left alone.
 */
using System.Text.Json.Nodes;

namespace TordaVel.Persistence.Projects;

public sealed class ProjectJsonMigrationV10ToV11 : IProjectJsonMigration
{
    public int FromVersion => 10;
    public int ToVersion => 11;

    public JsonObject Migrate(JsonObject document)
    {
        if (document["blueprintPublishing"] is JsonObject publishing)
        {
            if (publishing["printStyles"] is JsonArray styles)
            {
                foreach (var style in styles.OfType<JsonObject>())
                {
                    AddPlumbingRoles(style);
                }
            }

            if (publishing["sheetTemplates"] is JsonArray templates)
            {
                foreach (var template in templates.OfType<JsonObject>())
                {
                    if (template["printStyle"] is JsonObject printStyle)
                    {
                        AddPlumbingRoles(printStyle);
                    }
                }
            }
        }

        document["schemaVersion"] = ToVersion;
        return document;
    }

    private static void AddPlumbingRoles(JsonObject style)
    {
        if (style["lines"] is not JsonObject lines)
        {
            return;
        }

        // Drain waste and fixture lines get the heavier 0.35 mm width, and only the vent role uses
        // pattern 1 instead of 0.
        Add(lines, "PlumbingColdWater", 0.18, 45, 135, 230, 0);
        Add(lines, "PlumbingHotWater", 0.18, 225, 75, 65, 0);
        Add(lines, "PlumbingDrainWaste", 0.35, 80, 165, 105, 0);
        Add(lines, "PlumbingVent", 0.18, 165, 110, 210, 1);
        Add(lines, "PlumbingFixture", 0.35, 80, 195, 205, 0);
    }

    private static void Add(JsonObject lines, string role, double width, int red, int green, int blue, int pattern)
    {
        // A role already present is never overwritten, even when its values differ from these
        // defaults, so the step can be repeated safely.
        if (lines[role] is not null)
        {
            return;
        }

        // Each role gets its own new color object, so a later edit to one role's color does not
        // affect another's.
        lines[role] = new JsonObject
        {
            ["widthMillimeters"] = width,
            ["pattern"] = pattern,
            ["color"] = new JsonObject
            {
                ["red"] = red,
                ["green"] = green,
                ["blue"] = blue,
                ["alpha"] = 255
            }
        };
    }
}
