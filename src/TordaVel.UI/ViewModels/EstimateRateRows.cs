/*
 * Editable rows for estimate rate and waste tables, which raise change notifications through
 * SetProperty and turn themselves into configuration settings. A rate row accepts an enum name or
 * a display label such as "per ft²". It maps that to a metric MeasurementUnit and rescales
 * imperial costs to a cost per metric unit. A waste row turns a 0–100 percent into a 0–1 factor.
 * Both ToSetting methods validate first and throw InvalidOperationException on an unknown
 * category, an unknown unit or an out-of-range value, instead of building a setting.
 */
namespace TordaVel.UI.ViewModels;

public sealed record EstimateUnitOption(string Value, string DisplayName)
{
    /// <summary>
    /// Returning DisplayName makes any control that shows an item through ToString show the
    /// readable label rather than the record's member list.
    /// </summary>
    public override string ToString() => DisplayName;
}

public sealed class EstimateRateRowViewModel : ObservableObject
{
    private string category;
    private string unit;
    /// <summary>
    /// Held per unit as typed, which may be imperial; conversion to a per-metric-unit cost happens
    /// only in ToSetting.
    /// </summary>
    private decimal unitCost;
    private string description;

    public EstimateRateRowViewModel(string category, string unit, decimal unitCost, string description)
    {
        this.category = category;
        this.unit = unit;
        this.unitCost = unitCost;
        this.description = description;
    }

    public string Category
    {
        get => category;
        set => SetProperty(ref category, value);
    }

    public string Unit
    {
        get => unit;
        set => SetProperty(ref unit, value);
    }

    public decimal UnitCost
    {
        get => unitCost;
        set => SetProperty(ref unitCost, value);
    }

    public string Description
    {
        get => description;
        set => SetProperty(ref description, value);
    }

    /// <summary>
    /// Checks run in order: category, then unit, then a non-negative cost. The first failure
    /// throws. A blank Description becomes "&lt;category&gt; &lt;unit&gt; rate" from the parsed
    /// enum names, for example "Concrete CubicMeter rate".
    /// </summary>
    public TordaVel.Core.Configuration.EstimateRateSetting ToSetting()
    {
        if (!Enum.TryParse<TordaVel.Estimating.QuantityTakeoffCategory>(Category, ignoreCase: true, out var category))
        {
            throw new InvalidOperationException($"'{Category}' is not a supported takeoff category.");
        }

        if (!TryParseDisplayUnit(Unit, out var unit))
        {
            throw new InvalidOperationException($"'{Unit}' is not a supported measurement unit.");
        }

        if (UnitCost < 0)
        {
            throw new InvalidOperationException("Rate unit cost cannot be negative.");
        }

        // The raw Unit text is passed along because the parsed enum no longer tells whether the
        // label was imperial. For example, 2.00 entered "per ft²" becomes 2.00 × 10.763910417 =
        // 21.527820834 per SquareMeter.
        var canonicalUnitCost = ToCanonicalUnitCost(UnitCost, Unit, unit);
        return new TordaVel.Core.Configuration.EstimateRateSetting
        {
            Category = category.ToString(),
            Unit = unit.ToString(),
            UnitCost = canonicalUnitCost,
            Description = string.IsNullOrWhiteSpace(Description) ? $"{category} {unit} rate" : Description.Trim()
        };
    }

