/*
 * Declares the options and per-element result records for structural classification; analysis
 * passes its profile and preserve flag through StructuralClassificationOptions.
 */
namespace TordaVel.BuildingModel;

/// <summary>
/// Operation-scoped options for structural classification with a given analysis profile.
/// </summary>
public sealed record StructuralClassificationOptions(
    StructuralAnalysisProfile Profile,
    bool PreserveUserDefinedAnalysisData = true)
{
    /// <summary>
    /// Default uses the residential default profile with PreserveUserDefinedAnalysisData true.
    /// </summary>
    public static StructuralClassificationOptions Default { get; } = new(StructuralAnalysisProfileCatalog.ResidentialDefault);
}

/// <summary>
/// Structural analysis data assigned to one element, with the reason for the classification.
/// </summary>
public sealed record StructuralElementClassification(
    Guid ElementId,
    StructuralAnalysisData AnalysisData,
    string Reason);
