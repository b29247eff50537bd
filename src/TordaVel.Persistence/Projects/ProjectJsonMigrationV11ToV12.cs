/*
 * Introduces building levels. From the element list it builds Level 1, plus a Foundation and a
 * Roof level when such elements exist, and sizes them from the tallest wall. It then tags every
 * element with a level id and stamps version 12.
 */
using TordaVel.BuildingModel;
using System.Text.Json.Nodes;
namespace TordaVel.Persistence.Projects;
public sealed class ProjectJsonMigrationV11ToV12 : IProjectJsonMigration
{
    /// <summary>
    /// Fixed ids, so every migrated project uses the same level ids, and code elsewhere in the
    /// assembly can match them.
    /// </summary>
    internal static readonly Guid FoundationLevelId = Guid.Parse("11000000-0000-0000-0000-000000000001");
    internal static readonly Guid LevelOneId = Guid.Parse("11000000-0000-0000-0000-000000000002");
    internal static readonly Guid RoofLevelId = Guid.Parse("11000000-0000-0000-0000-000000000003");
    public int FromVersion => 11;
    public int ToVersion => 12;
    public JsonObject Migrate(JsonObject document)
    {
        // A missing elements array becomes an empty one that is never stored back, so the document
        // gets only Level 1.
        JsonArray elements = document["elements"] as JsonArray ?? new JsonArray();
        bool hasFoundation = HasType(elements, "Foundation");
        bool hasRoof = HasType(elements, "Roof");
        // Floor-to-floor height is the tallest wall plus 0.2 m, never below 10 × 0.3048 = 3.048 m.
        // For example, 2.7 m walls give 3.048 m and 3.5 m walls give 3.7 m.
        double height = Math.Max(10.0 * 0.3048, MaximumWallHeight(elements) + 0.2);
        // Each of these levels sits at the lowest base elevation of its elements. Without usable
        // values, the roof falls back to +height and the foundation to −height.
        double roofElevation = MinimumPlanarElevation(elements, "Roof", height);
        double foundationElevation = MinimumPlanarElevation(elements, "Foundation", -height);
        JsonArray levels = new();
        if (hasFoundation)
        {
            levels.Add(Level(FoundationLevelId, "Foundation", "FND", -1, foundationElevation, height, -1, BuildingLevelType.Foundation));
        }
        levels.Add(Level(LevelOneId, "Level 1", "L1", 1, 0.0, height, 0, BuildingLevelType.Standard));
        if (hasRoof)
        {
            levels.Add(Level(RoofLevelId, "Roof", "RF", 2, roofElevation, height, 1, BuildingLevelType.Roof));
        }
        document["levels"] = levels;
        foreach (JsonObject element in elements.OfType<JsonObject>())
        {
            string? type = element["elementType"]?.GetValue<string>();
            // This switch ignores casing, as the level checks above do, so a missing type, walls and
            // everything else land on Level 1.
            element["levelId"] = type?.ToUpperInvariant() switch { "FOUNDATION" => FoundationLevelId, "ROOF" => RoofLevelId, _ => LevelOneId };
        }
        document["schemaVersion"] = ToVersion;
        return document;
    }
    private static bool HasType(JsonArray elements, string type) =>
        elements.OfType<JsonObject>().Any(element => string.Equals(element["elementType"]?.GetValue<string>(), type, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// A wall without a height counts as 0 m, and having no walls also gives 0, so the 3.048 m
    /// minimum applies.
    /// </summary>
    private static double MaximumWallHeight(JsonArray elements) =>
        elements.OfType<JsonObject>()
            .Where(element => string.Equals(element["elementType"]?.GetValue<string>(), "Wall", StringComparison.OrdinalIgnoreCase))
            .Select(element => element["geometry"]?["wall"]?["heightMeters"]?.GetValue<double>() ?? 0.0)
            .DefaultIfEmpty(0.0)
            .Max();
    /// <summary>
    /// Null and non-finite elevations are dropped; if none remain, the fallback is returned.
    /// </summary>
    private static double MinimumPlanarElevation(JsonArray elements, string type, double fallback) =>
        elements.OfType<JsonObject>()
            .Where(element => string.Equals(element["elementType"]?.GetValue<string>(), type, StringComparison.OrdinalIgnoreCase))
            .Select(element => element["geometry"]?["planarElement"]?["baseElevationMeters"]?.GetValue<double>())
            .Where(value => value.HasValue && double.IsFinite(value.Value))
            .Select(value => value!.Value)
            .DefaultIfEmpty(fallback)
            .Min();
    /// <summary>
    /// Default wall height is capped at 9 × 0.3048 = 2.7432 m and ceiling height at 8 × 0.3048 =
    /// 2.4384 m. If the level height is lower, that height is the cap instead.
    /// </summary>
    private static JsonObject Level(Guid id, string name, string abbreviation, int number, double elevation, double height, int order, BuildingLevelType type) => new()
    {
        ["id"] = id,
        ["name"] = name,
        ["abbreviation"] = abbreviation,
        ["levelNumber"] = number,
        ["elevationMeters"] = elevation,
        ["floorToFloorHeightMeters"] = height,
        ["defaultWallHeightMeters"] = Math.Min(9.0 * 0.3048, height),
        ["defaultCeilingHeightMeters"] = Math.Min(8.0 * 0.3048, height),
        ["displayOrder"] = order,
        ["levelType"] = (int)type,
        ["metadata"] = new JsonObject()
    };
}
