/*
 * Holds takeoff results at three levels: a line per material with base and waste quantities and an
 * optional unit cost, sections that group lines under a category, and a report that flattens the
 * sections into one line list. Costs roll up from line to section to report, and one unpriced line
 * makes every total above it null instead of a partial sum. Each source record ties a line back to
 * the element it came from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.Estimating;

/// <summary>
/// These quantities default to zero and are not checked here, unlike the line's own quantities.
/// </summary>
public sealed record QuantityTakeoffSource(
    Guid ElementId,
    string ElementName,
    string Source,
    double BaseQuantity = 0,
    double WasteQuantity = 0);

public sealed record QuantityTakeoffLine
{
    public QuantityTakeoffLine(
        QuantityTakeoffCategory category,
        Guid? materialId,
        string materialSku,
        string description,
        MeasurementUnit unit,
        double baseQuantity,
        double wasteQuantity,
        string currencyCode,
        decimal? unitCost,
        IReadOnlyCollection<QuantityTakeoffSource> sources)
    {
        // Rejects NaN, infinities and negatives; zero is allowed.
        if (!double.IsFinite(baseQuantity) || baseQuantity < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(baseQuantity));
        }

        if (!double.IsFinite(wasteQuantity) || wasteQuantity < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(wasteQuantity));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(materialSku);
        ArgumentException.ThrowIfNullOrWhiteSpace(description);
        ArgumentException.ThrowIfNullOrWhiteSpace(currencyCode);
        ArgumentNullException.ThrowIfNull(sources);

        Category = category;
        MaterialId = materialId;
        MaterialSku = materialSku.Trim();
        Description = description.Trim();
        Unit = unit;
        BaseQuantity = baseQuantity;
        WasteQuantity = wasteQuantity;
        // The currency is trimmed and upper-cased, so " usd" and "USD" are equal afterwards.
        CurrencyCode = currencyCode.Trim().ToUpperInvariant();
        UnitCost = unitCost;
        // Copies the sources into a new array, so later changes to the caller's collection do not
        // reach this line.
        Sources = sources.ToArray();
    }

    public QuantityTakeoffCategory Category { get; }

    public Guid? MaterialId { get; }

    public string MaterialSku { get; }

    public string Description { get; }

    public MeasurementUnit Unit { get; }

    public double BaseQuantity { get; }

    public double WasteQuantity { get; }

    public double TotalQuantity => BaseQuantity + WasteQuantity;

    public string CurrencyCode { get; }

    public decimal? UnitCost { get; }

    /// <summary>
    /// Waste is priced like the base quantity: 100 base plus 10 waste at 2.50 gives 110 × 2.50 =
    /// 275. The double-to-decimal cast throws for values outside decimal's range.
    /// </summary>
    public decimal? TotalCost => UnitCost is { } unitCost ? (decimal)TotalQuantity * unitCost : null;

    public IReadOnlyCollection<QuantityTakeoffSource> Sources { get; }
}

public sealed record QuantityTakeoffSection(
    QuantityTakeoffCategory Category,
    IReadOnlyCollection<QuantityTakeoffLine> Lines)
{
    public double TotalQuantity => Lines.Sum(static line => line.TotalQuantity);

    /// <summary>
    /// Null if any line has no unit cost; an empty section gives 0.
    /// </summary>
    public decimal? TotalCost =>
        Lines.Any(static line => line.TotalCost is null)
            ? null
            : Lines.Sum(static line => line.TotalCost!.Value);
}

public sealed record QuantityTakeoffReport
{
    public QuantityTakeoffReport(
        DateTimeOffset CreatedAt,
        string CurrencyCode,
        IReadOnlyCollection<QuantityTakeoffSection> Sections)
    {
        this.CreatedAt = CreatedAt;
        this.CurrencyCode = CurrencyCode;
        this.Sections = Sections;
    }

    private readonly IReadOnlyCollection<QuantityTakeoffSection> sections = null!;

    private readonly IReadOnlyCollection<QuantityTakeoffLine> lines = null!;

    public DateTimeOffset CreatedAt { get; init; }

    public string CurrencyCode { get; init; }

    public IReadOnlyCollection<QuantityTakeoffSection> Sections
    {
        get => sections;
        init
        {
            sections = value;
            // Lines is built once whenever Sections is set, in section order.
            lines = value.SelectMany(static section => section.Lines).ToArray();
        }
    }

    public IReadOnlyCollection<QuantityTakeoffLine> Lines => lines;

    public decimal? TotalCost =>
        Lines.Any(static line => line.TotalCost is null)
            ? null
            : Lines.Sum(static line => line.TotalCost!.Value);

    /// <summary>
    /// Returns only the three constructor values and leaves Lines out.
    /// </summary>
    public void Deconstruct(
        out DateTimeOffset CreatedAt,
        out string CurrencyCode,
        out IReadOnlyCollection<QuantityTakeoffSection> Sections)
    {
        CreatedAt = this.CreatedAt;
        CurrencyCode = this.CurrencyCode;
        Sections = this.Sections;
    }
}
