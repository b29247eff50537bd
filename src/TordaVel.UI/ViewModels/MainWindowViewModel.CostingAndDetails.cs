/*
 * Turns cabinets, supplier catalog rows, pricing settings, license claims and validation issues
 * into values and text for the main window. The cabinet accessors replace missing or bad data with
 * fixed fallbacks, and SafeDimension rejects negative or non-finite sizes. CabinetMatchScore and
 * TryFindWidthMeters rank supplier candidates for one cabinet. CurrentPricingScenario builds the
 * pricing scenario from saved settings, and falls back to the editable scenario wherever a
 * settings list is empty. The license and validation formatters build multi-line report strings,
 * and they group and sort their entries so the output order stays stable.
 */
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;
using TordaVel.Estimating;
using TordaVel.Licensing;
using TordaVel.Materials;
using TordaVel.UI.Services;
using TordaVel.Validation;
using System.Globalization;

namespace TordaVel.UI.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    // Returns a display-safe name for cabinet and storage supplier matching.
    private static string SafeCabinetName(CabinetElement cabinet)
    {
        // Any exception thrown while reading the name, other than out-of-memory or stack overflow,
        // gives the same fallback as a null cabinet or a blank name.
        try
        {
            return string.IsNullOrWhiteSpace(cabinet?.Name) ? "Cabinet" : cabinet.Name;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            return "Cabinet";
        }
    }

    // Returns a display-safe type for cabinet and storage supplier matching.
    private static string SafeCabinetType(CabinetElement cabinet)
    {
        // A null cabinet makes the whole chain null, so the Base cabinet type becomes the default
        // label.
        try { return cabinet?.Parameters.Type.ToString() ?? CabinetType.Base.ToString(); }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) { return CabinetType.Base.ToString(); }
    }

    // Returns a display-safe width for cabinet and storage supplier matching.
    private static double SafeCabinetWidth(CabinetElement cabinet)
    {
        // A null cabinet becomes 0, and SafeDimension also turns NaN, infinities and negative
        // widths into 0.
        try { return SafeDimension(cabinet?.WidthMeters ?? 0); }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) { return 0; }
    }

    // Returns a display-safe depth for cabinet and storage supplier matching.
    private static double SafeCabinetDepth(CabinetElement cabinet)
    {
        try { return SafeDimension(cabinet?.DepthMeters ?? 0); }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) { return 0; }
    }

    // Returns a display-safe height for cabinet and storage supplier matching.
    private static double SafeCabinetHeight(CabinetElement cabinet)
    {
        try { return SafeDimension(cabinet?.HeightMeters ?? 0); }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) { return 0; }
    }

    // Returns a display-safe currency for cabinet and storage supplier matching.
    private static string SafeCabinetCurrency(CabinetElement cabinet)
    {
        // A blank currency code, a null cabinet or a failed read all fall back to "USD".
        try { return string.IsNullOrWhiteSpace(cabinet?.Cost.CurrencyCode) ? "USD" : cabinet.Cost.CurrencyCode; }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) { return "USD"; }
    }

    // Guards measured values before they are used in comparisons or labels.
    private static double SafeDimension(double value) => double.IsFinite(value) && value >= 0 ? value : 0;

    // Derives one supplier catalog unit cost when its mapping provides unit metadata.
    private static bool TryGetSupplierUnitCost(SupplierMaterialMapping mapping, out decimal unitCost)
    {
        // The out value is reset first so every early return leaves a defined value.
        unitCost = default;
        // Zero, negative or non-finite package sizes would give no usable per-unit price, so they
        // end the attempt before dividing.
        if (!double.IsFinite(mapping.PackageQuantity) || mapping.PackageQuantity <= 0) return false;
        // For example, a package of 4 priced at 120 gives a unit cost of 30. A double too large
        // for decimal makes the cast throw OverflowException, which is caught below. A negative
        // result returns false.
        try { unitCost = mapping.UnitPrice / (decimal)mapping.PackageQuantity; return unitCost >= decimal.Zero; }
        catch (OverflowException) { unitCost = default; return false; }
    }

    // Scores a supplier candidate by comparing its metadata with one cabinet's dimensions.
    private static int CabinetMatchScore(CabinetElement cabinet, MainWindowViewModel.CabinetSupplierCandidate candidate)
    {
        // All of the candidate's descriptive fields are joined into one string, so a keyword or
        // size found in any of them counts.
        var text = $"{candidate.Master.Category} {candidate.Master.SubCategory} {candidate.Master.Name} {candidate.Master.Description} {candidate.Mapping.SupplierDescription} {candidate.Mapping.SupplierSku}";
        // Every candidate starts at 1, so a candidate with no match still has a positive score.
        var score = 1;
        if (text.Contains(cabinet.Parameters.Type.ToString(), StringComparison.OrdinalIgnoreCase)) score += 20;
        // A sink-base cabinet whose text says "sink" earns 20 here, on top of any type-name match
        // above.
        if (cabinet.Parameters.Type == CabinetType.SinkBase && text.Contains("sink", StringComparison.OrdinalIgnoreCase)) score += 20;
        // The drawer bonus stacks on the type-name bonus in the same way. A DrawerBase cabinet
        // whose text contains "DrawerBase" gets both, because "drawer" is found inside that word
        // without regard to case.
        if (cabinet.Parameters.Type == CabinetType.DrawerBase && text.Contains("drawer", StringComparison.OrdinalIgnoreCase)) score += 20;
        // The tolerance 0.0254 m is one inch. A catalog width in the master record earns 30 and is
        // preferred. Only when that is absent or does not fit is a width parsed from the text
        // tried, for 25. Example: a 0.762 m DrawerBase cabinet and the text "DrawerBase 30 inch
        // drawer" score 1 + 20 + 20 + 25 = 66.
        if (candidate.Master.WidthMeters is { } width && Math.Abs(width - cabinet.WidthMeters) <= 0.0254) score += 30;
        else if (TryFindWidthMeters(text, out var parsedWidth) && Math.Abs(parsedWidth - cabinet.WidthMeters) <= 0.0254) score += 25;
        // Scores are only compared with each other. Higher means a closer fit.
        return score;
    }

    // Finds an inch-based width term in catalog text for fit scoring.
    private static bool TryFindWidthMeters(string text, out double widthMeters)
    {
        // Only the first number followed by "in", "inch", "inches" or a double quote is taken,
        // with optional spaces between them. Later sizes in the text are ignored.
        var match = System.Text.RegularExpressions.Regex.Match(text, @"(?<value>\d+(?:\.\d+)?)\s*(?:in|inch|inches|[""])", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // The number is parsed with the invariant culture, so "30.5" is read with a dot separator.
        // The inch value is then converted to metres: 30 in gives 0.762.
        if (match.Success && double.TryParse(match.Groups["value"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var inches)) { widthMeters = inches * 0.0254; return true; }
        widthMeters = 0;
        return false;
    }

    // Builds a level-by-level cost breakdown from current takeoff and estimate reports.
    private LevelCostBreakdownReport CreateLevelBreakdown(QuantityTakeoffReport takeoff, EstimateReport estimate)
    {
        // The breakdown is built from the document's current levels and elements together with the
        // reports passed in. The reports must describe that same document state.
        return new LevelCostBreakdownService().Create(document.Levels, document.Elements, takeoff, estimate);
    }

    // Combines the editable scenario with app preferences and the selected supplier for estimating.
    private PricingScenario CurrentPricingScenario(SupplierSelection supplier)
    {
        // The scenario name comes from the settings profile unless it is blank. Currency and
        // material overrides always come from the editable scenario. Tax, markup and profit margin
        // always come from settings. Rates and waste factors come from settings unless those lists
        // are empty.
        return new PricingScenario(
            string.IsNullOrWhiteSpace(currentSettings.EstimatePricingProfile.Name) ? pricingScenario.Name : currentSettings.EstimatePricingProfile.Name,
            pricingScenario.CurrencyCode,
            CurrentLaborRates(),
            CurrentEquipmentRates(),
            pricingScenario.MaterialOverrides,
            CurrentWasteFactors(),
            currentSettings.EstimateSalesTaxRate,
            currentSettings.EstimateMarkupRate,
            currentSettings.EstimatePricingProfile.ProfitMarginRate,
            supplier.SupplierId,
            supplier.DisplayName);
    }

    // Returns labor rates from settings or the current rate scenario when settings are empty.
    private IReadOnlyCollection<EstimateRate> CurrentLaborRates()
    {
        var configured = currentSettings.EstimatePricingProfile.LaborRates;
        // A non-empty settings list replaces the scenario's rates completely rather than merging
        // with them. ToEstimateRate can throw on an unknown category or unit.
        return configured.Count == 0 ? pricingScenario.LaborRates.Values.ToArray() : configured.Select(ToEstimateRate).ToArray();
    }

    // Returns equipment rates from settings or the current rate scenario when settings are empty.
    private IReadOnlyCollection<EstimateRate> CurrentEquipmentRates()
    {
        var configured = currentSettings.EstimatePricingProfile.EquipmentRates;
        // Equipment rates follow the same all-or-nothing replacement as labor rates.
        return configured.Count == 0 ? pricingScenario.EquipmentRates.Values.ToArray() : configured.Select(ToEstimateRate).ToArray();
    }

    // Returns waste factors from settings or the current rate scenario when settings are empty.
    private IReadOnlyDictionary<QuantityTakeoffCategory, double> CurrentWasteFactors()
    {
        var configured = currentSettings.EstimatePricingProfile.DefaultWasteFactors;
        // Each setting must name a known category, ignoring case, and hold a fraction from 0 to 1.
        // Any other value throws InvalidOperationException, so one bad entry stops the whole
        // pricing build. When a category appears twice, the later entry wins.
        return configured.Count == 0 ? pricingScenario.AdditionalWasteFactors : configured.Select(setting => { if (!Enum.TryParse<QuantityTakeoffCategory>(setting.Category, true, out var category)) throw new InvalidOperationException($@"'{setting.Category}' is not a supported takeoff category."); if (!double.IsFinite(setting.WasteFactor) || setting.WasteFactor < 0 || setting.WasteFactor > 1) throw new InvalidOperationException("Default waste factors must be between 0 and 100 percent."); return new { category, setting.WasteFactor }; }).GroupBy(item => item.category).ToDictionary(group => group.Key, group => group.Last().WasteFactor);
    }

    // Converts a settings rate into the estimating model after validating category and unit names.
    private static EstimateRate ToEstimateRate(EstimateRateSetting setting)
    {
        // Category and unit names are matched to enum members without regard to case. An unknown
        // name throws rather than being skipped.
        if (!Enum.TryParse<QuantityTakeoffCategory>(setting.Category, true, out var category)) throw new InvalidOperationException($@"'{setting.Category}' is not a supported takeoff category.");
        if (!Enum.TryParse<MeasurementUnit>(setting.Unit, true, out var unit)) throw new InvalidOperationException($@"'{setting.Unit}' is not a supported measurement unit.");
        // A blank description is replaced by one built from the category and unit.
        return new EstimateRate(category, unit, setting.UnitCost, string.IsNullOrWhiteSpace(setting.Description) ? $"{category} {unit} rate" : setting.Description);
    }

    /// <summary>
    /// Cabinets and symbols are excluded, so only the remaining element kinds count as standard
    /// cost elements.
    /// </summary>
    private static bool IsStandardCostElement(BuildingElement element) => element is not CabinetElement and not SymbolElement;

    /// <summary>
    /// Reads a percentage typed by the user and returns it as a fraction from 0 up to, but not
    /// including, 1.
    /// </summary>
    private static bool TryParsePercent(string? input, out decimal rate)
    {
        rate = default;
        // A trailing "%" and surrounding spaces are removed. The current culture is tried first,
        // then the invariant one, so "7.5" parses even where the local decimal separator is a
        // comma. Thousands separators are not allowed.
        if (!decimal.TryParse(input?.Trim().TrimEnd('%'), NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var percent) && !decimal.TryParse(input?.Trim().TrimEnd('%'), NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out percent)) return false;
        // Negative values and 100 or more are rejected, so a full 100% rate cannot be entered.
        if (percent < decimal.Zero || percent >= 100) return false;
        // For example, "7.5%" becomes 0.075.
        rate = percent / 100m;
        return true;
    }

    /// <summary>
    /// This reverses TryParsePercent: 0.075 shows as "7.5" in the current culture, with at most
    /// three decimals.
    /// </summary>
    private static string FormatPercentInput(decimal rate) => (rate * 100m).ToString("0.###", CultureInfo.CurrentCulture);

    private static string LicenseActivationDetails(LicenseClaim claim) =>
        $"TordaVel license activated successfully.{Environment.NewLine}{Environment.NewLine}{LicenseClaimDetails(claim)}";

    private static string LicenseDetails(LicenseEvaluation evaluation, LicenseClaim? claim)
    {
        // The status, usable flag and message always appear. Plan and billing lines are added only
        // when the evaluation carries an entitlement.
        var details = $"Status: {evaluation.Status}{Environment.NewLine}Usable: {(evaluation.IsUsable ? "Yes" : "No")}{Environment.NewLine}Message: {evaluation.Message}";
        if (evaluation.Entitlement is { } entitlement)
        {
            details += $"{Environment.NewLine}Plan: {entitlement.LicenseType}{Environment.NewLine}Billing: {entitlement.BillingType}";
        }

        // Without a claim, the report ends with trial-mode instructions instead of the claim's
        // details.
        return claim is null
            ? $"{details}{Environment.NewLine}{Environment.NewLine}No full license claim is installed. TordaVel is running in trial mode. Use Help > Purchase License to buy a full license, then Help > Activate License to unlock full access."
            : $"{details}{Environment.NewLine}{Environment.NewLine}{LicenseClaimDetails(claim)}";
    }

    private static string LicenseClaimDetails(LicenseClaim claim)
    {
        // Features are sorted by their text with ordinal ordering, so the list order stays the
        // same between runs, and each one is written as an indented bullet.
        var features = claim.Features.OrderBy(feature => feature.ToString(), StringComparer.Ordinal).Select(feature => $"  - {feature}");
        // Only the last eight characters of the fingerprint are shown, or fewer when the hash is
        // shorter. Math.Min keeps the range below from running past the start of a short hash.
        var fingerprintDisplayLength = Math.Min(8, claim.DeviceFingerprintHash.Length);

        // Expiry and update dates that are null show as "Never" and "Not included". Those two are
        // formatted with the invariant culture.
        return $"License type: {claim.LicenseType}{Environment.NewLine}" +
               $"Billing type: {claim.BillingType}{Environment.NewLine}" +
               $"Device limit: {claim.DeviceLimit}{Environment.NewLine}" +
               $"Offline grace: {claim.OfflineGracePeriod.TotalDays:0} day(s){Environment.NewLine}" +
               $"Issued: {claim.IssuedAtUtc:yyyy-MM-dd HH:mm} UTC{Environment.NewLine}" +
               $"Last validated: {claim.LastValidatedAtUtc:yyyy-MM-dd HH:mm} UTC{Environment.NewLine}" +
               $"Offline grace ends: {claim.OfflineGraceExpiresAtUtc:yyyy-MM-dd HH:mm} UTC{Environment.NewLine}" +
               $"Expires: {(claim.ExpiresAtUtc is null ? "Never" : claim.ExpiresAtUtc.Value.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture))}{Environment.NewLine}" +
               $"Updates until: {(claim.UpdatesUntilUtc is null ? "Not included" : claim.UpdatesUntilUtc.Value.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture))}{Environment.NewLine}" +
               $"Device fingerprint: ...{claim.DeviceFingerprintHash[^fingerprintDisplayLength..]}{Environment.NewLine}{Environment.NewLine}" +
               $"Features:{Environment.NewLine}{string.Join(Environment.NewLine, features)}";
    }

    private static string SafeValidationDetails(IEnumerable<ValidationIssue?> issues, string profileId, UnitDisplaySystem units)
    {
        // Null issues are dropped. Issues are sorted by descending severity enum value, then by
        // code ignoring case, with a null code sorted as empty.
        var ordered = issues.Where(issue => issue is not null).OrderByDescending(issue => issue!.Severity).ThenBy(issue => issue!.Code ?? string.Empty, StringComparer.OrdinalIgnoreCase).ToArray();
        // An empty or all-null list gives a short profile header followed by a no-issues line.
        if (ordered.Length == 0) return $"Profile: {profileId}{Environment.NewLine}{Environment.NewLine}No issues found.";
        // Issues are grouped by level name ignoring case, and blank or whitespace names are
        // collected under "Project". Each group header counts all issues, errors and warnings
        // before listing the issues in their sorted order.
        var sections = ordered.GroupBy(issue => string.IsNullOrWhiteSpace(issue!.LevelName) ? "Project" : issue.LevelName, StringComparer.OrdinalIgnoreCase).OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase).Select(group => { var groupIssues = group.ToArray(); return $@"{group.Key} - {groupIssues.Length} issue(s), {groupIssues.Count(issue => issue!.Severity == ValidationSeverity.Error)} error(s), {groupIssues.Count(issue => issue!.Severity == ValidationSeverity.Warning)} warning(s){Environment.NewLine}{Environment.NewLine}" + string.Join(Environment.NewLine + Environment.NewLine, groupIssues.Select(issue => SafeValidationIssueDetails(issue!, units))); });
        // The header total counts only non-null issues. Level sections are separated by a rule of
        // 72 dashes.
        return $"Profile: {profileId}{Environment.NewLine}Issues: {ordered.Length}{Environment.NewLine}{Environment.NewLine}" + string.Join(Environment.NewLine + Environment.NewLine + new string('-', 72) + Environment.NewLine + Environment.NewLine, sections);
    }

    /// <summary>
    /// Formats one issue. If anything fails, it returns a substitute error entry instead of
    /// throwing, so one bad issue cannot abort the whole report.
    /// </summary>
    private static string SafeValidationIssueDetails(ValidationIssue issue, UnitDisplaySystem units)
    {
        try
        {
            // A blank message is replaced by placeholder text, so an issue never prints as an
            // empty line.
            var message = string.IsNullOrWhiteSpace(issue.Message) ? "(No validation message was provided.)" : ConvertValidationMessage(issue.Message!, units);
            var recommendation = string.IsNullOrWhiteSpace(issue.Recommendation) ? string.Empty : Environment.NewLine + "Recommendation: " + issue.Recommendation;
            // The element line appears only when the issue has an element id.
            var element = issue.ElementId is { } id ? $"{Environment.NewLine}Element: {id}" : string.Empty;
            return $"[{issue.Severity}] {issue.Code}{Environment.NewLine}{message}{recommendation}{element}";
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            // The substitute entry keeps the issue's code so the failing issue can still be
            // identified.
            return $"[Error] VAL-VALIDATION-ISSUE-FORMAT-FAILED{Environment.NewLine}A validation issue could not be formatted: {exception.Message}{Environment.NewLine}Original code: {issue.Code}";
        }
    }

    /// <summary>
    /// Builds the same report layout as SafeValidationDetails, but with no null filtering and no
    /// per-issue exception handling.
    /// </summary>
    private static string ValidationDetails(IEnumerable<ValidationIssue> issues, string profileId, UnitDisplaySystem units)
    {
        // Codes are compared with the default string comparer here, not ignoring case as in the
        // safe version.
        var ordered = issues.OrderByDescending(issue => issue.Severity).ThenBy(issue => issue.Code).ToArray();
        if (ordered.Length == 0)
        {
            return $"Profile: {profileId}{Environment.NewLine}{Environment.NewLine}No issues found.";
        }

        // Only a null level name maps to "Project". A whitespace name forms its own group.
        var groups = ordered.GroupBy(issue => issue.LevelName ?? "Project", StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
                $"{group.Key} — {group.Count()} issue(s), {group.Count(issue => issue.Severity == ValidationSeverity.Error)} error(s), {group.Count(issue => issue.Severity == ValidationSeverity.Warning)} warning(s){Environment.NewLine}{Environment.NewLine}" +
                string.Join(
                    Environment.NewLine + Environment.NewLine,
                    group.Select(issue =>
                    {
                        // The message is passed as it is to unit conversion. Blank messages are
                        // not replaced here.
                        var message = $"[{issue.Severity}] {issue.Code}{Environment.NewLine}{ConvertValidationMessage(issue.Message, units)}";
                        var recommendation = string.IsNullOrWhiteSpace(issue.Recommendation)
                            ? string.Empty
                            : Environment.NewLine + "Recommendation: " + issue.Recommendation;
                        var element = issue.ElementId is { } id
                            ? $"{Environment.NewLine}Element: {id}"
                            : string.Empty;

                        return message + recommendation + element;
                    })));

        // The total at the top counts every issue across all level groups.
        return $"Profile: {profileId}{Environment.NewLine}Issues: {ordered.Length}{Environment.NewLine}{Environment.NewLine}" +
               string.Join(Environment.NewLine + Environment.NewLine + new string('-', 72) + Environment.NewLine + Environment.NewLine, groups);
    }
}
