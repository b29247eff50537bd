/*
 * Builds a four-table report workbook from a structural analysis result and the building elements
 * it refers to. Generate indexes elements and load path nodes by id once, then passes those
 * lookups to the table builders so that findings, nodes and connections can show element names and
 * categories. Where an id has no match, rows fall back to the raw id text or a node label instead
 * of failing. ConvertQuantity converts tributary areas to the requested unit system before they
 * are written.
 */
using TordaVel.BuildingModel;
using TordaVel.Materials;

namespace TordaVel.Reporting;

/// <inheritdoc />
public sealed class StructuralAnalysisReportGenerator : IStructuralAnalysisReportGenerator
{
    /// <inheritdoc />
    public ReportWorkbook Generate(StructuralAnalysisReportRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Analysis);
        ArgumentNullException.ThrowIfNull(request.Elements);

        // ToDictionary throws if two elements or two nodes share an id, so ids must be unique in
        // the request. Both lookups are built before any table, so every table uses the same maps.
        var elements = request.Elements.ToDictionary(element => element.Id);
        var nodes = request.Analysis.LoadPathNodes.ToDictionary(node => node.Id);

        // Tables appear in this fixed order, and the workbook timestamp is the analysis time, not
        // the time the report was built.
        return new ReportWorkbook(
            "TordaVel Structural Analysis Report",
            request.Analysis.GeneratedAtUtc,
            [
                Summary(request.Analysis, request.ScopeName),
                Findings(request.Analysis, elements),
                LoadPathNodes(request.Analysis, elements, request.UnitSystem),
                LoadPathConnections(request.Analysis, elements, nodes)
            ]);
    }

    /// <summary>
    /// Counts come straight from the analysis collections. A null, empty or whitespace scope name
    /// is shown as Project; any other scope name is trimmed.
    /// </summary>
    private static ReportTable Summary(StructuralAnalysisResult analysis, string scopeName) =>
        new(
            "Structural Summary",
            ["Metric", "Value"],
            [
                ReportRow.FromValues("Profile", analysis.ProfileName),
                ReportRow.FromValues("Scope", string.IsNullOrWhiteSpace(scopeName) ? "Project" : scopeName.Trim()),
                ReportRow.FromValues("Generated UTC", analysis.GeneratedAtUtc),
                ReportRow.FromValues("Findings", analysis.Findings.Count),
                ReportRow.FromValues("Errors", analysis.Findings.Count(finding => finding.Severity == StructuralAnalysisSeverity.Error)),
                ReportRow.FromValues("Warnings", analysis.Findings.Count(finding => finding.Severity == StructuralAnalysisSeverity.Warning)),
                ReportRow.FromValues("Load Path Nodes", analysis.LoadPathNodes.Count),
                ReportRow.FromValues("Load Path Connections", analysis.LoadPathConnections.Count)
            ]);

    /// <summary>
    /// Findings sort by descending severity enum value, then by code ignoring case.
    /// </summary>
    private static ReportTable Findings(
        StructuralAnalysisResult analysis,
        IReadOnlyDictionary<Guid, BuildingElement> elements) =>
        new(
            "Structural Findings",
            ["Severity", "Code", "Message", "Recommendation", "Element Id", "Element Name", "Category"],
            [.. analysis.Findings
                .OrderByDescending(finding => finding.Severity)
                .ThenBy(finding => finding.Code, StringComparer.OrdinalIgnoreCase)
                .Select(finding =>
                {
                    // A finding with no element id, or with an id not in the request elements,
                    // leaves the name and category cells empty, while the id cell still shows
                    // whatever id it had.
                    var element = finding.ElementId is { } elementId && elements.TryGetValue(elementId, out var value)
                        ? value
                        : null;
                    return ReportRow.FromValues(
                        finding.Severity,
                        finding.Code,
                        finding.Message,
                        finding.Recommendation,
                        finding.ElementId,
                        element?.Name,
                        element?.Category.Code);
                })]);

    /// <summary>
    /// Rows sort by element name, or by the element id text when the element is missing, even
    /// though the shown name then falls back to the node label.
    /// </summary>
    private static ReportTable LoadPathNodes(
        StructuralAnalysisResult analysis,
        IReadOnlyDictionary<Guid, BuildingElement> elements,
        ReportUnitSystem unitSystem) =>
        new(
            "Load Path Nodes",
            ["Node Id", "Element Id", "Element Name", "Category", "Role", "Level Id", "Tributary Area", "Area Unit"],
            [.. analysis.LoadPathNodes
                .OrderBy(node => ElementName(elements, node.ElementId), StringComparer.OrdinalIgnoreCase)
                .Select(node =>
                {
                    // Without a tributary area, both the value and the unit stay null. Otherwise,
                    // for example, 10 m^2 reported in imperial becomes 107.63910417 ft^2.
                    var area = node.TributaryAreaSquareMeters is { } squareMeters
                        ? ConvertQuantity(squareMeters, MeasurementUnit.SquareMeter, unitSystem)
                        : (Value: default(double?), Unit: (string?)null);
                    elements.TryGetValue(node.ElementId, out var element);
                    return ReportRow.FromValues(
                        node.Id,
                        node.ElementId,
                        element?.Name ?? node.Label,
                        element?.Category.Code,
                        node.MemberRole,
                        node.LevelId,
                        area.Value,
                        area.Unit);
                })]);

    /// <summary>
    /// Connections sort by source element name and then by target element name, both resolved
    /// through the node map.
    /// </summary>
    private static ReportTable LoadPathConnections(
        StructuralAnalysisResult analysis,
        IReadOnlyDictionary<Guid, BuildingElement> elements,
        IReadOnlyDictionary<Guid, LoadPathNode> nodes) =>
        new(
            "Load Path Connections",
            ["Connection Id", "From Element", "To Element", "Kind", "Transferred Load (kN)", "Notes"],
            [.. analysis.LoadPathConnections
                .OrderBy(connection => ElementNameForNode(elements, nodes, connection.FromNodeId), StringComparer.OrdinalIgnoreCase)
                .ThenBy(connection => ElementNameForNode(elements, nodes, connection.ToNodeId), StringComparer.OrdinalIgnoreCase)
                .Select(connection => ReportRow.FromValues(
                    connection.Id,
                    ElementNameForNode(elements, nodes, connection.FromNodeId),
                    ElementNameForNode(elements, nodes, connection.ToNodeId),
                    connection.Kind,
                    connection.TransferredLoadKilonewtons,
                    connection.Notes))]);

    private static string ElementNameForNode(
        IReadOnlyDictionary<Guid, BuildingElement> elements,
        IReadOnlyDictionary<Guid, LoadPathNode> nodes,
        Guid nodeId)
    {
        // A connection endpoint missing from the node map is shown as its node id. A node whose
        // element is missing is shown as the element id.
        if (!nodes.TryGetValue(nodeId, out var node))
        {
            return nodeId.ToString("D");
        }

        return ElementName(elements, node.ElementId);
    }

    private static string ElementName(IReadOnlyDictionary<Guid, BuildingElement> elements, Guid elementId) =>
        elements.TryGetValue(elementId, out var element) ? element.Name : elementId.ToString("D");

    /// <summary>
    /// Returns the value with a unit label. Metric keeps the number as it is, and any other unit
    /// system converts to feet, pounds and their square or cubic forms.
    /// </summary>
    private static (double Value, string Unit) ConvertQuantity(
        double value,
        MeasurementUnit unit,
        ReportUnitSystem unitSystem)
    {
        if (unitSystem == ReportUnitSystem.Metric)
        {
            var metricUnit = unit switch
            {
                MeasurementUnit.LinearMeter => "m",
                MeasurementUnit.SquareMeter => "m^2",
                MeasurementUnit.CubicMeter => "m^3",
                MeasurementUnit.Kilogram => "kg",
                _ => "each"
            };
            return (value, metricUnit);
        }

        // For example, 2 m becomes 6.56167979 ft. Units outside the four known ones pass through
        // unchanged, labelled each, in both systems.
        return unit switch
        {
            MeasurementUnit.LinearMeter => (value * 3.280839895, "ft"),
            MeasurementUnit.SquareMeter => (value * 10.763910417, "ft^2"),
            MeasurementUnit.CubicMeter => (value * 35.314666721, "ft^3"),
            MeasurementUnit.Kilogram => (value * 2.204622622, "lb"),
            _ => (value, "each")
        };
    }
}
