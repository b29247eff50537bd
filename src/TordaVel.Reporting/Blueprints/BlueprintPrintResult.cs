namespace TordaVel.Reporting.Blueprints;

/// <summary>
/// Contains the non-sensitive result from submitting a drafting job to Windows spooling.
/// </summary>
public sealed record BlueprintPrintResult(string JobName, int SheetCount);
