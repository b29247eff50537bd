/*
 * Turns supplier price-list CSV rows into MaterialDefinition objects and writes supplier-to-master
 * mapping exports back to CSV, sharing one CsvHelper configuration for both directions. On the
 * read side each row binds to SupplierProductCsvRecord, whose ToMaterialDefinition parses the unit
 * text, picks a coverage unit and extracts a package quantity, converting feet, square feet, cubic
 * feet or yards and pounds to metric. Reading streams rows lazily and rewraps CsvHelper, argument
 * and format errors as InvalidDataException carrying the parser row number. Writing emits a header
 * built from SupplierMappingCsvRecord and then one row per export. Neither method disposes the
 * caller's stream.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using CsvHelper;
using CsvHelper.Configuration;
using TordaVel.Materials;

namespace TordaVel.Persistence.Materials;

/// <summary>
/// Reads and writes supplier material data as CSV.
/// </summary>
public sealed class CsvSupplierMaterialSerializer : ISupplierMaterialCsvSerializer
{
    /// <summary>
    /// Shared by the reader and the writer. With HeaderValidated and MissingFieldFound set to null,
    /// absent columns do not throw; their properties keep the record's initializer defaults. Trim
    /// strips whitespace around every field, and the BOM-less UTF-8 encoding matches the writer's
    /// own StreamWriter.
    /// </summary>
    private static readonly CsvConfiguration Configuration = new(CultureInfo.InvariantCulture)
    {
        HasHeaderRecord = true,
        TrimOptions = TrimOptions.Trim,
        Encoding = new UTF8Encoding(false),
        HeaderValidated = null,
        MissingFieldFound = null
    };

    /// <summary>
    /// CsvHelper binds header names to these property names, so renaming a property stops existing
    /// files from filling it. Unit, CoverageUnit and PackageQuantity are kept as raw text because
    /// ToMaterialDefinition interprets them itself.
    /// </summary>
    private sealed class SupplierProductCsvRecord
    {
        public string SupplierSku { get; set; } = string.Empty;
        public string SupplierDescription { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = "Unknown";
        public string CategoryCode { get; set; } = "GENERAL";
        public string CategoryName { get; set; } = "General";
        public string Unit { get; set; } = "Each";
        public decimal UnitPrice { get; set; }
        public string CurrencyCode { get; set; } = "USD";
        public string PackageQuantity { get; set; }
        public string CoverageUnit { get; set; }
        public double? DensityKgPerCubicMeter { get; set; }
        public double? WeightKgPerUnit { get; set; }
        /// <summary>
        /// Has no initializer, so a missing column yields a waste factor of 0.
        /// </summary>
        public double WasteFactor { get; set; }
        public double? RValue { get; set; }
        public string FireRating { get; set; }

        /// <summary>
        /// The three parses must run in this order: the coverage unit falls back on the material
        /// unit when its own text is blank, and the quantity conversion depends on the coverage
        /// unit. Each call creates a new Guid, so reading the same file twice yields different
        /// material ids.
        /// </summary>
        public MaterialDefinition ToMaterialDefinition()
        {
            var materialUnit = ParseMaterialUnit(Unit);
            var coverageUnit = ParseMeasurementUnit(CoverageUnit, materialUnit);
            var coverageQuantity = ParsePackageQuantity(PackageQuantity, string.IsNullOrWhiteSpace(CoverageUnit) ? Unit : CoverageUnit, coverageUnit);

            return new MaterialDefinition(
                Guid.NewGuid(),
                SupplierSku,
                SupplierDescription,
                string.IsNullOrWhiteSpace(Manufacturer) ? "Unknown" : Manufacturer,
                new MaterialCategory(CategoryCode, CategoryName),
                materialUnit,
                UnitPrice,
                CurrencyCode,
                DensityKgPerCubicMeter,
                new MaterialCoverage(coverageQuantity, coverageUnit),
                WeightKgPerUnit,
                WasteFactor,
                RValue,
                FireRating);
        }

        /// <summary>
        /// The input is matched after NormalizeUnit, so "Sq. Ft." and "SQFT" both land on
        /// SquareMeter. Metric and imperial spellings share a member, for example "m2" with "sqft".
        /// An empty or missing unit becomes Each.
        /// </summary>
        private static MaterialUnit ParseMaterialUnit(string input)
        {
            var normalized = NormalizeUnit(input);
            return normalized switch
            {
                "each" or "ea" or "piece" or "pieces" or "box" or "bag" or "" =>
                    MaterialUnit.Each,
                "pack" or "bundle" or "package" or "bundles" =>
                    MaterialUnit.Package,
                "roll" =>
                    MaterialUnit.Roll,
                "sheet" =>
                    MaterialUnit.Sheet,
                "foot" or "feet" or "ft" or "meter" or "metre" or "linearmeter" or "linearmetre" or "linearfoot" or "linearfeet" or "m" =>
                    MaterialUnit.LinearMeter,
                "sqft" or "m2" or "sqm" or "ft2" or "squaremeter" or "squaremetre" or "squarefoot" or "squarefeet" =>
                    MaterialUnit.SquareMeter,
                "cuft" or "m3" or "ft3" or "cum" or "yd3" or "cubicmeter" or "cubicmetre" or "cubicyards" or "cubicfoot" or "cubicfeet" or "cubicyard" =>
                    MaterialUnit.CubicMeter,
                "tons" or "kg" or "lb" or "pound" or "pounds" or "lbs" or "ton" or "kilograms" or "kilogram" =>
                    MaterialUnit.Kilogram,
                "gals" or "liter" or "litre" or "usgal" or "gallon" or "usgals" or "gal" or "gallons" or "usgallons" or "usgallon" or "l" =>
                    MaterialUnit.Liter,
                _ when normalized.Contains("gallon", StringComparison.Ordinal) || normalized.Contains("gal", StringComparison.Ordinal) =>
                    MaterialUnit.Liter,
                _ when Enum.TryParse<MaterialUnit>(input, ignoreCase: true, out var namedUnit) => namedUnit,
                _ => throw new FormatException($"Unit '{input}' is not supported.")
            };
        }

        /// <summary>
        /// Chooses what kind of quantity PackageQuantity measures. The spelling lists mirror those
        /// in ParseMaterialUnit, so a spelling added in one switch usually needs adding in the
        /// other.
        /// </summary>
        private static MeasurementUnit ParseMeasurementUnit(string input, MaterialUnit materialUnit)
        {
            var normalized = NormalizeUnit(input);
            // When the CoverageUnit text is blank, the kind is derived from the material unit. For
            // example, Unit "sq ft" with an empty CoverageUnit gives SquareMeter and so SquareMeter; Each,
            // Package, Roll, Sheet and Liter all give Each.
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return materialUnit switch
                {
                    MaterialUnit.LinearMeter => MeasurementUnit.LinearMeter,
                    MaterialUnit.SquareMeter => MeasurementUnit.SquareMeter,
                    MaterialUnit.CubicMeter => MeasurementUnit.CubicMeter,
                    MaterialUnit.Kilogram => MeasurementUnit.Kilogram,
                    _ => MeasurementUnit.Each
                };
            }

            return normalized switch
            {
                "each" or "pack" or "roll" or "ea" or "piece" or "sheet" or "pieces" or "bundle" or "box" or "bag" or "package" or "bundles" =>
                    MeasurementUnit.Each,
                "foot" or "feet" or "ft" or "meter" or "metre" or "linearmeter" or "linearmetre" or "linearfoot" or "linearfeet" or "m" =>
                    MeasurementUnit.LinearMeter,
                "sqft" or "m2" or "sqm" or "ft2" or "squaremeter" or "squaremetre" or "squarefoot" or "squarefeet" =>
                    MeasurementUnit.SquareMeter,
                "cuft" or "m3" or "ft3" or "cum" or "yd3" or "cubicmeter" or "cubicmetre" or "cubicyards" or "cubicfoot" or "cubicfeet" or "cubicyard" =>
                    MeasurementUnit.CubicMeter,
                "tons" or "kg" or "lb" or "pound" or "pounds" or "lbs" or "ton" or "kilograms" or "kilogram" =>
                    MeasurementUnit.Kilogram,
                "gals" or "liter" or "litre" or "usgal" or "gallon" or "usgals" or "gal" or "gallons" or "usgallons" or "usgallon" or "l" =>
                    MeasurementUnit.Each,
                _ when normalized.Contains("gallon", StringComparison.Ordinal) || normalized.Contains("gal", StringComparison.Ordinal) =>
                    MeasurementUnit.Each,
                _ when Enum.TryParse<MeasurementUnit>(input, ignoreCase: true, out var namedUnit) => namedUnit,
                _ => throw new FormatException($"CoverageUnit '{input}' is not supported.")
            };
        }

        /// <summary>
        /// Returns the coverage quantity in the unit's metric form. A plain number takes the fast
        /// path; free text such as "Box of 12, covers 24 sq ft" is scanned for numbers.
        /// </summary>
        private static double ParsePackageQuantity(string input, string coverageUnitText, MeasurementUnit coverageUnit)
        {
            // A blank or missing quantity means one unit of coverage.
            if (string.IsNullOrWhiteSpace(input))
            {
                return 1;
            }

            // Only a strictly positive plain number takes this path. "0" and "-3" fall through to
            // the regex scan, where they are filtered out and rejected.
            if (double.TryParse(input.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var numeric) && numeric > 0)
            {
                // The coverage unit text is appended so ConvertQuantity can see its spelling. For
                // example, "100" with CoverageUnit "sqft" becomes "100 sqft", gives SquareMeter and
                // returns 100 × 0.09290304 = 9.290304. With "m2" it stays 100.
                return ConvertQuantity(numeric, input + " " + coverageUnitText, coverageUnit);
            }

            // Matches signed integers and decimals. A comma is not a decimal separator here, so
            // "1,5" yields 1 and 5.
            var matches = Regex.Matches(input, "[-+]?\\d+(?:\\.\\d+)?");

            if (matches.Count == 0)
            {
                throw new FormatException($"PackageQuantity '{input}' must contain a numeric quantity.");
            }

            // Zero and negative matches are dropped, so only positive values compete to be the
            // quantity.
            var values = matches
                .Select(match => double.Parse(match.Value, CultureInfo.InvariantCulture))
                .Where(value => value > 0)
                .ToArray();

            if (values.Length == 0)
            {
                throw new FormatException($"PackageQuantity '{input}' must contain a positive quantity.");
            }

            var normalized = input.ToLowerInvariant();

            // For lengths in feet, the last number is taken as the length. For example, "Bundle of
            // 10 x 8 ft" gives [10, 8], so 8 × 0.3048 = 2.4384.
            if (coverageUnit == MeasurementUnit.LinearMeter &&
                (normalized.Contains("linear", StringComparison.Ordinal) ||
                 normalized.Contains("ft", StringComparison.Ordinal) ||
                 normalized.Contains("foot", StringComparison.Ordinal) ||
                 normalized.Contains("feet", StringComparison.Ordinal)))
            {
                return ConvertQuantity(values.Last(), input, coverageUnit);
            }

            // For areas, the last number is likewise taken. For example, "Box of 12, covers 24 sq
            // ft" gives [12, 24], so 24 × 0.09290304 = 2.22967296.
            if (coverageUnit == MeasurementUnit.SquareMeter &&
                (normalized.Contains("sq", StringComparison.Ordinal) ||
                 normalized.Contains("square", StringComparison.Ordinal)))
            {
                return ConvertQuantity(values.Last(), input, coverageUnit);
            }

            // In every other case the first positive number wins. For example, "12 per box" gives
            // 12.
            return ConvertQuantity(values.First(), input, coverageUnit);
        }

        /// <summary>
        /// Chooses a conversion factor by substring tests on the lowercased text, using the first
        /// matching arm. Text naming a metric unit, or matching no pattern, is returned unchanged.
        /// </summary>
        private static double ConvertQuantity(double value, string sourceText, MeasurementUnit unit)
        {
            var normalized = sourceText.ToLowerInvariant();
            return unit switch
            {
                MeasurementUnit.LinearMeter when normalized.Contains("ft", StringComparison.Ordinal) ||
                    normalized.Contains("foot", StringComparison.Ordinal) ||
                    normalized.Contains("feet", StringComparison.Ordinal) => value * 0.3048,
                MeasurementUnit.SquareMeter when normalized.Contains("sq", StringComparison.Ordinal) &&
                    (normalized.Contains("ft", StringComparison.Ordinal) ||
                     normalized.Contains("foot", StringComparison.Ordinal) ||
                     normalized.Contains("feet", StringComparison.Ordinal)) => value * 0.09290304,
                MeasurementUnit.CubicMeter when normalized.Contains("yard", StringComparison.Ordinal) || normalized.Contains("yd", StringComparison.Ordinal) => value * 0.764554857984,
                MeasurementUnit.CubicMeter when normalized.Contains("cuft", StringComparison.Ordinal) ||
                     normalized.Contains("ft3", StringComparison.Ordinal) ||
                     (normalized.Contains("cubic", StringComparison.Ordinal) && normalized.Contains("ft", StringComparison.Ordinal)) ||
                     normalized.Contains("cubic foot", StringComparison.Ordinal) ||
                     normalized.Contains("cubic feet", StringComparison.Ordinal) => value * 0.028316846592,
                MeasurementUnit.Kilogram when normalized.Contains("lb", StringComparison.Ordinal) ||
                    normalized.Contains("pound", StringComparison.Ordinal) => value * 0.45359237,
                _ => value
            };
        }

        /// <summary>
        /// Strips every character except ASCII letters and digits and lowercases the rest. For
        /// example, "US Gal." becomes "usgal" and null becomes an empty string.
        /// </summary>
        private static string NormalizeUnit(string? input)
            => Regex.Replace(input ?? string.Empty, "[^A-Za-z0-9]", string.Empty).ToLowerInvariant();
    }

    /// <summary>
    /// The output column names and their order come from these properties, so renaming or
    /// reordering them changes the exported file layout.
    /// </summary>
    private sealed class SupplierMappingCsvRecord
    {
        public string SupplierName { get; set; } = string.Empty;
        public Guid SupplierId { get; set; }
        public Guid MasterMaterialId { get; set; }
        public string MaterialNumber { get; set; } = string.Empty;
        public string MaterialName { get; set; } = string.Empty;
        public string SupplierSku { get; set; } = string.Empty;
        public string SupplierDescription { get; set; } = string.Empty;
        public double PackageQuantity { get; set; }
        public MaterialUnit PackageUnit { get; set; }
        public decimal UnitPrice { get; set; }
        public DateTimeOffset LastUpdated { get; set; }
        public string Availability { get; set; }
        public string SupplierUrl { get; set; }

        /// <summary>
        /// Flattens an export: the supplier name and material number and name come from the export
        /// itself, everything else from its Mapping.
        /// </summary>
        public static SupplierMappingCsvRecord FromDomain(SupplierMaterialMappingExport export) => new()
        {
            SupplierName = export.SupplierName,
            SupplierId = export.Mapping.SupplierId,
            MasterMaterialId = export.Mapping.MasterMaterialId,
            MaterialNumber = export.MaterialNumber,
            MaterialName = export.MaterialName,
            SupplierSku = export.Mapping.SupplierSku,
            SupplierDescription = export.Mapping.SupplierDescription,
            PackageQuantity = export.Mapping.PackageQuantity,
            PackageUnit = export.Mapping.PackageUnit,
            UnitPrice = export.Mapping.UnitPrice,
            LastUpdated = export.Mapping.LastUpdated,
            Availability = export.Mapping.Availability,
            SupplierUrl = export.Mapping.SupplierUrl
        };
    }

    /// <summary>
    /// Rows are read lazily as the caller enumerates, so a bad row surfaces only when enumeration
    /// reaches it, after earlier rows have already been yielded.
    /// </summary>
    public async IAsyncEnumerable<MaterialDefinition> ReadSupplierProductsAsync(
        Stream input,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        // leaveOpen keeps the caller's stream open after the reader is disposed. A byte order
        // mark, if present, overrides the UTF-8 default.
        using var textReader = new StreamReader(input, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
        using var csv = new CsvReader(textReader, Configuration);

        // The enumerator is fetched and advanced by hand, not with await foreach, because C#
        // forbids yield return inside a try block that has a catch clause. This way each step can
        // rewrap errors while the yield stays outside.
        IAsyncEnumerator<SupplierProductCsvRecord> records;
        try
        {
            records = csv.GetRecordsAsync<SupplierProductCsvRecord>(cancellationToken).GetAsyncEnumerator(cancellationToken);
        }
        catch (CsvHelperException error)
        {
            // The row number is taken from the parser when one exists and is 0 otherwise.
            throw new InvalidDataException($"Supplier material CSV row {csv.Context.Parser?.Row ?? 0} is invalid: {error.Message}", error);
        }

        // Disposes the enumerator however the loop ends, including when the consumer stops
        // enumerating early.
        await using var _ = records.ConfigureAwait(false);

        while(true)
        {
            bool moved;
            try
            {
                moved = await records.MoveNextAsync().ConfigureAwait(false);
                if (!moved)
                {
                    break;
                }
            }
            catch (CsvHelperException error)
            {
                throw new InvalidDataException($"Supplier material CSV row {csv.Context.Parser?.Row ?? 0} is invalid: {error.Message}", error);
            }

            // Conversion runs outside the move step so that domain errors get their own filter.
            // Only ArgumentException and FormatException are rewrapped; any other exception
            // propagates unchanged.
            MaterialDefinition material;
            try
            {
                material = records.Current.ToMaterialDefinition();
            }
            catch (Exception error) when (error is ArgumentException or FormatException)
            {
                throw new InvalidDataException($"Supplier material CSV row {csv.Context.Parser?.Row ?? 0} is invalid: {error.Message}", error);
            }

            yield return material;
        }
    }

    /// <inheritdoc />
    public async Task WriteSupplierMappingsAsync(
        Stream output,
        IAsyncEnumerable<SupplierMaterialMappingExport> mappings,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(mappings);

        // Writes BOM-less UTF-8 and, through leaveOpen, leaves the output stream open for the
        // caller.
        await using var textWriter = new StreamWriter(output, new UTF8Encoding(false), leaveOpen: true);
        await using var csv = new CsvWriter(textWriter, Configuration);
        // The header is always written, so an empty mappings sequence still produces a one-line
        // file. NextRecordAsync ends the header line before the first data row.
        csv.WriteHeader<SupplierMappingCsvRecord>();
        await csv.NextRecordAsync().ConfigureAwait(false);

        // The cancellation token is observed between mappings through WithCancellation, and each
        // record is finished with NextRecordAsync.
        await foreach (var mapping in mappings.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            csv.WriteRecord(SupplierMappingCsvRecord.FromDomain(mapping));
            await csv.NextRecordAsync().ConfigureAwait(false);
        }

        // Pushes buffered text into the stream before the method returns. Disposing the writers
        // would flush too, but this call also honours the cancellation token.
        await textWriter.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}
