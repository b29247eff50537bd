namespace TordaVel.Reporting.Blueprints;

/// <summary>Immutable input for composing a blueprint package.</summary>
public sealed record BlueprintCompositionRequest(
    Guid DocumentId,
    string DocumentName,
    IReadOnlyList<BlueprintSheet> Sheets,
    IReadOnlyList<TitleBlockDefinition> TitleBlocks,
    IReadOnlyList<PrintStyle> PrintStyles);
