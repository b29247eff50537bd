/*
 * Defines the schema migration that follows NormalizedMaterialCatalog: Up builds the Projects table
 * that TordaVelDbContext maps for saved projects, and Down drops it again. The column types follow
 * SQLite as in the first migration, so the Guid key and both DateTimeOffset values are stored as
 * text.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace TordaVel.Persistence.Migrations;

[DbContext(typeof(TordaVelDbContext))]
[Migration("202607100002_ProjectsTable")]
public sealed class ProjectsTable : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "Projects",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                ModifiedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Projects", project => project.Id);
            });
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable("Projects");
    }
}
