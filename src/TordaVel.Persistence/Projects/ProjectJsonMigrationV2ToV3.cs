/*
 * Upgrades a version 2 project document to version 3 in place, filling three settings defaults and
 * giving each untyped element an elementType inferred from its category code or geometry kind.
 */
using System.Text.Json.Nodes;

namespace TordaVel.Persistence.Projects;

public sealed class ProjectJsonMigrationV2ToV3 : IProjectJsonMigration
{
    public int FromVersion => 2;
    public int ToVersion => 3;

    public JsonObject Migrate(JsonObject document)
    {
        document["schemaVersion"] = ToVersion;
        // Defaults go in only when a settings object exists, and ??= replaces only keys that are
        // missing or hold JSON null, so stored rates are kept.
        if (document["settings"] is JsonObject settings)
        {
            settings["unitDisplaySystem"] ??= 0;
            settings["estimateSalesTaxRate"] ??= 0.0825m;
            settings["estimateMarkupRate"] ??= 0.10m;
        }

        if (document["elements"] is not JsonArray elements) return document;
        foreach (var node in elements)
        {
            // Elements that already carry a type are skipped, so running this step again changes
            // nothing for them.
            if (node is not JsonObject element || element["elementType"] is not null) continue;
            var category = (element["category"] as JsonObject)?["code"]?.GetValue<string>();
            var geometryKind = (element["geometry"] as JsonObject)?["kind"]?.GetValue<string>();
            element["elementType"] = InferElementType(category, geometryKind);
        }

        return document;
    }

    /// <summary>
    /// Matching ignores case, so category 'door' yields 'Door'. A geometry kind of Wall gives Wall
    /// even when the category is absent. Any other combination, including both values null, throws
    /// InvalidDataException, which aborts the whole load.
    /// </summary>
    private static string InferElementType(string? categoryCode, string? geometryKind) =>
        string.Equals(categoryCode, "Wall", StringComparison.OrdinalIgnoreCase) || string.Equals(geometryKind, "Wall", StringComparison.OrdinalIgnoreCase) ? "Wall" :
        string.Equals(categoryCode, "Door", StringComparison.OrdinalIgnoreCase) ? "Door" :
        string.Equals(categoryCode, "Window", StringComparison.OrdinalIgnoreCase) ? "Window" :
        string.Equals(categoryCode, "Floor", StringComparison.OrdinalIgnoreCase) ? "Floor" :
        string.Equals(categoryCode, "Roof", StringComparison.OrdinalIgnoreCase) ? "Roof" :
        string.Equals(categoryCode, "Foundation", StringComparison.OrdinalIgnoreCase) ? "Foundation" :
        throw new InvalidDataException($"Cannot infer persisted element type from category '{categoryCode}' and geometry '{geometryKind}'.");
}
