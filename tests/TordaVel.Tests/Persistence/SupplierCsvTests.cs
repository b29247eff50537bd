/*
 * Tests the supplier CSV serializer and the supplier import service. Products are read from CSV as
 * an async stream, with units and package quantities converted to metric, and bad rows are
 * reported by row number. Importing hands that stream to ImportAsync, which maps the row matching
 * a stored master material and lists the unmatched row for review. Mappings are also written back
 * out as CSV.
 */
using System.Text;
using TordaVel.Materials;

namespace TordaVel.Tests.Persistence;

public sealed class SupplierCsvTests
{
    /// <summary>
    /// Encoding.UTF8.GetBytes adds no byte-order mark, so the stream starts directly with the
    /// header.
    /// </summary>
    private static MemoryStream Csv(string text) => new(Encoding.UTF8.GetBytes(text));

    [Fact]
    public async Task SupplierProductCsvIsImportedAgainstMasterMaterials()
    {
        using var host = await PersistenceTestHost.InitializedAsync();
        var master = new MasterMaterialDefinition(Guid.NewGuid(), "SHT-OSB", "SHT", "Sheathing", "OSB", "OSB sheathing", "Panel", MaterialUnit.SquareMeter);
        await host.Get<IMasterMaterialRepository>().AddAsync(master);
        var supplier = new SupplierDefinition(Guid.NewGuid(), "Oak Supply");
        using var input = Csv(
            "SupplierSku,SupplierDescription,Manufacturer,CategoryCode,CategoryName,Unit,UnitPrice,PackageQuantity,CoverageUnit\n" +
            "SHT-OSB,OSB sheathing,Acme,SHT,Sheathing,sq ft,24.50,\"Box of 12, covers 32 sq ft\",\n" +
            "X-99,Mystery widget,Acme,GEN,General,each,3,,\n");

        var result = await host.Get<ISupplierMaterialImportService>().ImportAsync(new SupplierMaterialImportRequest(
            supplier, host.Get<ISupplierMaterialCsvSerializer>().ReadSupplierProductsAsync(input)));

        // Only the "SHT-OSB" row is mapped; "X-99" matches no master material and comes back as a
        // review item.
        Assert.Equal(1, result.Mapped);
        Assert.Equal("X-99", Assert.Single(result.ReviewItems).SupplierSku);
        var mapping = Assert.Single(await host.Get<ISupplierMaterialMappingRepository>().ListByMasterMaterialAsync(master.MaterialId));
        // Compared to 9 decimal places, since the foot-to-metre conversion is floating point.
        Assert.Equal(32 * 0.09290304, mapping.PackageQuantity, 9);
        Assert.Equal(24.50m, mapping.UnitPrice);
    }

    /// <summary>
    /// Cases trace to: "each" with no quantity gives 1; "Bundle of 10 x 8 ft" gives 8 ft = 2.4384 m
    /// as a Package; 50 lb = 22.68 kg; 2 yd³ = 1.529 m³; 100 sq ft = 9.290 m².
    /// </summary>
    [Theory]
    [InlineData("each", "", "", MaterialUnit.Each, 1.0)]
    [InlineData("Bundle", "ft", "Bundle of 10 x 8 ft", MaterialUnit.Package, 8 * 0.3048)]
    [InlineData("lbs", "lb", "50", MaterialUnit.Kilogram, 50 * 0.45359237)]
    [InlineData("yd3", "cubic yards", "2", MaterialUnit.CubicMeter, 2 * 0.764554857984)]
    [InlineData("sq ft", "", "100", MaterialUnit.SquareMeter, 100 * 0.09290304)]
    public async Task SupplierProductUnitsAndQuantitiesAreConvertedToMetric(
        string unit, string coverageUnit, string packageQuantity, MaterialUnit expectedUnit, double expectedQuantity)
    {
        // The header leaves out the manufacturer and category columns, so those columns are
        // optional.
        using var input = Csv($"SupplierSku,SupplierDescription,Unit,UnitPrice,PackageQuantity,CoverageUnit\nA-1,Item,{unit},1,{packageQuantity},{coverageUnit}\n");

        var material = Assert.Single(await new TordaVel.Persistence.Materials.CsvSupplierMaterialSerializer().ReadSupplierProductsAsync(input).ToListAsync());

        Assert.Equal(expectedUnit, material.Unit);
        Assert.Equal(expectedQuantity, material.Coverage!.Quantity, 9);
    }

    [Fact]
    public async Task UnsupportedUnitIsReportedWithItsRow()
    {
        // Row numbers count the header as row 1, so the "furlong" line is row 3.
        using var input = Csv("SupplierSku,SupplierDescription,Unit,UnitPrice\nA-1,Item,each,1\nA-2,Item,furlong,1\n");

        // The exception is awaited through ToListAsync, which enumerates the rows.
        var error = await Assert.ThrowsAsync<InvalidDataException>(async () =>
            await new TordaVel.Persistence.Materials.CsvSupplierMaterialSerializer().ReadSupplierProductsAsync(input).ToListAsync());

        Assert.Contains("row 3", error.Message);
        Assert.Contains("furlong", error.Message);
    }

    [Fact]
    public async Task SupplierMappingsAreExportedAsCsv()
    {
        // The description contains a comma, so the writer must quote it.
        var mapping = new SupplierMaterialMapping(
            Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "X1", "OSB, 7/16", 2.5, MaterialUnit.SquareMeter, 12.5m,
            new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero));
        using var output = new MemoryStream();

        await new TordaVel.Persistence.Materials.CsvSupplierMaterialSerializer().WriteSupplierMappingsAsync(
            output, new[] { new SupplierMaterialMappingExport("Oak Supply", "SHT-OSB", "OSB", mapping) }.ToAsyncEnumerable());

        // The output uses CRLF line endings; RemoveEmptyEntries drops the empty piece after the
        // final line break.
        var lines = Encoding.UTF8.GetString(output.ToArray()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("SupplierName,SupplierId,MasterMaterialId,MaterialNumber,MaterialName,SupplierSku,SupplierDescription,PackageQuantity,PackageUnit,UnitPrice,LastUpdated,Availability,SupplierUrl", lines[0]);
        // The unit is written as its enum name and the numbers use "." as decimal separator;
        // StartsWith leaves out the timestamp and the columns after it.
        Assert.StartsWith($"Oak Supply,{mapping.SupplierId},{mapping.MasterMaterialId},SHT-OSB,OSB,X1,\"OSB, 7/16\",2.5,SquareMeter,12.5,", lines[1]);
        Assert.Equal(2, lines.Length);
    }
}
