/*
 * Static helpers on the main window view model turn structural, workbook, plumbing, HVAC, takeoff,
 * cost and cabinet results into plain multi-line text, with one method per report kind. Each
 * method builds its sections with string interpolation and pads columns with alignment specifiers.
 * When a collection is empty, the method substitutes a fixed sentence so the section is never
 * blank. Lengths, areas and quantities pass through ConvertQuantity or a DimensionUnitFormat
 * chosen from the display system, and money passes through FormatCurrency. The methods keep no
 * state, so they can be called in any order.
 */
using TordaVel.BuildingModel; using TordaVel.Core.Configuration; using TordaVel.Drawing; using TordaVel.Estimating; using TordaVel.Licensing; using TordaVel.Materials; using TordaVel.Persistence; using TordaVel.Reporting; using TordaVel.ThreeD; using TordaVel.UI.Services; using TordaVel.Validation;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Printing; using System.Threading; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls.Primitives; using System.Windows.Documents; using System.Windows.Media;
namespace TordaVel.UI.ViewModels;
public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Builds a header with the profile, scope, local generation time and three counts, then adds
    /// the findings, load-path node and connection sections, each separated by a blank line.
    /// </summary>
    private static string StructuralAnalysisDetails(StructuralAnalysisResult result,IEnumerable<BuildingElement>elements,UnitDisplaySystem units,BuildingLevel?activeLevel)
    {
        // ToDictionary throws on duplicate keys, so element ids and node ids must each be unique
        // here.
        Dictionary<Guid,BuildingElement>elementMap=elements.ToDictionary(element=>element.Id);
        Dictionary<Guid,LoadPathNode>nodeMap=result.LoadPathNodes.ToDictionary(node=>node.Id);
        // A null level means the whole project; otherwise the level name and abbreviation become
        // the scope, for example "Level 2 (L2)".
        string scope=activeLevel is null?"Project":$"{activeLevel.Name} ({activeLevel.Abbreviation})";
        // Findings are sorted by severity, highest first, then by code ignoring case, and are
        // separated by blank lines. Recommendation and Element lines are added only when a
        // recommendation has non-whitespace text or an element id is present.
        string findings=result.Findings.Count==0?"No structural analysis findings.":string.Join(Environment.NewLine+Environment.NewLine,result.Findings.OrderByDescending(finding=>finding.Severity).ThenBy(finding=>finding.Code,StringComparer.OrdinalIgnoreCase).Select(finding=>$"[{finding.Severity}] {finding.Code}{Environment.NewLine}{finding.Message}"+(string.IsNullOrWhiteSpace(finding.Recommendation)?string.Empty:Environment.NewLine+"Recommendation: "+finding.Recommendation)+(finding.ElementId is {}elementId?Environment.NewLine+"Element: "+ElementLabel(elementMap,elementId):string.Empty)));
        // Nodes are sorted by their readable label. The explicit nullable-tuple cast gives both
        // branches one type, so a missing tributary area prints "n/a" instead of being converted.
        // The "0.###" format keeps up to three decimals, so 12.3456 prints as 12.346.
        string nodes=result.LoadPathNodes.Count==0?"No structural load-path nodes were generated.":string.Join(Environment.NewLine,result.LoadPathNodes.OrderBy(node=>ElementLabel(elementMap,node.ElementId),StringComparer.OrdinalIgnoreCase).Select(node=>{var tributary=node.TributaryAreaSquareMeters is {}area?ConvertQuantity(area,MeasurementUnit.SquareMeter,units):((double Quantity,string Unit)?)null;return $"{ElementLabel(elementMap,node.ElementId),-36}  Role: {node.MemberRole,-20}  "+(tributary is {}value?$"Tributary area: {value.Quantity:0.###} {value.Unit}":"Tributary area: n/a");}));
        // Connections keep the result's order. An endpoint id that is not in the node map prints
        // as the raw hyphenated GUID, and a null transferred load prints "n/a".
        string connections=result.LoadPathConnections.Count==0?"No documented load-path connections were generated.":string.Join(Environment.NewLine,result.LoadPathConnections.Select(connection=>{string from=nodeMap.TryGetValue(connection.FromNodeId,out LoadPathNode? fromNode)?ElementLabel(elementMap,fromNode.ElementId):connection.FromNodeId.ToString("D");string to=nodeMap.TryGetValue(connection.ToNodeId,out LoadPathNode? toNode)?ElementLabel(elementMap,toNode.ElementId):connection.ToNodeId.ToString("D");string load=connection.TransferredLoadKilonewtons is {}transferred?$"{transferred:0.###} kN":"n/a";return $"{from} -> {to}  Kind: {connection.Kind}  Transferred gravity load: {load}";}));
        // The counts come from the raw collections, so they still report 0 when the sections show
        // their empty-state sentences.
        return $"Profile: {result.ProfileName}{Environment.NewLine}Scope: {scope}{Environment.NewLine}Generated: {result.GeneratedAtUtc.LocalDateTime:g}{Environment.NewLine}Nodes: {result.LoadPathNodes.Count}{Environment.NewLine}Connections: {result.LoadPathConnections.Count}{Environment.NewLine}Findings: {result.Findings.Count}{Environment.NewLine}{Environment.NewLine}Findings{Environment.NewLine}{findings}{Environment.NewLine}{Environment.NewLine}Load Path Nodes{Environment.NewLine}{nodes}{Environment.NewLine}{Environment.NewLine}Load Path Connections{Environment.NewLine}{connections}";
    }
    /// <summary>
    /// Falls back to the bare GUID when the id is not among the supplied elements, so findings for
    /// absent elements stay identifiable.
    /// </summary>
    private static string ElementLabel(IReadOnlyDictionary<Guid,BuildingElement>elements,Guid elementId)=>elements.TryGetValue(elementId,out BuildingElement? element)?$"{element.Name} [{element.Category.Code}] ({element.Id})":elementId.ToString("D");
    private static string WorkbookDetails(ReportWorkbook workbook)
    {
        // Each separator run is the header length clamped to 3..24 dashes: "ID" gets 3, "Quantity"
        // gets 8 and a 30-character header gets 24. Cells are not padded, so rows line up with the
        // headers only when the text lengths happen to match.
        IEnumerable<string>sheets=workbook.Tables.Select(table=>{string headers=string.Join(" | ",table.Columns);string separator=string.Join("-|-",table.Columns.Select(column=>new string('-',Math.Min(Math.Max(column.Length,3),24))));string rows=table.Rows.Count==0?"(no rows)":string.Join(Environment.NewLine,table.Rows.Select(row=>string.Join(" | ",row.Cells.Select(cell=>cell.Text))));return $"{table.Name}{Environment.NewLine}{headers}{Environment.NewLine}{separator}{Environment.NewLine}{rows}";});
        // Sheets are separated by a 72-dash rule with blank lines on both sides, and the workbook
        // timestamp is converted to local time.
        return $"{workbook.Title}{Environment.NewLine}Generated: {workbook.CreatedAt.LocalDateTime:g}{Environment.NewLine}{Environment.NewLine}"+string.Join(Environment.NewLine+Environment.NewLine+new string('-',72)+Environment.NewLine+Environment.NewLine,sheets);
    }
    private static string PlumbingDetails(PlumbingNetworkReport report,UnitDisplaySystem units)
    {
        // Any display system other than Metric falls back to architectural formatting.
        DimensionUnitFormat format=units==UnitDisplaySystem.Metric?new DimensionUnitFormat(DimensionUnitSystem.Metric,16):new DimensionUnitFormat(DimensionUnitSystem.Architectural,16);
        // Systems have no empty-state sentence, so an empty Systems collection leaves this section
        // blank. Counts are right-aligned in width 3.
        string systems=string.Join(Environment.NewLine,report.Systems.Select(system=>$"{system.System,-12} Pipes: {system.PipeCount,3}  Fixtures: {system.ConnectedFixtureCount,3}  "+$"Length: {format.Format(system.TotalLengthMeters),-14}  "+$"Design flow: {system.TotalDesignFlowLitersPerSecond:0.###} L/s  "+$"Open ends: {system.OpenEndpointCount}"));
        // Issues keep report order and show the raw element id rather than an element label,
        // because this method receives no element list.
        string issues=report.Issues.Count==0?"No plumbing network issues found.":string.Join(Environment.NewLine+Environment.NewLine,report.Issues.Select(issue=>$"[{issue.Severity}] {issue.Code}{Environment.NewLine}{issue.Message}"+(string.IsNullOrWhiteSpace(issue.Recommendation)?string.Empty:Environment.NewLine+"Recommendation: "+issue.Recommendation)+(issue.ElementId is {}id?$"{Environment.NewLine}Element: {id}":string.Empty)));
        // Supply routes report velocity, loss and residual pressure, with lengths formatted for
        // the chosen unit system.
        string hydraulics=report.Hydraulics.Count==0?"No pressurized supply routes.":string.Join(Environment.NewLine,report.Hydraulics.Select(result=>$"{result.PipeName,-24} Developed: {format.Format(result.DevelopedLengthMeters),-14}  "+$"Velocity: {result.VelocityMetersPerSecond:0.###} m/s  "+$"Loss: {result.PressureLossKilopascals:0.#} kPa  "+$"Residual: {result.ResidualPressureKilopascals:0.#} kPa"));
        // Fixture paths list the system and segment count before the developed length and
        // pressures.
        string fixtureHydraulics=report.FixtureHydraulics.Count==0?"No connected source-to-fixture supply paths.":string.Join(Environment.NewLine,report.FixtureHydraulics.Select(result=>$"{result.FixtureName,-24} {result.System,-10}  Segments: {result.PipeCount,3}  "+$"Developed: {format.Format(result.DevelopedLengthMeters),-14}  "+$"Loss: {result.PressureLossKilopascals:0.#} kPa  "+$"Residual: {result.ResidualPressureKilopascals:0.#} kPa"));
        // Issues come last, after the hydraulics sections, and are preceded by their count.
        return $"System Summary{Environment.NewLine}{systems}{Environment.NewLine}{Environment.NewLine}Preliminary Supply Hydraulics{Environment.NewLine}{hydraulics}{Environment.NewLine}{Environment.NewLine}Source-to-Fixture Paths{Environment.NewLine}{fixtureHydraulics}{Environment.NewLine}{Environment.NewLine}Issues: {report.Issues.Count}{Environment.NewLine}{Environment.NewLine}{issues}";
    }
    private static string HvacAnalysisDetails(HvacSystemAnalysisReport report,UnitDisplaySystem units)
    {
        DimensionUnitFormat format=units==UnitDisplaySystem.Metric?new DimensionUnitFormat(DimensionUnitSystem.Metric,16):new DimensionUnitFormat(DimensionUnitSystem.Architectural,16);
        // A system without an assigned kind shows "Unassigned". Airflows print in CFM with one
        // optional decimal, regardless of the display unit system.
        string systems=report.Systems.Count==0?"No HVAC systems or elements found.":string.Join(Environment.NewLine,report.Systems.Select(system=>$"{system.SystemName,-20} Type: {system.SystemKind?.ToString()??"Unassigned",-12}  "+$"Ducts: {system.DuctCount,3}  Registers: {system.RegisterCount,3}  Equipment: {system.EquipmentCount,3}  "+$"Zones: {system.ZoneCount,3}  Length: {format.Format(system.TotalDuctLengthMeters),-14}  "+$"Supply: {system.SupplyAirflowCfm:0.#} CFM  Return: {system.ReturnAirflowCfm:0.#} CFM  "+$"Equipment: {system.EquipmentAirflowCapacityCfm:0.#} CFM  Open ends: {system.OpenDuctEndpointCount}"));
        // Formats issues the same way as the plumbing report: report order, optional
        // recommendation, raw element id.
        string issues=report.Issues.Count==0?"No HVAC system issues found.":string.Join(Environment.NewLine+Environment.NewLine,report.Issues.Select(issue=>$"[{issue.Severity}] {issue.Code}{Environment.NewLine}{issue.Message}"+(string.IsNullOrWhiteSpace(issue.Recommendation)?string.Empty:Environment.NewLine+"Recommendation: "+issue.Recommendation)+(issue.ElementId is {}id?$"{Environment.NewLine}Element: {id}":string.Empty)));
        return $"Generated: {report.CreatedAt.LocalDateTime:g}{Environment.NewLine}Systems: {report.Systems.Count}{Environment.NewLine}Issues: {report.Issues.Count}{Environment.NewLine}{Environment.NewLine}System Summary{Environment.NewLine}{systems}{Environment.NewLine}{Environment.NewLine}Issues{Environment.NewLine}{issues}";
    }
    private static string TakeoffDetails(QuantityTakeoffReport report,UnitDisplaySystem units)
    {
        // Returns early, so an empty report has no header at all.
        if(report.Lines.Count==0)return "No quantity takeoff lines were generated.";
        // Base, waste and total are converted separately, but the waste percentage comes from the
        // unconverted values, so unit conversion cannot skew it. For example, base 100 and waste
        // 12 give 0.12, which prints as 12.0% under P1. A base of zero or less yields 0 instead of
        // dividing.
        return string.Join(Environment.NewLine,report.Lines.OrderBy(line=>line.Category).ThenBy(line=>line.MaterialSku).Select(line=>{var baseQuantity=ConvertQuantity(line.BaseQuantity,line.Unit,units);var waste=ConvertQuantity(line.WasteQuantity,line.Unit,units);var total=ConvertQuantity(line.TotalQuantity,line.Unit,units);double percent=line.BaseQuantity<=0?0:line.WasteQuantity/line.BaseQuantity;return $"{line.Category,-18} {line.MaterialSku}{Environment.NewLine}  Base quantity:  {baseQuantity.Quantity:0.###} {baseQuantity.Unit}{Environment.NewLine}  Waste:          {waste.Quantity:0.###} {waste.Unit} ({percent:P1}){Environment.NewLine}  Total required: {total.Quantity:0.###} {total.Unit}{Environment.NewLine}  Material cost:  {FormatCurrency(line.TotalCost,line.CurrencyCode)}{Environment.NewLine}  {line.Description}";}));
    }
    private static string CostDetails(IEnumerable<BuildingElement> elements,decimal total,string currency)
    {
        // Materializes the sequence once so the emptiness check and the sort do not enumerate the
        // source twice. An empty project returns only the message, with no total.
        var all=elements.ToArray();if(all.Length==0)return "The project contains no building elements.";
        // Each element's costs are formatted in that element's own currency code, while the
        // project total uses the currency argument.
        return string.Join(Environment.NewLine,all.OrderBy(element=>element.Category.Name).ThenBy(element=>element.Name).Select(element=>$"{element.Category.Name,-12} {element.Name,-24} "+$"Material {FormatCurrency(element.Cost.MaterialCost,element.Cost.CurrencyCode),12}  "+$"Labor {FormatCurrency(element.Cost.LaborCost,element.Cost.CurrencyCode),12}  "+$"Total {FormatCurrency(element.Cost.Total,element.Cost.CurrencyCode),12}"))+Environment.NewLine+Environment.NewLine+"PROJECT TOTAL: "+FormatCurrency(total,currency);
    }
    /// <summary>
    /// Summarizes non-cabinet costs, showing supplier and scope, then material, labor, equipment
    /// and direct totals, then priced and unpriced lines.
    /// </summary>
    private static string CostSummaryDetails(EstimateReport estimate, SupplierSelection supplier)
    {
        var total = estimate.ProjectTotal;
        // Sorting by trade and SKU ignores case, while category uses its default ordering. Every
        // amount on these lines uses the estimate's currency rather than a per-line one.
        var lines = estimate.Lines.Count == 0
            ? "No priced non-cabinet quantity lines were generated."
            : string.Join(Environment.NewLine, estimate.Lines
                .OrderBy(line => line.Trade, StringComparer.OrdinalIgnoreCase)
                .ThenBy(line => line.Category)
                .ThenBy(line => line.MaterialSku, StringComparer.OrdinalIgnoreCase)
                .Select(line => $"{line.Trade,-16} {line.Category,-18} {line.MaterialSku,-22} " +
                                $"Qty {line.Quantity,10:0.###} {line.Unit,-12} " +
                                $"Material {FormatCurrency(line.MaterialCost, estimate.CurrencyCode),12}  " +
                                $"Labor {FormatCurrency(line.LaborCost, estimate.CurrencyCode),12}  " +
                                $"Equipment {FormatCurrency(line.EquipmentCost, estimate.CurrencyCode),12}"));
        // Unpriced lines show only category, SKU and description, because they carry no costs to
        // print.
        var unpriced = estimate.UnpricedLines.Count == 0
            ? "No unpriced non-cabinet lines."
            : string.Join(Environment.NewLine, estimate.UnpricedLines
                .OrderBy(line => line.Category)
                .ThenBy(line => line.MaterialSku, StringComparer.OrdinalIgnoreCase)
                .Select(line => $"{line.Category,-18} {line.MaterialSku,-22} {line.Description}"));
        // The totals come from the estimate's ProjectTotal rather than being summed here from the
        // lines shown.
        return $"Supplier: {supplier.DisplayName}{Environment.NewLine}Scope: Non-cabinet building elements only. Use Cabinet Cost Summary for prefab cabinet pricing.{Environment.NewLine}{Environment.NewLine}" +
               $"Material total:  {FormatCurrency(total.MaterialCost, estimate.CurrencyCode)}{Environment.NewLine}" +
               $"Labor total:     {FormatCurrency(total.LaborCost, estimate.CurrencyCode)}{Environment.NewLine}" +
               $"Equipment total: {FormatCurrency(total.EquipmentCost, estimate.CurrencyCode)}{Environment.NewLine}" +
               $"Direct total:    {FormatCurrency(total.DirectCost, estimate.CurrencyCode)}{Environment.NewLine}{Environment.NewLine}" +
               $"PRICED LINES{Environment.NewLine}{lines}{Environment.NewLine}{Environment.NewLine}UNPRICED LINES{Environment.NewLine}{unpriced}";
    }
    private static string CabinetCostDetails(CabinetCostReport report, UnitDisplaySystem units)
    {
        // Follows the same Metric-or-architectural choice as the plumbing and HVAC reports for
        // cabinet widths and depths.
        var format = units == UnitDisplaySystem.Metric
            ? new DimensionUnitFormat(DimensionUnitSystem.Metric, 16)
            : new DimensionUnitFormat(DimensionUnitSystem.Architectural, 16);
        // Cabinets keep report order. Each row gives width by depth, supplier SKU, unit cost in
        // the line's currency and the match status.
        var lines = report.Lines.Count == 0
            ? "No placed cabinets were found."
            : string.Join(Environment.NewLine, report.Lines.Select(line =>
                $"{line.CabinetType,-12} {line.CabinetName,-24} {format.Format(line.WidthMeters),10} x {format.Format(line.DepthMeters),10}  {line.SupplierSku,-16} {FormatCurrency(line.UnitCost, line.CurrencyCode),12}  {line.MatchStatus}"));
        // Starts with two line breaks, so text appended after another report stays separated from
        // it by a blank line.
        return $"{Environment.NewLine}{Environment.NewLine}PREFAB CABINET COST SUMMARY{Environment.NewLine}Supplier: {report.SupplierName}{Environment.NewLine}{lines}{Environment.NewLine}{Environment.NewLine}CABINET TOTAL: {FormatCurrency(report.Total, report.CurrencyCode)}";
    }
}
