/*
 * Applies a structural property edit, given as raw text fields, to a building element. Apply first
 * checks that the update targets this element, then parses every field before calling any update
 * method on the element, so one bad field throws with that field's message and nothing is written.
 * It then replaces the element's structural properties and writes or removes the matching custom
 * properties through the two helpers. Degree inputs become radians, and a member spacing replaces
 * the existing spans with one user-defined span whose length comes from the element's bounds.
 */
using System.Globalization;
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;

namespace TordaVel.UI.ViewModels;

public static class StructuralPropertyUpdateApplier
{
    public static void Apply(
        BuildingElement element,
        StructuralPropertyUpdate update,
        UnitDisplaySystem units,
        string modifiedBy)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(update);
        // An update built for a different element is rejected here rather than silently applied to
        // the selected one.
        if (element.Id != update.ElementId)
        {
            throw new ArgumentException("Structural update does not match the selected element.", nameof(update));
        }

        var fields = new StructuralPropertyFieldsViewModel(element, units);
        // The chain stops at the first failed parse, so error holds only that field's message and
        // the throw below uses it. Numbers and measurements are parsed by the fields view model
        // built with the display units, while angles use the local degree parser.
        if (!fields.TryParseOptionalNumber(update.DesignLoadKilonewtons, "Design load", out var designLoad, out var error) ||
            !fields.TryParseOptionalNumber(update.AllowableStressMegapascals, "Allowable stress", out var allowableStress, out error) ||
            !TryParseOptionalDegrees(update.BearingDirectionDegrees, "Bearing direction", out var bearingDirection, out error) ||
            !TryParseOptionalDegrees(update.SpanDirectionDegrees, "Span direction", out var spanDirection, out error) ||
            !fields.TryParseOptionalMeasurement(update.MemberSpacing, "Member spacing", out var memberSpacing, out error) ||
            !fields.TryParseOptionalNumber(update.BearingCapacityKpa, "Soil bearing capacity", out var bearingCapacity, out error) ||
            !fields.TryParseOptionalMeasurement(update.FrostDepth, "Frost depth", out var frostDepth, out error) ||
            !fields.TryParseOptionalMeasurement(update.PierHorizontalSpacing, "Pier horizontal spacing", out var pierHorizontalSpacing, out error) ||
            !fields.TryParseOptionalMeasurement(update.PierVerticalSpacing, "Pier vertical spacing", out var pierVerticalSpacing, out error))
        {
            throw new InvalidOperationException(error);
        }

        var analysisData = element.StructuralProperties.AnalysisData;
        var spans = analysisData.Spans;
        // Without a spacing the existing spans are kept unchanged; with one, all previous spans
        // are discarded and replaced by a single span.
        if (memberSpacing is { } spacing)
        {
            spans = new[]
            {
                new StructuralSpan(
                    Guid.NewGuid(),
                    "User defined repeated member spacing",
                    EstimateSpanLength(element),
                    update.StructuralRole,
                    spacingMeters: spacing,
                    source: StructuralDataSource.UserDefined)
            };
        }

        // Loads, supports, load path and notes carry over. The source is marked as user defined.
        var newAnalysisData = new StructuralAnalysisData(
            update.StructuralRole,
            StructuralDataSource.UserDefined,
            analysisData.Loads,
            analysisData.Supports,
            spans,
            analysisData.LoadPathNode,
            analysisData.LoadPathConnections,
            bearingDirection,
            spanDirection,
            analysisData.Notes);
        // Thermal properties and fire rating are passed back unchanged, so only the structural
        // part of the performance data changes.
        element.UpdatePerformance(
            new StructuralProperties(
                update.IsLoadBearing,
                designLoad,
                allowableStress,
                string.IsNullOrWhiteSpace(update.StructuralSystem) ? null : update.StructuralSystem.Trim(),
                newAnalysisData),
            element.ThermalProperties,
            element.FireRating,
            modifiedBy);
        // Custom properties are written after the performance update; a blank field removes its
        // property instead of leaving a stale value.
        SetOptionalTextProperty(element, "Structural.MemberSize", update.MemberSize, modifiedBy);
        SetOptionalTextProperty(element, "Structural.SpeciesGrade", update.SpeciesGrade, modifiedBy);
        SetOptionalTextProperty(element, "Structural.HeaderSize", update.HeaderSize, modifiedBy);
        SetOptionalTextProperty(element, "Structural.SupportType", update.SupportType, modifiedBy);
        // The parsed member spacing is also stored as a custom property, so clearing the field
        // both keeps the old spans and removes this property.
        SetOptionalNumberProperty(element, "Structural.MemberSpacingMeters", memberSpacing, "m", "Pset_StructuralMember", modifiedBy);
        SetOptionalNumberProperty(element, "BearingCapacityKpa", bearingCapacity, "kPa", "Pset_FoundationCommon", modifiedBy);
        SetOptionalNumberProperty(element, "FrostDepthMeters", frostDepth, "m", "Pset_SiteCommon", modifiedBy);
        SetOptionalNumberProperty(element, "Structural.PierHorizontalSpacingMeters", pierHorizontalSpacing, "m", "Pset_FoundationCommon", modifiedBy);
        SetOptionalNumberProperty(element, "Structural.PierVerticalSpacingMeters", pierVerticalSpacing, "m", "Pset_FoundationCommon", modifiedBy);
    }

    private static void SetOptionalTextProperty(
        BuildingElement element,
        string name,
        string? value,
        string modifiedBy)
    {
        // Null, empty and whitespace-only input all count as no value.
        if (string.IsNullOrWhiteSpace(value))
        {
            element.RemoveCustomProperty(name, modifiedBy);
            return;
        }

        // Every text property goes into the same structural member property set, whatever its
        // name.
        element.SetCustomProperty(
            new CustomProperty(name, value.Trim(), PropertyDataType.Text, propertySet: "Pset_StructuralMember"),
            modifiedBy);
    }

    private static void SetOptionalNumberProperty(
        BuildingElement element,
        string name,
        double? value,
        string unit,
        string propertySet,
        string modifiedBy)
    {
        if (!value.HasValue)
        {
            element.RemoveCustomProperty(name, modifiedBy);
            return;
        }

        element.SetCustomProperty(
            new CustomProperty(
                name,
                value.Value.ToString("R", CultureInfo.InvariantCulture),
                PropertyDataType.Number,
                unit,
                propertySet),
            modifiedBy);
    }

    private static bool TryParseOptionalDegrees(
        string? value,
        string label,
        out double? radians,
        out string error)
    {
        radians = null;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        // The user's culture is tried first and the invariant culture second, so a dot-decimal
        // entry still parses under a comma-decimal culture.
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out var degrees) &&
            !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out degrees))
        {
            error = label + " must be a valid number of degrees.";
            return false;
        }

        // NaN or infinity text can parse successfully, so it is rejected here as a separate case.
        if (!double.IsFinite(degrees))
        {
            error = label + " must be finite.";
            return false;
        }

        // For example, 90 degrees becomes π/2, about 1.5708 radians.
        radians = degrees * Math.PI / 180d;
        return true;
    }

    private static double EstimateSpanLength(BuildingElement element)
    {
        var bounds = element.Geometry.Bounds;
        var distance = Math.Max(bounds.Width, Math.Max(bounds.Depth, bounds.Height));
        // The largest bounding extent is used; for bounds of 4 × 0.2 × 0.3 the span is 4.
        // Degenerate bounds fall back to 0.001 so the span length stays positive.
        return distance > 1e-9 ? distance : 0.001;
    }
}
