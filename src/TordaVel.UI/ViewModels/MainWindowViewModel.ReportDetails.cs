/*
 * Builds the plain-text sections of the main window's reports from estimate, per-level, cut-list
 * and room-schedule data, and streams supplier mappings for export. Quantities arrive in metric
 * units and are converted for display only when the imperial system is chosen. Money columns go
 * through FormatCurrency. Level and cut-list quantities go through ConvertQuantity. The level
 * sections return an empty string when they have no data so they can be appended as-is, while the
 * cut-list and room sections return a readable message instead.
 */
using TordaVel.Core.Configuration;
using TordaVel.Drawing;
using TordaVel.Estimating;
using TordaVel.Materials;
using TordaVel.Reporting;

namespace TordaVel.UI.ViewModels;

/// <summary>
/// Represents the main window view model.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject
{

    /// <summary>
    /// Trade rows are sorted by trade and padded to fixed widths (trade 22 left-aligned, amounts 12
    /// right-aligned) so columns line up in a monospaced view. A blank line then separates them
    /// from the project summary. The margin rate uses P2, so 0.125 appears as 12.50 with a percent
    /// sign placed by the current culture.
    /// </summary>
    private static string EstimateDetails(EstimateReport estimate, decimal profitMarginRate)
    {
        return $"{string.Join(
            Environment.NewLine,
            estimate.TradeTotals.OrderBy(total => total.Trade).Select(
                total =>
                    $"{total.Trade,-22} Material {FormatCurrency(total.Total.MaterialCost, estimate.CurrencyCode),12}  " +
                    $"Labor {FormatCurrency(total.Total.LaborCost, estimate.CurrencyCode),12}  " +
                    $"Equipment {FormatCurrency(total.Total.EquipmentCost, estimate.CurrencyCode),12}  " +
                    $"Total {FormatCurrency(total.Total.Total, estimate.CurrencyCode),12}"))}{Environment.NewLine}{Environment.NewLine}" +
            $"Sales tax: {FormatCurrency(estimate.ProjectTotal.SalesTax, estimate.CurrencyCode)}{Environment.NewLine}" +
            $"Markup: {FormatCurrency(estimate.ProjectTotal.Markup, estimate.CurrencyCode)}" +
            $"{Environment.NewLine}Profit margin: {profitMarginRate:P2}{Environment.NewLine}" +
            $"Profit: {FormatCurrency(estimate.ProjectTotal.Profit, estimate.CurrencyCode)}{Environment.NewLine}" +
            $"PROJECT TOTAL: {FormatCurrency(estimate.ProjectTotal.Total, estimate.CurrencyCode)}";
    }

    private static string LevelEstimateDetails(LevelCostBreakdownReport breakdown)
    {
        // Levels keep the report's own order, unlike trade totals. The leading pair of newlines
        // separates this section from the text it is appended to.
        return breakdown.Estimates.Count == 0
            ? string.Empty
            : $"{Environment.NewLine}{Environment.NewLine}LEVEL TOTALS{Environment.NewLine}" +
              string.Join(Environment.NewLine, breakdown.Estimates.Select(level =>
                  $"{level.LevelName,-20} Elements {level.ElementCount,5}  " +
                  $"Material {FormatCurrency(level.Total.MaterialCost, breakdown.CurrencyCode),12}  " +
                  $"Labor {FormatCurrency(level.Total.LaborCost, breakdown.CurrencyCode),12}  " +
                  $"Equipment {FormatCurrency(level.Total.EquipmentCost, breakdown.CurrencyCode),12}  " +
                  $"Total {FormatCurrency(level.Total.Total, breakdown.CurrencyCode),12}"));
    }

    private static string LevelQuantityDetails(LevelCostBreakdownReport breakdown, UnitDisplaySystem units)
    {
        if (breakdown.Quantities.Count == 0)
        {
            return string.Empty;
        }

        // Each quantity is converted before formatting and printed right-aligned in 10 characters
        // with at most three decimals, so 1.23456 shows as 1.235 and 2.5 as 2.5.
        var rows = string.Join(Environment.NewLine, breakdown.Quantities.Select(line =>
        {
            var converted = ConvertQuantity(line.TotalQuantity, line.Unit, units);
            return $"{line.LevelName,-20} {line.Category,-18} {line.MaterialSku,-22} {converted.Quantity,10:0.###} {converted.Unit,-6} {FormatCurrency(line.MaterialCost, breakdown.CurrencyCode)}";
        }));
        return $"{Environment.NewLine}{Environment.NewLine}LEVEL QUANTITIES{Environment.NewLine}{rows}";
    }

    private static string CutListDetails(CutListOptimizationReport report, UnitDisplaySystem units)
    {
        if (report.Materials.Count == 0)
        {
            return "No optimizable framing lumber or sheet-goods demand was found.";
        }

        // Materials are separated by a blank line.
        return string.Join(Environment.NewLine + Environment.NewLine, report.Materials.Select(material =>
        {
            // Linear stock is measured in linear metres, and every other kind is treated as sheet
            // area in square metres.
            var unit = material.MaterialKind == CutOptimizationMaterialKind.LinearStock
                ? MeasurementUnit.LinearMeter
                : MeasurementUnit.SquareMeter;
            var required = ConvertQuantity(material.RequiredQuantity, unit, units);
            var purchased = ConvertQuantity(material.PurchasedQuantity, unit, units);
            var waste = ConvertQuantity(material.WasteQuantity, unit, units);
            return $"{material.MaterialSku} — {material.Description}{Environment.NewLine}" +
                   $"Type: {material.MaterialKind}; required {required.Quantity:0.###} {required.Unit}; " +
                   $"purchased {purchased.Quantity:0.###} {purchased.Unit}; waste {waste.Quantity:0.###} {waste.Unit} " +
                   $"({material.WastePercentage:P1}){Environment.NewLine}" +
                   $"Boards: {material.Boards.Count}; sheets: {material.Sheets.Count}; " +
                   $"savings: {FormatCurrency(material.Savings, report.CurrencyCode)}";
        }));
    }

    /// <summary>
    /// In metric mode the value is returned unchanged with its symbol. In imperial mode it is
    /// multiplied by a fixed factor, so 2 LinearMeter becomes 6.56167979 ft. Units outside the four
    /// listed pass through unscaled as "each" in either system.
    /// </summary>
    private static (double Quantity, string Unit) ConvertQuantity(
        double value,
        MeasurementUnit unit,
        UnitDisplaySystem units)
    {
        return units == UnitDisplaySystem.Metric
            ? (value, unit switch
            {
                MeasurementUnit.LinearMeter => "m",
                MeasurementUnit.SquareMeter => "m^2",
                MeasurementUnit.CubicMeter => "m^3",
                MeasurementUnit.Kilogram => "kg",
                _ => "each"
            })
            : unit switch
            {
                MeasurementUnit.LinearMeter => (value * 3.280839895, "ft"),
                MeasurementUnit.SquareMeter => (value * 10.763910417, "ft^2"),
                MeasurementUnit.CubicMeter => (value * 35.314666721, "ft^3"),
                MeasurementUnit.Kilogram => (value * 2.204622622, "lb"),
                _ => (value, "each")
            };
    }


    private static string ConvertValidationMessage(string message, UnitDisplaySystem units)
    {
        // Blank or null messages yield an empty string, and metric messages need no rewriting.
        if (string.IsNullOrWhiteSpace(message))
        {
            return string.Empty;
        }

        if (units == UnitDisplaySystem.Metric)
        {
            return message;
        }

        // Convert explicit area values before remaining linear dimensions because
        // squared metric values contain the same linear prefix.
        var converted = System.Text.RegularExpressions.Regex.Replace(
            message,
            @"(?<value>\d+(?:\.\d+)?)\s*m(?:Â)?²",
            match =>
            {
                // The invariant culture is used so the dot captured by the pattern always parses
                // as the decimal point. For example, "12 m²" becomes "129.167 ft^2".
                var squareMeters = double.Parse(
                    match.Groups["value"].Value,
                    System.Globalization.CultureInfo.InvariantCulture);
                return $"{squareMeters * 10.763910417:0.###} ft^2";
            });

        // Validation distances are in metres; present them with the architectural feet-and-inches formatter.
        var formatter = new DimensionUnitFormat(DimensionUnitSystem.Architectural, 16, false);
        // The lookahead accepts "m" only before a semicolon, comma, full stop, space, "x" or the
        // end of the text. This leaves "mm" and the already converted "ft^2" untouched. In "3.5 m,
        // gap" only "3.5 m" is replaced with the formatter's output.
        return System.Text.RegularExpressions.Regex.Replace(
            converted,
            @"(?<value>\d+(?:\.\d+)?)\s*m(?=[;,. x]|$)",
            match =>
            {
                var meters = double.Parse(
                    match.Groups["value"].Value,
                    System.Globalization.CultureInfo.InvariantCulture);
                return formatter.Format(meters);
            });
    }

    private static string RoomDetails(IReadOnlyList<RoomScheduleRow> rows, UnitDisplaySystem units)
    {
        if (rows.Count == 0)
        {
            return "No enclosed rooms were detected.";
        }

        // Factors stay at 1 unless the units are Imperial, so metric rows print stored values
        // directly. For example, 20 m^2 shows as 215.278 ft^2 in imperial.
        var lengthFactor = units == UnitDisplaySystem.Imperial ? 3.280839895 : 1d;
        var areaFactor = units == UnitDisplaySystem.Imperial ? 10.763910417 : 1d;
        var volumeFactor = units == UnitDisplaySystem.Imperial ? 35.314666721 : 1d;
        var lengthUnit = units == UnitDisplaySystem.Imperial ? "ft" : "m";
        var areaUnit = units == UnitDisplaySystem.Imperial ? "ft^2" : "m^2";
        var volumeUnit = units == UnitDisplaySystem.Imperial ? "ft^3" : "m^3";
        return string.Join(Environment.NewLine, rows.Select(row =>
            $"{row.LevelName,-16} {row.Number,-8} {row.Name,-22} Area {row.Area * areaFactor,10:0.###} {areaUnit,-4}  " +
            $"Perimeter {row.Perimeter * lengthFactor,10:0.###} {lengthUnit,-2}  " +
            $"Volume {row.Volume * volumeFactor,10:0.###} {volumeUnit}"));
    }

    private static string FormatCurrency(decimal? amount, string currencyCode)
    {
        // A null amount still prints the currency code, so unpriced columns remain readable. Other
        // amounts are rounded to two decimals using the current culture's separator.
        return amount is null
            ? $"unpriced {currencyCode}"
            : $"{amount.Value:0.00} {currencyCode}";
    }

    private async IAsyncEnumerable<SupplierMaterialMappingExport> ReadAllMasterSupplierMappingsAsync()
    {
        const int pageSize = 1000;
        // Supplier names are loaded once and keyed by id. ToDictionary throws if the list repeats
        // an id.
        var suppliers = (await supplierRepository.ListAsync().ConfigureAwait(false))
            .ToDictionary(supplier => supplier.SupplierId, supplier => supplier.SupplierName);
        // Master materials are read in pages of 1000 by advancing Skip. The mappings of each
        // master are then fetched with a separate call per master.
        for (var skip = 0;; skip += pageSize)
        {
            var masters = await masterMaterialRepository
                .SearchAsync(new MasterMaterialSearchCriteria { Skip = skip, Take = pageSize })
                .ConfigureAwait(false);
            foreach (var master in masters)
            {
                var mappings = await supplierMappingRepository
                    .ListByMasterMaterialAsync(master.MaterialId)
                    .ConfigureAwait(false);
                foreach (var mapping in mappings)
                {
                    // A supplier missing from the lookup falls back to its id as text.
                    suppliers.TryGetValue(mapping.SupplierId, out var supplierName);
                    yield return new SupplierMaterialMappingExport(
                        supplierName ?? mapping.SupplierId.ToString(),
                        master.MaterialNumber,
                        master.Name,
                        mapping);
                }
            }
            // A short page ends the loop. When the total is an exact multiple of the page size,
            // one extra empty page is fetched before stopping.
            if (masters.Count < pageSize) break;
        }
    }

    /// <summary>
    /// Groups a master material with one of its supplier mappings and that mapping's unit cost.
    /// </summary>
    private sealed record CabinetSupplierCandidate(
        MasterMaterialDefinition Master,
        SupplierMaterialMapping Mapping,
        decimal UnitCost);
}
