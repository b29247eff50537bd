/*
 * Maps the saved-project and materials-catalogue tables for Entity Framework Core and reads and
 * writes application settings as indented JSON. The context exposes one set per record type, and
 * its model-building method fixes each table's name, key, unique and lookup indexes, length limits
 * and the NOCASE collation on most text columns. The settings store takes its file locations from
 * the injected ApplicationPaths and keeps no other state. Loading returns defaults when the file
 * is absent. Saving writes a sibling temporary file, flushes it and then moves it over the real
 * file, removing any leftover temporary file on the way out.
 */
using System.IO;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TordaVel.Core.Configuration;
using TordaVel.Persistence.Materials;

namespace TordaVel.Persistence;

public sealed class TordaVelDbContext : DbContext
{
    public TordaVelDbContext(DbContextOptions<TordaVelDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Each set property calls Set&lt;T&gt;() on every access instead of holding a field, so all
    /// sets come from this context's model.
    /// </summary>
    public DbSet<ProjectRecord> Projects =>
        Set<ProjectRecord>();

    public DbSet<MasterMaterialRecord> MasterMaterials =>
        Set<MasterMaterialRecord>();

    public DbSet<SupplierRecord> Suppliers =>
        Set<SupplierRecord>();

    public DbSet<SupplierMaterialRecord> SupplierMaterials =>
        Set<SupplierMaterialRecord>();

    public DbSet<MaterialAssemblyRecord> MaterialAssemblies =>
        Set<MaterialAssemblyRecord>();

    public DbSet<MaterialAssemblyComponentRecord> MaterialAssemblyComponents =>
        Set<MaterialAssemblyComponentRecord>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ProjectRecord>(entity =>
        {
            entity.ToTable("Projects");
            entity.HasKey(project => project.Id);

            entity.Property(project => project.Name)
                .HasMaxLength(256)
                .IsRequired();

            entity.Property(project => project.CreatedAt)
                .IsRequired();

            entity.Property(project => project.ModifiedAt)
                .IsRequired();
        });

        // Master materials use MaterialId as the key, and MaterialNumber is a separate identifier
        // that the unique index below enforces.
        modelBuilder.Entity<MasterMaterialRecord>(entity =>
        {
            entity.ToTable("MasterMaterials");
            entity.HasKey(material => material.MaterialId);

            // With MaterialNumber under NOCASE, the unique index treats numbers that differ only
            // in letter case as duplicates, so inserting "ab-1" after "AB-1" fails.
            entity.HasIndex(material => material.MaterialNumber)
                .IsUnique();
            // The composite index leads with Category, so it serves lookups by Category alone or
            // by Category and SubCategory together, but not by SubCategory alone.
            entity.HasIndex(material => new
            {
                material.Category,
                material.SubCategory
            });

            entity.Property(material => material.MaterialNumber)
                .UseCollation("NOCASE")
                .HasMaxLength(128)
                .IsRequired();
            entity.Property(material => material.Category)
                .UseCollation("NOCASE")
                .HasMaxLength(128)
                .IsRequired();
            entity.Property(material => material.SubCategory)
                .UseCollation("NOCASE")
                .HasMaxLength(128)
                .IsRequired();
            entity.Property(material => material.Name)
                .UseCollation("NOCASE")
                .HasMaxLength(256)
                .IsRequired();
            entity.Property(material => material.Description)
                .UseCollation("NOCASE")
                .HasMaxLength(1024)
                .IsRequired();
            entity.Property(material => material.MaterialType)
                .UseCollation("NOCASE")
                .HasMaxLength(128)
                .IsRequired();
            // The columns from here on have no IsRequired call, so whether they accept null
            // follows the property types.
            entity.Property(material => material.FireRating)
                .UseCollation("NOCASE")
                .HasMaxLength(128);
            entity.Property(material => material.Color)
                .UseCollation("NOCASE")
                .HasMaxLength(128);
            entity.Property(material => material.Finish)
                .UseCollation("NOCASE")
                .HasMaxLength(128);
            entity.Property(material => material.PressureRating)
                .UseCollation("NOCASE")
                .HasMaxLength(128);
            entity.Property(material => material.Schedule)
                .UseCollation("NOCASE")
                .HasMaxLength(128);
            entity.Property(material => material.InstallationMethod)
                .UseCollation("NOCASE")
                .HasMaxLength(256);
            entity.Property(material => material.Manufacturer)
                .UseCollation("NOCASE")
                .HasMaxLength(256);
            entity.Property(material => material.Model)
                .UseCollation("NOCASE")
                .HasMaxLength(256);
            entity.Property(material => material.Upc)
                .UseCollation("NOCASE")
                .HasMaxLength(128);
            // Notes is the only master-material text column without NOCASE, so it compares under
            // the column's default collation.
            entity.Property(material => material.Notes)
                .HasMaxLength(2048);
        });

        modelBuilder.Entity<SupplierRecord>(entity =>
        {
            entity.ToTable("Suppliers");
            entity.HasKey(supplier => supplier.SupplierId);
            // Supplier names are unique without regard to letter case because of the NOCASE
            // collation on the next property.
            entity.HasIndex(supplier => supplier.SupplierName)
                .IsUnique();

            entity.Property(supplier => supplier.SupplierName)
                .UseCollation("NOCASE")
                .HasMaxLength(256)
                .IsRequired();
            // Website, Address and Phone have no collation, only length limits.
            entity.Property(supplier => supplier.Website)
                .HasMaxLength(2048);
            entity.Property(supplier => supplier.Address)
                .HasMaxLength(512);
            entity.Property(supplier => supplier.Phone)
                .HasMaxLength(64);
        });

        modelBuilder.Entity<SupplierMaterialRecord>(entity =>
        {
            entity.ToTable("SupplierMaterials");
            entity.HasKey(material => material.SupplierMaterialId);

            // The unique pair allows the same SKU under different suppliers but only once per
            // supplier. Because SupplierSku is NOCASE, "x1" and "X1" from supplier 7 collide.
            entity.HasIndex(material => new
            {
                material.SupplierId,
                material.SupplierSku
            }).IsUnique();
            // This index supports finding every supplier offering that points at one master
            // material.
            entity.HasIndex(material => material.MasterMaterialId);

            entity.Property(material => material.SupplierSku)
                .UseCollation("NOCASE")
                .HasMaxLength(128)
                .IsRequired();
            entity.Property(material => material.SupplierDescription)
                .UseCollation("NOCASE")
                .HasMaxLength(1024)
                .IsRequired();
            entity.Property(material => material.Availability)
                .UseCollation("NOCASE")
                .HasMaxLength(128);
            entity.Property(material => material.SupplierUrl)
                .HasMaxLength(2048);
        });

        modelBuilder.Entity<MaterialAssemblyRecord>(entity =>
        {
            entity.ToTable("MaterialAssemblies");
            entity.HasKey(assembly => assembly.AssemblyId);
            // Assembly names must be unique, ignoring letter case.
            entity.HasIndex(assembly => assembly.AssemblyName)
                .IsUnique();

            entity.Property(assembly => assembly.AssemblyName)
                .UseCollation("NOCASE")
                .HasMaxLength(256)
                .IsRequired();
            entity.Property(assembly => assembly.Category)
                .UseCollation("NOCASE")
                .HasMaxLength(128)
                .IsRequired();
            entity.Property(assembly => assembly.Description)
                .HasMaxLength(1024)
                .IsRequired();
        });

        modelBuilder.Entity<MaterialAssemblyComponentRecord>(entity =>
        {
            entity.ToTable("MaterialAssemblyComponents");
            // The composite key lets a master material appear at most once in an assembly, so each
            // pair has exactly one quantity formula. Adding material 5 to assembly 2 twice is a
            // key conflict.
            entity.HasKey(component => new
            {
                component.AssemblyId,
                component.MasterMaterialId
            });
            // The key starts with AssemblyId, so this separate index is what serves lookups of the
            // assemblies that use a given material.
            entity.HasIndex(component => component.MasterMaterialId);

            // The formula is stored as required text up to 512 characters and is not evaluated by
            // this model.
            entity.Property(component => component.QuantityFormula)
                .HasMaxLength(512)
                .IsRequired();
        });
    }
}

