using TordaVel.Materials;
using Microsoft.EntityFrameworkCore;

namespace TordaVel.Persistence.Materials;

/// <summary>Persists the master material catalog in the shared SQLite database.</summary>
public sealed class SqliteMasterMaterialRepository : IMasterMaterialRepository
{
    /// <summary>
    /// Factory used to create a fresh context for each operation; the repository holds no other
    /// state.
    /// </summary>
    private readonly IDbContextFactory<TordaVelDbContext> _contextFactory;

    /// <summary>Creates the repository from a context factory.</summary>
    public SqliteMasterMaterialRepository(IDbContextFactory<TordaVelDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <inheritdoc />
    public async Task<MasterMaterialDefinition?> FindByIdAsync(
        Guid materialId,
        CancellationToken cancellationToken = default)
    {
        // Guid.Empty is answered with null before any context is created, so no query runs for it.
        if (materialId == Guid.Empty)
        {
            return null;
        }

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var record = await context.MasterMaterials.AsNoTracking()
            .SingleOrDefaultAsync(material => material.MaterialId == materialId, cancellationToken)
            .ConfigureAwait(false);
        // SingleOrDefaultAsync yields null when no row matches, and that null is passed on to the
        // caller instead of an exception.
        return record == null ? null : ToDomain(record);
    }

    /// <inheritdoc />
    public async Task<MasterMaterialDefinition?> FindByMaterialNumberAsync(
        string materialNumber,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(materialNumber);

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Only surrounding whitespace is dropped before the lookup, so " M-100 " finds the row
        // stored as "M-100"; the comparison is otherwise exact.
        var normalized = materialNumber.Trim();
        var record = await context.MasterMaterials.AsNoTracking()
            .SingleOrDefaultAsync(material => material.MaterialNumber == normalized, cancellationToken)
            .ConfigureAwait(false);
        return record == null ? null : ToDomain(record);
    }

    /// <inheritdoc />
    public async Task AddAsync(MasterMaterialDefinition material, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(material);

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // OR-query on the two unique columns so a duplicate id OR number is caught
        // before EF ever surfaces a raw constraint violation to the caller.
        var duplicate = await context.MasterMaterials.AnyAsync(
            candidate => candidate.MaterialId == material.MaterialId
                || candidate.MaterialNumber == material.MaterialNumber,
            cancellationToken).ConfigureAwait(false);
        // Either kind of clash raises the same message naming the number, even when it was the id
        // that matched.
        if (duplicate)
        {
            throw new InvalidOperationException(
                $"Master material '{material.MaterialNumber}' already exists.");
        }

        // ToRecord copies the identity and then every other column through Apply, so a new row
        // carries the same values an update would write.
        context.MasterMaterials.Add(ToRecord(material));
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task UpdateAsync(MasterMaterialDefinition material, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(material);

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // This row is loaded with tracking, unlike the reads, so the property changes made by
        // Apply are detected and written by SaveChangesAsync. A missing id throws
        // KeyNotFoundException before the clash check runs.
        var record = await context.MasterMaterials
            .SingleOrDefaultAsync(candidate => candidate.MaterialId == material.MaterialId, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new KeyNotFoundException(
                $"Master material '{material.MaterialId}' was not found.");

        // Unique number is re-checked here to give a domain error rather than a
        // SqliteException if the caller renamed the item onto an existing one.
        var numberClash = await context.MasterMaterials.AnyAsync(
            candidate => candidate.MaterialId != material.MaterialId
                && candidate.MaterialNumber == material.MaterialNumber,
            cancellationToken).ConfigureAwait(false);
        // The query excludes the row's own id, so an update that keeps its current number finds no
        // clash and goes ahead.
        if (numberClash)
        {
            throw new InvalidOperationException(
                $"Master material number '{material.MaterialNumber}' already exists.");
        }

        // Apply leaves MaterialId untouched, so the row keeps its key while every other column is
        // overwritten from the domain object.
        Apply(record, material);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<bool> DeleteAsync(Guid materialId, CancellationToken cancellationToken = default)
    {
        // Guid.Empty returns false without opening a context or touching any row.
        if (materialId == Guid.Empty)
        {
            return false;
        }

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var record = await context.MasterMaterials
            .SingleOrDefaultAsync(material => material.MaterialId == materialId, cancellationToken)
            .ConfigureAwait(false);
        // An unknown id also returns false, and in that case no dependent rows are deleted.
        if (record == null)
        {
            return false;
        }

        // Supplier mappings and assembly components reference the row by FK, so
        // remove the dependents first rather than relying on database cascades.
        await context.SupplierMaterials.Where(mapping => mapping.MasterMaterialId == materialId)
            .ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
        // ExecuteDeleteAsync sends its DELETE at once and bypasses the change tracker, so both
        // dependent deletes reach the database before the tracked removal below is saved.
        await context.MaterialAssemblyComponents.Where(component => component.MasterMaterialId == materialId)
            .ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);

        // The material row itself goes through the change tracker and is removed only when
        // SaveChangesAsync runs.
        context.MasterMaterials.Remove(record);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<MasterMaterialDefinition>> SearchAsync(
        MasterMaterialSearchCriteria criteria,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(criteria);
        // Validate runs before a context is opened, so criteria it rejects never reach the
        // database.
        criteria.Validate();

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The '\' escape makes '_' and '%' literal rather than wildcards.
        IQueryable<MasterMaterialRecord> query = context.MasterMaterials.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(criteria.Query))
        {
            // For example, a query of "2_4" becomes the pattern "%2\_4%", which matches any row
            // whose searched columns contain the literal text 2_4 anywhere.
            var pattern = "%" + EscapeLike(criteria.Query.Trim()) + "%";
            // Manufacturer, Model and Upc may be null, so each is tested for null before LIKE is
            // applied. A row matches when any single column contains the pattern.
            query = query.Where(material =>
                EF.Functions.Like(material.MaterialNumber, pattern, "\\") ||
                EF.Functions.Like(material.Name, pattern, "\\") ||
                EF.Functions.Like(material.Description, pattern, "\\") ||
                (material.Manufacturer != null && EF.Functions.Like(material.Manufacturer, pattern, "\\")) ||
                (material.Model != null && EF.Functions.Like(material.Model, pattern, "\\")) ||
                (material.Upc != null && EF.Functions.Like(material.Upc, pattern, "\\")));
        }

        if (!string.IsNullOrWhiteSpace(criteria.Category))
        {
            // Category and sub-category are matched by exact equality against the trimmed criteria
            // value, not by LIKE.
            query = query.Where(material => material.Category == criteria.Category.Trim());
        }

        if (!string.IsNullOrWhiteSpace(criteria.SubCategory))
        {
            query = query.Where(material => material.SubCategory == criteria.SubCategory.Trim());
        }

        if (criteria.Unit.HasValue)
        {
            // The unit enum is compared as its integer value, which is how Apply stores Unit.
            var unit = (int)criteria.Unit.Value;
            query = query.Where(material => material.Unit == unit);
        }

        // Ordering by category and then name before Skip and Take gives paging a defined order.
        // With Skip 20 and Take 10, the call returns rows 21 to 30 of that order.
        var records = await query
            .OrderBy(material => material.Category)
            .ThenBy(material => material.Name)
            .Skip(criteria.Skip)
            .Take(criteria.Take)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        return records.Select(ToDomain).ToArray();
    }

    /// <summary>
    /// The backslash is doubled first so that the escapes added for '%' and '_' are not escaped a
    /// second time; "a%b" becomes "a\%b".
    /// </summary>
    private static string EscapeLike(string value) =>
        value.Replace("\\", "\\\\", StringComparison.Ordinal)
             .Replace("%", "\\%", StringComparison.Ordinal)
             .Replace("_", "\\_", StringComparison.Ordinal);

    /// <summary>
    /// Builds an untracked row for insertion that takes its MaterialId from the domain object;
    /// Apply then fills in the remaining columns.
    /// </summary>
    private static MasterMaterialRecord ToRecord(MasterMaterialDefinition material)
    {
        var record = new MasterMaterialRecord
        {
            MaterialId = material.MaterialId,
            MaterialNumber = material.MaterialNumber,
            Category = material.Category,
            SubCategory = material.SubCategory,
            Name = material.Name,
            Description = material.Description,
            MaterialType = material.MaterialType
        };
        Apply(record, material);
        return record;
    }

    /// <summary>
    /// Copies every column except MaterialId, for both new and loaded rows. A property added to the
    /// definition must be mapped here to be saved by both AddAsync and UpdateAsync.
    /// </summary>
    private static void Apply(MasterMaterialRecord record, MasterMaterialDefinition material)
    {
        record.MaterialNumber = material.MaterialNumber;
        record.Category = material.Category;
        record.SubCategory = material.SubCategory;
        record.Name = material.Name;
        record.Description = material.Description;
        record.MaterialType = material.MaterialType;

        record.Unit = (int)material.Unit;
        record.CoverageQuantity = material.Coverage?.Quantity;
        record.CoverageUnit = material.Coverage == null ? null : (int)material.Coverage.Unit;
        record.DensityKgPerCubicMeter = material.DensityKgPerCubicMeter;
        record.WeightKgPerUnit = material.WeightKgPerUnit;
        record.WasteFactor = material.WasteFactor;

        record.RValue = material.RValue;
        record.FireRating = material.FireRating;
        record.IndoorOutdoor = (int)material.IndoorOutdoor;
        record.MoistureResistance = (int)material.MoistureResistance;
        record.Color = material.Color;
        record.Finish = material.Finish;

        record.LengthMeters = material.LengthMeters;
        record.WidthMeters = material.WidthMeters;
        record.HeightMeters = material.HeightMeters;
        record.ThicknessMeters = material.ThicknessMeters;
        record.DiameterMeters = material.DiameterMeters;

        record.PressureRating = material.PressureRating;
        record.Schedule = material.Schedule;
        record.Voltage = material.Voltage;
        record.Amperage = material.Amperage;
        record.Btu = material.Btu;
        record.FlowRate = material.FlowRate;
        record.InstallationMethod = material.InstallationMethod;

        record.Manufacturer = material.Manufacturer;
        record.Model = material.Model;
        record.Upc = material.Upc;
        record.Notes = material.Notes;
    }

    private static MasterMaterialDefinition ToDomain(MasterMaterialRecord record)
    {
        // A row without a coverage quantity yields null coverage; otherwise the stored unit
        // integer is cast back to MeasurementUnit.
        var coverage = record.CoverageQuantity.HasValue
            ? new MaterialCoverage(record.CoverageQuantity.Value, (MeasurementUnit)record.CoverageUnit!.Value)
            : null;

        // The arguments are positional, so their order must match the MasterMaterialDefinition
        // constructor exactly.
        return new MasterMaterialDefinition(
            record.MaterialId,
            record.MaterialNumber,
            record.Category,
            record.SubCategory,
            record.Name,
            record.Description,
            record.MaterialType,
            (MaterialUnit)record.Unit,
            coverage,
            record.DensityKgPerCubicMeter,
            record.WeightKgPerUnit,
            record.WasteFactor,
            record.RValue,
            record.FireRating,
            (MaterialUseLocation)record.IndoorOutdoor,
            (MoistureResistanceClass)record.MoistureResistance,
            record.Color,
            record.Finish,
            record.LengthMeters,
            record.WidthMeters,
            record.HeightMeters,
            record.ThicknessMeters,
            record.DiameterMeters,
            record.PressureRating,
            record.Schedule,
            record.Voltage,
            record.Amperage,
            record.Btu,
            record.FlowRate,
            record.InstallationMethod,
            record.Manufacturer,
            record.Model,
            record.Upc,
            record.Notes);
    }
}
