/*
 * Adds six electrical line roles to the line table of every print style, then stamps version 7.
 * This covers both the shared styles in the publishing section and the style embedded in each
 * sheet template. Projects without a publishing section only get the new version.
 */
using System.Text.Json.Nodes;

namespace TordaVel.Persistence.Projects;

public sealed class ProjectJsonMigrationV6ToV7 : IProjectJsonMigration
{
    public int FromVersion => 6;
    public int ToVersion => 7;

    public JsonObject Migrate(JsonObject document)
    {
        if (document["blueprintPublishing"] is JsonObject publishing)
        {
            if (publishing["printStyles"] is JsonArray styles)
            {
                // OfType skips JSON nulls and non-object entries in the array, so such items are
                // left as they are.
                foreach (var style in styles.OfType<JsonObject>())
                {
                    AddElectricalRoles(style);
                }
            }

            if (publishing["sheetTemplates"] is JsonArray templates)
            {
                foreach (var template in templates.OfType<JsonObject>())
                {
                    if (template["printStyle"] is JsonObject printStyle)
                    {
                        AddElectricalRoles(printStyle);
                    }
                }
            }
        }

        document["schemaVersion"] = ToVersion;
        return document;
    }

    private static void AddElectricalRoles(JsonObject style)
    {
        // A style without a lines object is left alone rather than given one.
        if (style["lines"] is not JsonObject lines)
        {
            return;
        }

        Add(lines, "ElectricalWire", 0.13, 45, 125, 225);
        Add(lines, "ElectricalOutlet", 0.25, 40, 105, 210);
        Add(lines, "ElectricalLightSwitch", 0.25, 245, 205, 55);
        Add(lines, "ElectricalLightFixture", 0.25, 235, 145, 45);
        Add(lines, "ElectricalFanFixture", 0.25, 235, 205, 55);
        Add(lines, "ElectricalPanel", 0.35, 190, 195, 202);
    }

    private static void Add(JsonObject lines, string role, double width, int red, int green, int blue)
    {
        // Roles already present keep their stored width, pattern and color. Only missing or null
        // roles get the default, so running the step twice changes nothing.
        if (lines[role] is not null)
        {
            return;
        }

        lines[role] = new JsonObject
        {
            ["widthMillimeters"] = width,
            ["pattern"] = 0,
            ["color"] = new JsonObject
            {
                ["red"] = red,
                ["green"] = green,
                ["blue"] = blue
            }
        };
    }
}
