/*
 * Brings the SQLite database to the current schema at start-up by applying the migrations in
 * Migrations/, which create the material catalog tables and the Projects table. A database that
 * has them already is left as it is.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace TordaVel.Persistence;

public sealed class DatabaseInitializer
{
    private readonly DbContextOptions<TordaVelDbContext> options;

    public DatabaseInitializer(DbContextOptions<TordaVelDbContext> options)
    {
        this.options = options;
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // The migrations come without a model snapshot, so EF Core would report the whole model as
        // pending changes and refuse to migrate; the migrations do create every mapped table.
        var migrationOptions = new DbContextOptionsBuilder<TordaVelDbContext>(options)
            .ConfigureWarnings(warnings => warnings.Ignore(RelationalEventId.PendingModelChangesWarning))
            .Options;
        await using var context = new TordaVelDbContext(migrationOptions);
        await context.Database.MigrateAsync(cancellationToken).ConfigureAwait(false);
    }
}
