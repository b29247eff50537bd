/*
 * Upgrades a parsed project document step by step until it reaches version 14. At each step it
 * runs the migration whose FromVersion equals the current version, then moves to that migration's
 * ToVersion. Documents newer than 14, and versions with no registered step, are rejected.
 */
using System.IO;
using System.Text.Json.Nodes;

namespace TordaVel.Persistence.Projects;

public static class ProjectJsonMigrationPipeline
{
    /// <summary>
    /// Apply finds steps by FromVersion, so list order does not matter. Each from-version must
    /// appear only once, because SingleOrDefault throws on duplicates.
    /// </summary>
    public static IReadOnlyList<IProjectJsonMigration> DefaultMigrations { get; } =
    [
        new ProjectJsonMigrationV1ToV2(),
        new ProjectJsonMigrationV2ToV3(),
        new ProjectJsonMigrationV3ToV4(),
        new ProjectJsonMigrationV4ToV5(),
        new ProjectJsonMigrationV5ToV6(),
        new ProjectJsonMigrationV6ToV7(),
        new ProjectJsonMigrationV7ToV8(),
        new ProjectJsonMigrationV8ToV9(),
        new ProjectJsonMigrationV9ToV10(),
        new ProjectJsonMigrationV10ToV11(),
        new ProjectJsonMigrationV11ToV12(),
        new ProjectJsonMigrationV12ToV13(),
        new ProjectJsonMigrationV13ToV14()
    ];

    public static JsonObject Apply(JsonNode node, IEnumerable<IProjectJsonMigration> migrations)
    {
        if (node is not JsonObject document)
        {
            throw new InvalidDataException("Project file root must be a JSON object.");
        }

        // A document without schemaVersion is treated as version 1.
        int current = document["schemaVersion"]?.GetValue<int>() ?? 1;
        while (current < ProjectPersistenceDocument.CurrentSchemaVersion)
        {
            IProjectJsonMigration? migration = migrations.SingleOrDefault(candidate => candidate.FromVersion == current);
            if (migration is null)
            {
                throw new InvalidDataException($"No migration is registered from project schema version {current}.");
            }

            document = migration.Migrate(document);
            current = migration.ToVersion;
            // The version is stamped again here, so the loop's value stays right whatever the step
            // itself wrote.
            document["schemaVersion"] = current;
        }

        if (current > ProjectPersistenceDocument.CurrentSchemaVersion)
        {
            throw new InvalidDataException($"Project schema version {current} is newer than this application supports.");
        }

        return document;
    }
}
