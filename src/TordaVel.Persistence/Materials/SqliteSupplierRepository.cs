using TordaVel.Materials;
using Microsoft.EntityFrameworkCore;

namespace TordaVel.Persistence.Materials;

/// <summary>Persists supplier vendor profiles in the shared SQLite database.</summary>
public sealed class SqliteSupplierRepository : ISupplierRepository
{
    private readonly IDbContextFactory<TordaVelDbContext> _contextFactory;

    /// <summary>Creates the repository from a context factory.</summary>
    public SqliteSupplierRepository(IDbContextFactory<TordaVelDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <inheritdoc />
    public async Task<SupplierDefinition?> FindByIdAsync(
        Guid supplierId,
        CancellationToken cancellationToken = default)
    {
        // Guid.Empty returns null without opening a context.
        if (supplierId == Guid.Empty)
        {
            return null;
        }

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var record = await context.Suppliers.AsNoTracking()
            .SingleOrDefaultAsync(supplier => supplier.SupplierId == supplierId, cancellationToken)
            .ConfigureAwait(false);
        return record == null ? null : ToDomain(record);
    }

    /// <inheritdoc />
    public async Task<SupplierDefinition?> FindByNameAsync(
        string supplierName,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(supplierName);

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Only surrounding whitespace is removed, so " Supplier A " and "Supplier A" look up the
        // same row; the match is otherwise exact.
        var normalized = supplierName.Trim();
        var record = await context.Suppliers.AsNoTracking()
            .SingleOrDefaultAsync(supplier => supplier.SupplierName == normalized, cancellationToken)
            .ConfigureAwait(false);
        return record == null ? null : ToDomain(record);
    }

    /// <inheritdoc />
    public async Task UpsertAsync(SupplierDefinition supplier, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(supplier);

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // One query covers both keys so a save under either an unchanged id or an
        // unchanged name updates in place instead of colliding with the unique index.
        var existing = await context.Suppliers.SingleOrDefaultAsync(
            candidate => candidate.SupplierId == supplier.SupplierId
                || candidate.SupplierName == supplier.SupplierName,
            cancellationToken).ConfigureAwait(false);
        // When no row matches either the id or the name, the supplier is inserted under its own
        // id.
        if (existing == null)
        {
            context.Suppliers.Add(ToRecord(supplier));
        }
        else
        {
            // Apply never changes SupplierId. A match found by name therefore keeps its stored id,
            // while a match found by id takes on the incoming name.
            Apply(existing, supplier);
        }

        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<bool> DeleteAsync(Guid supplierId, CancellationToken cancellationToken = default)
    {
        // Guid.Empty and an unknown id both return false, and no rows are deleted.
        if (supplierId == Guid.Empty)
        {
            return false;
        }

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var record = await context.Suppliers
            .SingleOrDefaultAsync(supplier => supplier.SupplierId == supplierId, cancellationToken)
            .ConfigureAwait(false);
        if (record == null)
        {
            return false;
        }

        // Mappings reference the supplier by FK, so their rows go first.
        await context.SupplierMaterials.Where(mapping => mapping.SupplierId == supplierId)
            .ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);

        // The mapping rows have already been deleted through ExecuteDeleteAsync; the supplier row
        // is removed only when SaveChangesAsync runs.
        context.Suppliers.Remove(record);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SupplierDefinition>> ListAsync(
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The query orders by name, so the array comes back sorted as the database compares names.
        // An empty table yields an empty array.
        var records = await context.Suppliers.AsNoTracking()
            .OrderBy(supplier => supplier.SupplierName)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        return records.Select(ToDomain).ToArray();
    }

    /// <summary>
    /// A new row takes its id and name from the domain object; Apply then writes the name again
    /// along with the contact fields.
    /// </summary>
    private static SupplierRecord ToRecord(SupplierDefinition supplier)
    {
        var record = new SupplierRecord
        {
            SupplierId = supplier.SupplierId,
            SupplierName = supplier.SupplierName
        };
        Apply(record, supplier);
        return record;
    }

    /// <summary>
    /// Website, address and phone are overwritten exactly as given, so passing null on an update
    /// clears the stored value.
    /// </summary>
    private static void Apply(SupplierRecord record, SupplierDefinition supplier)
    {
        record.SupplierName = supplier.SupplierName;
        record.Website = supplier.Website;
        record.Address = supplier.Address;
        record.Phone = supplier.Phone;
    }

    /// <summary>
    /// The constructor arguments are positional and must stay in SupplierDefinition's order.
    /// </summary>
    private static SupplierDefinition ToDomain(SupplierRecord record) =>
        new(record.SupplierId, record.SupplierName, record.Website, record.Address, record.Phone);
}
