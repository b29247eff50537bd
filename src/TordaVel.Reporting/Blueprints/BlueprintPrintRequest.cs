namespace TordaVel.Reporting.Blueprints;

using TordaVel.BuildingModel;
using TordaVel.Core.Projects;

/// <summary>
/// Requests Windows spooling for one sheet or the complete blueprint document.
/// </summary>
public sealed record BlueprintPrintRequest(
    BlueprintDocument Document,
    string? PrinterName,
    int Copies,
    bool Collate,
    bool PrintAtActualSize,
    IReadOnlyCollection<Guid>? SheetIds = null,
    IReadOnlyCollection<BuildingElement>? Elements = null,
    ProjectPublishingInformation? ProjectInformation = null,
    DateOnly? IssueDate = null);
