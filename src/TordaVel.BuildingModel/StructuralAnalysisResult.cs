/*
 * Holds the outcome of one structural analysis run: the trimmed profile name, a timestamp, and the
 * findings, load-path nodes and connections. Each collection is copied into a new array when the
 * result is built, so later changes to the caller's collections do not show here.
 */
namespace TordaVel.BuildingModel;

/// <summary>
/// Read-only result returned by the structural load-path adapter. Findings and traversal records copy their inputs.
/// </summary>
public sealed record StructuralAnalysisResult
{
    public StructuralAnalysisResult(
        string profileName,
        DateTimeOffset generatedAtUtc,
        IReadOnlyCollection<StructuralAnalysisFinding>? findings = null,
        IReadOnlyCollection<LoadPathNode>? loadPathNodes = null,
        IReadOnlyCollection<LoadPathConnection>? loadPathConnections = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(profileName);
        ProfileName = profileName.Trim();
        GeneratedAtUtc = generatedAtUtc;
        Findings = Copy(findings, nameof(findings));
        LoadPathNodes = Copy(loadPathNodes, nameof(loadPathNodes));
        LoadPathConnections = Copy(loadPathConnections, nameof(loadPathConnections));
    }

    public string ProfileName { get; }

    public DateTimeOffset GeneratedAtUtc { get; }

    public IReadOnlyCollection<StructuralAnalysisFinding> Findings { get; }

    public IReadOnlyCollection<LoadPathNode> LoadPathNodes { get; }

    public IReadOnlyCollection<LoadPathConnection> LoadPathConnections { get; }

    /// <summary>
    /// This is true as soon as one finding has Error severity; warnings and recommendations alone
    /// leave it false.
    /// </summary>
    public bool HasErrors => Findings.Any(finding => finding.Severity == StructuralAnalysisSeverity.Error);

    /// <summary>
    /// Returns an empty collection for null input and throws, naming the given parameter, if any
    /// entry is null; otherwise it takes an array snapshot.
    /// </summary>
    private static IReadOnlyCollection<T> Copy<T>(IReadOnlyCollection<T>? values, string parameterName)
    {
        if (values is null)
        {
            return [];
        }

        if (values.Any(value => value is null))
        {
            throw new ArgumentException("Structural analysis result collections cannot contain null values.", parameterName);
        }

        return values.ToArray();
    }
}
