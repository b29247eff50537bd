/*
 * Stores supplier-specific product listings that tie a supplier SKU to a master material, along
 * with package size, unit price and availability. Listings can be looked up by supplier plus
 * trimmed SKU, or by master material, where the results come back cheapest first. Writes are an
 * insert-or-update matched either on the mapping id or on the supplier and SKU pair. Prices cross
 * the boundary as decimals but are kept in the row as whole millionths: ToMicros converts them on
 * the way in and FromMicros on the way out.
 */
using TordaVel.Materials;
using Microsoft.EntityFrameworkCore;

namespace TordaVel.Persistence.Materials;

/// <summary>Persists supplier material mappings in the shared SQLite database.</summary>
public sealed class SqliteSupplierMaterialMappingRepository : ISupplierMaterialMappingRepository
{
    /// <summary>
    /// Scale between a price and its stored integer; one currency unit equals 1,000,000 micros.
    /// </summary>
    private const decimal MicrosPerUnit = 1_000_000m;

    private readonly IDbContextFactory<TordaVelDbContext> _contextFactory;

    /// <summary>Creates the repository from a context factory.</summary>
    public SqliteSupplierMaterialMappingRepository(IDbContextFactory<TordaVelDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <inheritdoc />
    public async Task<SupplierMaterialMapping?> FindBySupplierSkuAsync(
        Guid supplierId,
        string supplierSku,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(supplierSku);

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Only the SKU is trimmed; the supplier id must match exactly.
        var normalized = supplierSku.Trim();
        var record = await context.SupplierMaterials.AsNoTracking()
            .SingleOrDefaultAsync(
                mapping => mapping.SupplierId == supplierId && mapping.SupplierSku == normalized,
                cancellationToken)
            .ConfigureAwait(false);
        return record == null ? null : ToDomain(record);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SupplierMaterialMapping>> ListByMasterMaterialAsync(
        Guid masterMaterialId,
        CancellationToken cancellationToken = default)
    {
        // Guid.Empty yields an empty array without running a query.
        if (masterMaterialId == Guid.Empty)
        {
            return Array.Empty<SupplierMaterialMapping>();
        }

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var records = await context.SupplierMaterials.AsNoTracking()
            .Where(mapping => mapping.MasterMaterialId == masterMaterialId)
            // Cheapest source first, so lowest-price selection needs no re-sorting.
            .OrderBy(mapping => mapping.UnitPriceMicros)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        return records.Select(ToDomain).ToArray();
    }

    /// <inheritdoc />
    public async Task UpsertAsync(SupplierMaterialMapping mapping, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mapping);

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Loaded with tracking, matching either the mapping's own id or the same SKU at the same
        // supplier. Saving a listing under a new id therefore updates the existing row for that
        // SKU instead of adding a second one.
        var existing = await context.SupplierMaterials.SingleOrDefaultAsync(
            candidate => candidate.SupplierMaterialId == mapping.SupplierMaterialId
                || (candidate.SupplierId == mapping.SupplierId
                    && candidate.SupplierSku == mapping.SupplierSku),
            cancellationToken).ConfigureAwait(false);
        if (existing == null)
        {
            context.SupplierMaterials.Add(ToRecord(mapping));
        }
        else
        {
            // Apply leaves SupplierMaterialId untouched but rewrites supplier, master material and
            // SKU, so a match found by id can move the listing to another SKU or material.
            Apply(existing, mapping);
        }

        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds an untracked row for insertion that takes its id from the mapping; Apply then sets
    /// the remaining columns, including the converted price.
    /// </summary>
    private static SupplierMaterialRecord ToRecord(SupplierMaterialMapping mapping)
    {
        var record = new SupplierMaterialRecord
        {
            SupplierMaterialId = mapping.SupplierMaterialId,
            SupplierId = mapping.SupplierId,
            MasterMaterialId = mapping.MasterMaterialId,
            SupplierSku = mapping.SupplierSku,
            SupplierDescription = mapping.SupplierDescription
        };
        Apply(record, mapping);
        return record;
    }

    private static void Apply(SupplierMaterialRecord record, SupplierMaterialMapping mapping)
    {
        record.SupplierId = mapping.SupplierId;
        record.MasterMaterialId = mapping.MasterMaterialId;
        record.SupplierSku = mapping.SupplierSku;
        record.SupplierDescription = mapping.SupplierDescription;
        record.PackageQuantity = mapping.PackageQuantity;
        record.PackageUnit = (int)mapping.PackageUnit;
        // Money is stored as integer micro-currency so comparison and rounding are
        // exact; the decimal round-trip back out loses nothing at four places.
        record.UnitPriceMicros = ToMicros(mapping.UnitPrice);
        record.LastUpdated = mapping.LastUpdated;
        record.Availability = mapping.Availability;
        record.SupplierUrl = mapping.SupplierUrl;
    }

    private static SupplierMaterialMapping ToDomain(SupplierMaterialRecord record) =>
        new(
            record.SupplierMaterialId,
            record.SupplierId,
            record.MasterMaterialId,
            record.SupplierSku,
            record.SupplierDescription,
            record.PackageQuantity,
            (MaterialUnit)record.PackageUnit,
            FromMicros(record.UnitPriceMicros),
            record.LastUpdated,
            record.Availability,
            record.SupplierUrl);

    /// <summary>
    /// Scales by one million and rounds half away from zero. For example, 12.3456789 becomes
    /// 12345678.9 and is stored as 12345679, and 0.0000005 becomes 1. decimal.ToInt64 throws
    /// OverflowException if the scaled value is outside the long range.
    /// </summary>
    private static long ToMicros(decimal value) =>
        decimal.ToInt64(decimal.Round(value * MicrosPerUnit, 0, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Dividing by the decimal constant returns a decimal exact to six places, so 12345679 reads
    /// back as 12.345679.
    /// </summary>
    private static decimal FromMicros(long value) => value / MicrosPerUnit;
}
