namespace TordaVel.Reporting.Blueprints;

/// <summary>
/// Contains the file produced from a drafting document.
/// </summary>
public sealed record BlueprintExportResult(
    string OutputPath,
    int SheetCount,
    long FileSizeBytes);