    /// <summary>
    /// The conversion factor is picked by the canonical unit first. Within that unit it is picked
    /// by substring tests on the trimmed, lowercased label. Metric labels, enum names such as
    /// "LinearMeter", and Each match no imperial text, so they fall through unchanged.
    /// </summary>
    private static decimal ToCanonicalUnitCost(decimal displayUnitCost, string displayUnit, TordaVel.Materials.MeasurementUnit canonicalUnit)
    {
        var normalized = displayUnit.Trim().ToLowerInvariant();
        return canonicalUnit switch
        {
            TordaVel.Materials.MeasurementUnit.LinearMeter when normalized.Contains("ft", StringComparison.Ordinal) || normalized.Contains("foot", StringComparison.Ordinal)
                => displayUnitCost * 3.280839895m,
            TordaVel.Materials.MeasurementUnit.SquareMeter when normalized.Contains("ft²", StringComparison.Ordinal) || normalized.Contains("ft2", StringComparison.Ordinal) || normalized.Contains("square foot", StringComparison.Ordinal)
                => displayUnitCost * 10.763910417m,
            TordaVel.Materials.MeasurementUnit.CubicMeter when normalized.Contains("ft³", StringComparison.Ordinal) || normalized.Contains("ft3", StringComparison.Ordinal) || normalized.Contains("cubic foot", StringComparison.Ordinal)
                => displayUnitCost * 35.314666721m,
            TordaVel.Materials.MeasurementUnit.Kilogram when normalized.Contains("lb", StringComparison.Ordinal) || normalized.Contains("pound", StringComparison.Ordinal)
                => displayUnitCost * 2.204622622m,
            _ => displayUnitCost
        };
    }

    private static bool TryParseDisplayUnit(string input, out TordaVel.Materials.MeasurementUnit unit)
    {
        // Case-insensitive enum names such as "squaremeter" are accepted before any display label
        // is tried.
        if (Enum.TryParse(input, ignoreCase: true, out unit))
        {
            return true;
        }

        // Labels must match exactly after trimming and lowercasing. Imperial and metric labels map
        // to the same metric unit; the cost rescaling is done separately in ToCanonicalUnitCost.
        switch (input.Trim().ToLowerInvariant())
        {
            case "each":
                unit = TordaVel.Materials.MeasurementUnit.Each;
                return true;
            case "per ft":
            case "per foot":
            case "per linear foot":
            case "per m":
            case "per meter":
            case "per metre":
                unit = TordaVel.Materials.MeasurementUnit.LinearMeter;
                return true;
            case "per m²":
            case "per m2":
            case "per square foot":
            case "per ft²":
            case "per ft2":
            case "per square meter":
            case "per square metre":
                unit = TordaVel.Materials.MeasurementUnit.SquareMeter;
                return true;
            case "per m³":
            case "per m3":
            case "per cubic meter":
            case "per cubic metre":
            case "per ft³":
            case "per ft3":
            case "per cubic foot":
                unit = TordaVel.Materials.MeasurementUnit.CubicMeter;
                return true;
            case "per lb":
            case "per kg":
            case "per pound":
            case "per kilogram":
                unit = TordaVel.Materials.MeasurementUnit.Kilogram;
                return true;
            default:
                // The out parameter must be assigned on every path, so failure reports the enum's
                // default value together with false.
                unit = default;
                return false;
        }
    }
}

public sealed class EstimateWasteRowViewModel : ObservableObject
{
    private string category;
    private double wastePercent;

    public EstimateWasteRowViewModel(string category, double wastePercent)
    {
        this.category = category;
        this.wastePercent = wastePercent;
    }

    public string Category
    {
        get => category;
        set => SetProperty(ref category, value);
    }

    public double WastePercent
    {
        get => wastePercent;
        set => SetProperty(ref wastePercent, value);
    }

    public TordaVel.Core.Configuration.EstimateWasteSetting ToSetting()
    {
        if (!Enum.TryParse<TordaVel.Estimating.QuantityTakeoffCategory>(Category, ignoreCase: true, out var category))
        {
            throw new InvalidOperationException($"'{Category}' is not a supported takeoff category.");
        }

        // NaN and infinities are rejected along with values below 0 or above 100.
        if (!double.IsFinite(WastePercent) || WastePercent is < 0 or > 100)
        {
            throw new InvalidOperationException("Waste percent must be between 0 and 100.");
        }

        // The percent is stored as a fraction, so 12.5 becomes a WasteFactor of 0.125.
        return new TordaVel.Core.Configuration.EstimateWasteSetting
        {
            Category = category.ToString(),
            WasteFactor = WastePercent / 100.0
        };
    }
}
