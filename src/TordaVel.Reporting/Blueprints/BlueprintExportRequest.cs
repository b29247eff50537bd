namespace TordaVel.Reporting.Blueprints;

using TordaVel.BuildingModel;
using TordaVel.Core.Projects;

/// <summary>
/// Requests vector export of one composed sheet or the complete blueprint document.
/// </summary>
public sealed record BlueprintExportRequest(
    BlueprintDocument Document,
    string DestinationPath,
    BlueprintExportFormat Format,
    IReadOnlyCollection<Guid>? SheetIds = null,
    IReadOnlyCollection<BuildingElement>? Elements = null,
    ProjectPublishingInformation? ProjectInformation = null,
    DateOnly? IssueDate = null);
