using TordaVel.BuildingModel;

namespace TordaVel.Reporting.Blueprints;

/// <summary>
/// A renderer-neutral vector projection of a blueprint document, made of
/// an ordered list of pages.
/// </summary>
public sealed record BlueprintVectorDocument(
    IReadOnlyList<BlueprintVectorPage> Pages);

/// <summary>
/// One command stream paired with the sheet identity and size.
/// </summary>
public sealed record BlueprintVectorPage(
    Guid SheetId,
    string SheetNumber,
    SheetSize Size,
    IReadOnlyList<BlueprintVectorCommand> Commands);

/// <summary>
/// Resources and blueprint geometry for vector blueprint generation.
/// </summary>
public sealed record BlueprintRenderRequest(
    BlueprintDocument Document,
    IReadOnlyCollection<BuildingElement> Elements,
    TordaVel.Core.Projects.ProjectPublishingInformation ProjectInformation,
    DateOnly IssueDate);