/// <summary>
/// Id and CreatedAt are init-only and stay fixed once set, while Name and ModifiedAt can change
/// after creation.
/// </summary>
public sealed class ProjectRecord
{
    public Guid Id { get; init; }
    public required string Name { get; set; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset ModifiedAt { get; set; }
}

public sealed class JsonSettingsStore : ISettingsStore
{
    /// <summary>
    /// A single static options instance is reused so the serializer can cache type metadata between
    /// calls. The General defaults match property names case-sensitively and apply no naming
    /// policy.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions =
        new(JsonSerializerDefaults.General)
        {
            WriteIndented = true
        };

    private ApplicationPaths Paths { get; }

    public JsonSettingsStore(ApplicationPaths paths)
    {
        Paths = paths;
    }

    public async Task<AppSettings> LoadAsync(
        CancellationToken cancellationToken = default)
    {
        // A missing file yields a fresh AppSettings, and nothing is written to disk.
        if (!File.Exists(Paths.SettingsPath))
        {
            return new AppSettings();
        }

        // FileShare.Read lets other readers open the file during the load but blocks writers.
        await using var stream = new FileStream(
            Paths.SettingsPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 4096,
            FileOptions.Asynchronous);

        // A file whose content is the JSON literal null deserializes to null and is reported as
        // InvalidDataException. Malformed JSON throws from the deserializer itself.
        return await JsonSerializer
                   .DeserializeAsync<AppSettings>(
                       stream,
                       SerializerOptions,
                       cancellationToken)
                   .ConfigureAwait(false)
            ?? throw new InvalidDataException(
                "The settings file does not contain a valid settings document.");
    }

    public async Task SaveAsync(
        AppSettings settings,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(Paths.RootDirectory);
        // The temporary file sits next to the target, so a path ending in settings.json gets
        // settings.json.tmp, and the later move stays inside one folder.
        var temporaryPath = Paths.SettingsPath + ".tmp";

        try
        {
            // FileMode.Create truncates any stale temporary file left by an earlier run, and
            // FileShare.None keeps others out while it is written.
            await using (var stream = new FileStream(
                             temporaryPath,
                             FileMode.Create,
                             FileAccess.Write,
                             FileShare.None,
                             bufferSize: 4096,
                             FileOptions.Asynchronous))
            {
                await JsonSerializer
                    .SerializeAsync(stream, settings, SerializerOptions, cancellationToken)
                    .ConfigureAwait(false);
                // The flush makes sure all buffered bytes reach the file before disposal closes it
                // and the move runs.
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // The move runs only after the stream is closed. If serialization fails or is
            // cancelled, this line is skipped and the existing settings file is left untouched.
            File.Move(temporaryPath, Paths.SettingsPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary path no longer exists, so this delete only
            // takes effect when an earlier step threw.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
