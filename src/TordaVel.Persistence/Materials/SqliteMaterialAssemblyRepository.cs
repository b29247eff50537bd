using TordaVel.Materials;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace TordaVel.Persistence.Materials;

public sealed class SqliteMaterialAssemblyRepository : IMaterialAssemblyRepository
{
    private readonly IDbContextFactory<TordaVelDbContext> contextFactory;

    public SqliteMaterialAssemblyRepository(IDbContextFactory<TordaVelDbContext> contextFactory)
    {
        this.contextFactory = contextFactory;
    }

    public async Task<MaterialAssemblyDefinition?> FindAsync(Guid assemblyId, CancellationToken cancellationToken = default)
    {
        // An empty id is answered with null without opening a database context.
        if (assemblyId == Guid.Empty) return null;
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // SingleOrDefaultAsync returns null when no row has the id and throws if more than one
        // does.
        var record = await context.MaterialAssemblies.AsNoTracking()
            .SingleOrDefaultAsync(assembly => assembly.AssemblyId == assemblyId, cancellationToken).ConfigureAwait(false);
        return record is null ? null : ToDomain(record);
    }

    public async Task UpsertAsync(
        MaterialAssemblyDefinition assembly,
        IReadOnlyList<MaterialAssemblyComponent> components,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        ArgumentNullException.ThrowIfNull(components);
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Matches an existing row by id or by name, so saving under an existing name updates that
        // row; if one row has the id and another has the name, SingleOrDefaultAsync throws.
        var existing = await context.MaterialAssemblies.SingleOrDefaultAsync(
            candidate => candidate.AssemblyId == assembly.AssemblyId || candidate.AssemblyName == assembly.AssemblyName,
            cancellationToken).ConfigureAwait(false);
        // A matched row is tracked by this context, so the edits Apply makes to it are written by
        // SaveChangesAsync.
        if (existing is null) context.MaterialAssemblies.Add(ToRecord(assembly));
        else Apply(existing, assembly);
        var storedAssemblyId = existing?.AssemblyId ?? assembly.AssemblyId;
        // ExecuteDeleteAsync runs against the database at once, before SaveChangesAsync, removing
        // every component stored under the stored assembly id; an empty components list
        // therefore leaves the assembly with none.
        await context.MaterialAssemblyComponents.Where(component => component.AssemblyId == storedAssemblyId)
            .ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
        context.MaterialAssemblyComponents.AddRange(components.Select(component => ToRecord(component, storedAssemblyId)));
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<MaterialAssemblyDefinition>> SearchAsync(
        string? query = null,
        CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var items = context.MaterialAssemblies.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(query))
        {
            // Escapes the LIKE wildcards so they match literally, using the backslash escape
            // character passed below: the query " 50% " becomes %50\%% and matches any name,
            // category or description containing 50%.
            var pattern =
                "%" + query.Trim().Replace("\\", "\\\\", StringComparison.Ordinal).Replace("%", "\\%", StringComparison.Ordinal).Replace("_", "\\_", StringComparison.Ordinal) + "%";
            items = items.Where(assembly =>
                EF.Functions.Like(assembly.AssemblyName, pattern, "\\") ||
                EF.Functions.Like(assembly.Category, pattern, "\\") ||
                EF.Functions.Like(assembly.Description, pattern, "\\"));
        }
        // Results are capped at 1000 rows, ordered by category and then name; with no query, every
        // assembly up to that cap is returned.
        var records = await items.OrderBy(assembly => assembly.Category).ThenBy(assembly => assembly.AssemblyName)
            .Take(1000).ToListAsync(cancellationToken).ConfigureAwait(false);
        return records.Select(ToDomain).ToArray();
    }

    public async Task<IReadOnlyList<MaterialAssemblyComponent>> ListComponentsAsync(
        Guid assemblyId,
        CancellationToken cancellationToken = default)
    {
        // An empty id yields an empty list without opening a context.
        if (assemblyId == Guid.Empty) return [];
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var records = await context.MaterialAssemblyComponents.AsNoTracking()
            .Where(component => component.AssemblyId == assemblyId)
            .OrderBy(component => component.MasterMaterialId)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        return records.Select(ToDomain).ToArray();
    }

    private static MaterialAssemblyRecord ToRecord(MaterialAssemblyDefinition assembly)
    {
        var record = new MaterialAssemblyRecord
        {
            AssemblyId = assembly.AssemblyId,
            AssemblyName = assembly.AssemblyName,
            Category = assembly.Category,
            Description = assembly.Description
        };
        Apply(record, assembly);
        return record;
    }

    /// <summary>
    /// Copies only name, category and description; the record's id is never changed here.
    /// </summary>
    private static void Apply(MaterialAssemblyRecord record, MaterialAssemblyDefinition assembly)
    {
        record.AssemblyName = assembly.AssemblyName;
        record.Category = assembly.Category;
        record.Description = assembly.Description;
    }

    private static MaterialAssemblyComponentRecord ToRecord(MaterialAssemblyComponent component, Guid assemblyId) => new()
    {
        AssemblyId = assemblyId,
        MasterMaterialId = component.MasterMaterialId,
        QuantityFormula = component.QuantityFormula,
        WasteFactor = component.WasteFactor
    };

    private static MaterialAssemblyDefinition ToDomain(MaterialAssemblyRecord record) => new(
        record.AssemblyId,
        record.AssemblyName,
        record.Category,
        record.Description);

    private static MaterialAssemblyComponent ToDomain(MaterialAssemblyComponentRecord record) => new(
        record.AssemblyId,
        record.MasterMaterialId,
        record.QuantityFormula,
        record.WasteFactor);
}
