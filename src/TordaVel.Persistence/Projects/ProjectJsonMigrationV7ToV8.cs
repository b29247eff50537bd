/*
 * Adds a switch color to existing electrical settings and makes sure every print style has an
 * ElectricalLightSwitch line role, then stamps version 8. This applies to shared styles and to
 * those embedded in sheet templates.
 */
using System.Text.Json.Nodes;

namespace TordaVel.Persistence.Projects;

public sealed class ProjectJsonMigrationV7ToV8 : IProjectJsonMigration
{
    public int FromVersion => 7;
    public int ToVersion => 8;

    public JsonObject Migrate(JsonObject document)
    {
        // A project with no electrical settings object gets no switch color here, and an existing
        // switchColor is kept.
        if (document["electricalSettings"] is JsonObject electrical && electrical["switchColor"] is null)
        {
            electrical["switchColor"] = Color(245, 205, 55);
        }

        if (document["blueprintPublishing"] is JsonObject publishing)
        {
            if (publishing["printStyles"] is JsonArray styles)
            {
                foreach (var style in styles.OfType<JsonObject>())
                {
                    AddSwitchRole(style);
                }
            }

            if (publishing["sheetTemplates"] is JsonArray templates)
            {
                foreach (var template in templates.OfType<JsonObject>())
                {
                    if (template["printStyle"] is JsonObject printStyle)
                    {
                        AddSwitchRole(printStyle);
                    }
                }
            }
        }

        document["schemaVersion"] = ToVersion;
        return document;
    }

    private static void AddSwitchRole(JsonObject style)
    {
        if (style["lines"] is not JsonObject lines)
        {
            return;
        }

        // Styles that already hold this role, such as those filled by the version 7 step, stay as
        // they are. Only a missing or null role gets the 0.25 mm default with pattern 0.
        if (lines["ElectricalLightSwitch"] is null)
        {
            lines["ElectricalLightSwitch"] = new JsonObject
            {
                ["widthMillimeters"] = 0.25,
                ["pattern"] = 0,
                ["color"] = Color(245, 205, 55)
            };
        }
    }

    /// <summary>
    /// Same RGBA shape as the electrical settings colors, with alpha fixed at 255.
    /// </summary>
    private static JsonObject Color(int red, int green, int blue) => new()
    {
        ["red"] = red,
        ["green"] = green,
        ["blue"] = blue,
        ["alpha"] = 255
    };
}
