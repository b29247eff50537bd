/*
 * Normalizes where a symbol definition came from: the format is required and stored uppercased,
 * while path and block name are optional and stored trimmed or as null.
 */
namespace TordaVel.BuildingModel;

/// <summary>
/// Describes the source used for one normalized symbol definition.
/// </summary>
public sealed record SymbolSourceInfo
{
    public SymbolSourceInfo(string sourceFormat, string? sourcePath = null, string? sourceBlockName = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceFormat);
        // Trimming and uppercasing make later format comparisons independent of case and
        // surrounding spaces.
        SourceFormat = sourceFormat.Trim().ToUpperInvariant();
        SourcePath = string.IsNullOrWhiteSpace(sourcePath) ? null : sourcePath.Trim();
        SourceBlockName = string.IsNullOrWhiteSpace(sourceBlockName) ? null : sourceBlockName.Trim();
    }

    public string SourceFormat { get; }
    public string? SourcePath { get; }
    public string? SourceBlockName { get; }
}
