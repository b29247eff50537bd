/*
 * Defines a schema migration whose Up builds five tables for master materials, suppliers, supplier
 * offers, assemblies and assembly components, then indexes them, and whose Down drops those tables
 * again. The TEXT, REAL and INTEGER column types and the NOCASE collation follow SQLite, so Guid
 * keys and DateTimeOffset values are stored as text. Tables refer to one another only through Guid
 * columns that hold another table's key, and the indexes below support lookups along those
 * columns. Down removes every stored row along with the tables.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace TordaVel.Persistence.Migrations;

/// <summary>
/// These attributes bind the migration to the TordaVelDbContext model and give it the identifier
/// EF Core uses to order migrations and to record, in its history table, that this one has been
/// applied.
/// </summary>
[DbContext(typeof(TordaVelDbContext))]
[Migration("202607100001_NormalizedMaterialCatalog")]
public sealed class NormalizedMaterialCatalog : Migration
{
    /// <summary>
    /// All tables are created before any index, because each CreateIndex call names a table that
    /// must already exist.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Most text columns use NOCASE, so comparisons, sorting and unique indexes on them ignore
        // letter case, but SQLite folds only ASCII letters this way. Measurement and rating
        // columns are nullable, so an unknown value stays null instead of becoming zero, while
        // WasteFactor is required on every row.
        migrationBuilder.CreateTable(
            name: "MasterMaterials",
            columns: table => new
            {
                MaterialId = table.Column<Guid>(type: "TEXT", nullable: false),
                MaterialNumber = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false, collation: "NOCASE"),
                Category = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false, collation: "NOCASE"),
                SubCategory = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false, collation: "NOCASE"),
                Name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false, collation: "NOCASE"),
                Description = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: false, collation: "NOCASE"),
                MaterialType = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false, collation: "NOCASE"),
                Unit = table.Column<int>(type: "INTEGER", nullable: false),
                CoverageQuantity = table.Column<double>(type: "REAL", nullable: true),
                CoverageUnit = table.Column<int>(type: "INTEGER", nullable: true),
                DensityKgPerCubicMeter = table.Column<double>(type: "REAL", nullable: true),
                WeightKgPerUnit = table.Column<double>(type: "REAL", nullable: true),
                WasteFactor = table.Column<double>(type: "REAL", nullable: false),
                RValue = table.Column<double>(type: "REAL", nullable: true),
                FireRating = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true, collation: "NOCASE"),
                IndoorOutdoor = table.Column<int>(type: "INTEGER", nullable: false),
                MoistureResistance = table.Column<int>(type: "INTEGER", nullable: false),
                Color = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true, collation: "NOCASE"),
                Finish = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true, collation: "NOCASE"),
                LengthMeters = table.Column<double>(type: "REAL", nullable: true),
                WidthMeters = table.Column<double>(type: "REAL", nullable: true),
                HeightMeters = table.Column<double>(type: "REAL", nullable: true),
                ThicknessMeters = table.Column<double>(type: "REAL", nullable: true),
                DiameterMeters = table.Column<double>(type: "REAL", nullable: true),
                PressureRating = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true, collation: "NOCASE"),
                Schedule = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true, collation: "NOCASE"),
                Voltage = table.Column<double>(type: "REAL", nullable: true),
                Amperage = table.Column<double>(type: "REAL", nullable: true),
                Btu = table.Column<double>(type: "REAL", nullable: true),
                FlowRate = table.Column<double>(type: "REAL", nullable: true),
                InstallationMethod = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true, collation: "NOCASE"),
                Manufacturer = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true, collation: "NOCASE"),
                Model = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true, collation: "NOCASE"),
                Upc = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true, collation: "NOCASE"),
                Notes = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: true)
            },
            constraints: table =>
            {
                // MaterialId is the value that SupplierMaterials.MasterMaterialId and
                // MaterialAssemblyComponents.MasterMaterialId hold.
                table.PrimaryKey("PK_MasterMaterials", material => material.MaterialId);
            });

        // Website, Address and Phone have no NOCASE collation, so they compare with SQLite's
        // default case-sensitive binary order.
        migrationBuilder.CreateTable(
            name: "Suppliers",
            columns: table => new
            {
                SupplierId = table.Column<Guid>(type: "TEXT", nullable: false),
                SupplierName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false, collation: "NOCASE"),
                Website = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: true),
                Address = table.Column<string>(type: "TEXT", maxLength: 512, nullable: true),
                Phone = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Suppliers", supplier => supplier.SupplierId);
            });

        // Each row is one supplier's offer for one master material. UnitPriceMicros is a 64-bit
        // integer column, so prices are kept as exact whole numbers rather than floating values.
        migrationBuilder.CreateTable(
            name: "SupplierMaterials",
            columns: table => new
            {
                SupplierMaterialId = table.Column<Guid>(type: "TEXT", nullable: false),
                SupplierId = table.Column<Guid>(type: "TEXT", nullable: false),
                MasterMaterialId = table.Column<Guid>(type: "TEXT", nullable: false),
                SupplierSku = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false, collation: "NOCASE"),
                SupplierDescription = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: false, collation: "NOCASE"),
                PackageQuantity = table.Column<double>(type: "REAL", nullable: false),
                PackageUnit = table.Column<int>(type: "INTEGER", nullable: false),
                UnitPriceMicros = table.Column<long>(type: "INTEGER", nullable: false),
                LastUpdated = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                Availability = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true, collation: "NOCASE"),
                SupplierUrl = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_SupplierMaterials", material => material.SupplierMaterialId);
            });

        migrationBuilder.CreateTable(
            name: "MaterialAssemblies",
            columns: table => new
            {
                AssemblyId = table.Column<Guid>(type: "TEXT", nullable: false),
                AssemblyName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false, collation: "NOCASE"),
                Category = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false, collation: "NOCASE"),
                Description = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_MaterialAssemblies", assembly => assembly.AssemblyId);
            });

        // Each row links one assembly to one master material and carries that component's own
        // QuantityFormula text and WasteFactor.
        migrationBuilder.CreateTable(
            name: "MaterialAssemblyComponents",
            columns: table => new
            {
                AssemblyId = table.Column<Guid>(type: "TEXT", nullable: false),
                MasterMaterialId = table.Column<Guid>(type: "TEXT", nullable: false),
                QuantityFormula = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                WasteFactor = table.Column<double>(type: "REAL", nullable: false)
            },
            constraints: table =>
            {
                // The composite key allows a material only once per assembly. A second row with
                // the same AssemblyId and MasterMaterialId fails to insert, so changing a quantity
                // means updating the existing row.
                table.PrimaryKey("PK_MaterialAssemblyComponents", component => new
                {
                    component.AssemblyId,
                    component.MasterMaterialId
                });
            });

        // Because MaterialNumber uses NOCASE, this unique index rejects "ab-100" when "AB-100"
        // already exists.
        migrationBuilder.CreateIndex(
            name: "IX_MasterMaterials_MaterialNumber",
            table: "MasterMaterials",
            column: "MaterialNumber",
            unique: true);

        // Non-unique. It serves filters on Category alone or on Category with SubCategory, but not
        // on SubCategory alone, because SQLite uses a composite index starting from its leading
        // column.
        migrationBuilder.CreateIndex(
            name: "IX_MasterMaterials_Category_SubCategory",
            table: "MasterMaterials",
            columns: new[] { "Category", "SubCategory" });

        // Supplier names collide regardless of ASCII case, so "Acme" and "ACME" cannot both be
        // stored.
        migrationBuilder.CreateIndex(
            name: "IX_Suppliers_SupplierName",
            table: "Suppliers",
            column: "SupplierName",
            unique: true);

        // A SKU is unique only within one supplier: two suppliers may both list SKU "X1", but one
        // supplier cannot list it twice. Lookups by SupplierId alone can also use this index.
        migrationBuilder.CreateIndex(
            name: "IX_SupplierMaterials_SupplierId_SupplierSku",
            table: "SupplierMaterials",
            columns: new[] { "SupplierId", "SupplierSku" },
            unique: true);

        // Finds all supplier offers for one master material. No other index on this table includes
        // MasterMaterialId.
        migrationBuilder.CreateIndex(
            name: "IX_SupplierMaterials_MasterMaterialId",
            table: "SupplierMaterials",
            column: "MasterMaterialId");

        // Assembly names are unique without regard to ASCII case.
        migrationBuilder.CreateIndex(
            name: "IX_MaterialAssemblies_AssemblyName",
            table: "MaterialAssemblies",
            column: "AssemblyName",
            unique: true);

        // The primary key leads with AssemblyId, so finding the assemblies that use a given
        // material would scan the table without this separate index.
        migrationBuilder.CreateIndex(
            name: "IX_MaterialAssemblyComponents_MasterMaterialId",
            table: "MaterialAssemblyComponents",
            column: "MasterMaterialId");
    }

    /// <summary>
    /// Drops the tables in the reverse of their creation order. Dropping a table also removes its
    /// indexes, so none are dropped separately, and all catalog data in these tables is lost.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable("MaterialAssemblyComponents");
        migrationBuilder.DropTable("MaterialAssemblies");
        migrationBuilder.DropTable("SupplierMaterials");
        migrationBuilder.DropTable("Suppliers");
        migrationBuilder.DropTable("MasterMaterials");
    }
}
