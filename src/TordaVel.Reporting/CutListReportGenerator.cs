/*
 * Turns a cut list optimization into a workbook: one summary row per material with a closing
 * total row, then one row per linear stock board and one per stock sheet with its cuts.
 */
using TordaVel.Estimating;

namespace TordaVel.Reporting;

public sealed class CutListReportGenerator : ICutListReportGenerator
{
    public ReportWorkbook Generate(CutListOptimizationReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        return new ReportWorkbook(
            "TordaVel Cut List Report",
            report.CreatedAt,
            [
                new ReportTable(
                    "Cut List Summary",
                    ["SKU", "Description", "Kind", "Required", "Purchased", "Waste", "Waste %", "Naive Cost", "Optimized Cost", "Savings", "Currency"],
                    report.Materials
                        .OrderBy(material => material.MaterialSku, StringComparer.OrdinalIgnoreCase)
                        .Select(material => ReportRow.FromValues(
                            material.MaterialSku, material.Description, material.MaterialKind,
                            material.RequiredQuantity, material.PurchasedQuantity, material.WasteQuantity,
                            material.WastePercentage * 100d, material.NaiveCost, material.OptimizedCost,
                            material.Savings, report.CurrencyCode))
                        .Append(ReportRow.FromValues(
                            "Total", string.Empty, string.Empty, null, null, null, null,
                            report.TotalNaiveCost, report.TotalOptimizedCost, report.TotalSavings, report.CurrencyCode))
                        .ToArray()),
                new ReportTable(
                    "Linear Cut Plan",
                    ["SKU", "Board", "Stock Length (m)", "Cuts (m)", "Used (m)", "Waste (m)"],
                    report.Materials
                        .SelectMany(material => material.Boards)
                        .Select(board => ReportRow.FromValues(
                            board.MaterialSku, board.BoardNumber, board.StockLengthMeters,
                            string.Join(" + ", board.Cuts.Select(cut => cut.LengthMeters.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))),
                            board.UsedLengthMeters, board.WasteLengthMeters))
                        .ToArray()),
                new ReportTable(
                    "Sheet Cut Plan",
                    ["SKU", "Sheet", "Width (m)", "Length (m)", "Pieces", "Used (m^2)", "Waste (m^2)"],
                    report.Materials
                        .SelectMany(material => material.Sheets)
                        .Select(sheet => ReportRow.FromValues(
                            sheet.MaterialSku, sheet.SheetNumber, sheet.WidthMeters, sheet.LengthMeters,
                            sheet.Placements.Count, sheet.UsedArea, sheet.WasteArea))
                        .ToArray())
            ]);
    }
}
