/*
 * Upgrades a version 3 project document to version 4 by adding a publishing information block,
 * editing the parsed JSON tree in place and returning the same object.
 */
using System.Text.Json.Nodes;

namespace TordaVel.Persistence.Projects;

public sealed class ProjectJsonMigrationV3ToV4 : IProjectJsonMigration
{
    public int FromVersion => 3;
    public int ToVersion => 4;

    public JsonObject Migrate(JsonObject document)
    {
        // An existing block is left untouched. A new block copies the top-level name into
        // projectName, or an empty string when name is absent, leaves every other field empty and
        // sets approvalDate to JSON null.
        document["publishingInformation"] ??= new JsonObject
        {
            ["projectName"] = document["name"]?.GetValue<string>() ?? string.Empty,
            ["projectNumber"] = string.Empty, ["projectDesignation"] = string.Empty,
            ["siteAddress"] = string.Empty, ["clientName"] = string.Empty,
            ["firmName"] = string.Empty, ["designerName"] = string.Empty,
            ["checkerName"] = string.Empty, ["architectEngineerName"] = string.Empty,
            ["professionalLicenseNumber"] = string.Empty, ["permitNumber"] = string.Empty,
            ["jurisdictionReferenceNumber"] = string.Empty, ["approvalDate"] = null,
            ["signatureImagePath"] = string.Empty, ["sealImagePath"] = string.Empty,
            ["copyrightNotice"] = string.Empty
        };
        document["schemaVersion"] = ToVersion;
        return document;
    }
}
