/*
 * Covers the estimating chain from building elements to priced reports. Quantity takeoff yields
 * lines per category, which resolvers tie to catalog materials and pricing engines price, either
 * from the catalog or through supplier mappings. EstimateService and BimEstimatePipeline wrap
 * these steps into one report. Level cost breakdowns, cut-list optimization and geometry
 * measurement work from the same takeoff and estimate data. Two in-memory fakes stand in for the
 * master-material and supplier-mapping repositories.
 */
using TordaVel.BuildingModel;
using TordaVel.Estimating;
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.Tests.Estimating;

public sealed class EstimatingJobTests
{
    /// <summary>
    /// Both walls share one assembly and meet at (4,0), 4 m and 3 m long. Because the assembly is
    /// shared, takeoff can merge their lines into one per category.
    /// </summary>
    private static Wall[] TwoWalls()
    {
        var assembly = TestModel.WallAssembly();
        return
        [
            TestModel.CreateWall(new Point2D(0, 0), new Point2D(4, 0), assembly),
            TestModel.CreateWall(new Point2D(4, 0), new Point2D(4, 3), assembly)
        ];
    }

    [Fact]
    public void QuantityTakeoffWithCatalogResolverPricesLinesFromTheCatalog()
    {
        var walls = TwoWalls();
        var catalog = new[] { TestModel.Material("STUD", MaterialUnit.LinearMeter, 3m) };

        // The catalog holds only a stud priced at 3 per linear meter. The studs line resolves to
        // it, and its two sources show that both walls were merged into that one line.
        var takeoff = MaterialCatalogTakeoffResolver.Resolve(new QuantityTakeoffService().Generate(walls), catalog);

        var studs = Assert.Single(takeoff.Sections, section => section.Category == QuantityTakeoffCategory.Studs).Lines.Single();
        Assert.Equal(MeasurementUnit.LinearMeter, studs.Unit);
        Assert.Equal(3m, studs.UnitCost);
        Assert.Equal(2, studs.Sources.Count);
        Assert.Equal(catalog[0].Id, studs.MaterialId);
    }

    [Fact]
    public void CustomPropertyQuantityUsesProfilePrefixAndWaste()
    {
        var wall = TestModel.CreateWall(new Point2D(0, 0), new Point2D(4, 0));
        // A custom property named Takeoff.Gravel.CubicMeter adds a gravel quantity of 2.5. Here
        // the waste comes out at 0.25, a tenth of the base. No unit cost is set because the
        // takeoff alone does no pricing.
        wall.SetCustomProperty(new CustomProperty("Takeoff.Gravel.CubicMeter", "2.5", PropertyDataType.Number, null, "test"), "test");

        var report = new QuantityTakeoffService().Generate([wall]);

        var gravel = Assert.Single(report.Lines, line => line.Category == QuantityTakeoffCategory.Gravel);
        Assert.Equal(2.5, gravel.BaseQuantity, 9);
        Assert.Equal(0.25, gravel.WasteQuantity, 9);
        Assert.Null(gravel.UnitCost);
    }

    [Fact]
    public void EstimateServiceWithPlainPricingEngineTotalsTradesAndProject()
    {
        var walls = TwoWalls();
        var catalog = walls[0].Materials;

        // The one-argument EstimateService prices with the walls' own materials under the
        // residential default scenario. The stud line gets trade Carpentry, labour 1.25 and
        // material 2.
        var report = new EstimateService(new QuantityTakeoffService())
            .Generate(new EstimateRequest(walls, [], catalog, PricingScenario.ResidentialDefault));

        var stud = Assert.Single(report.Lines, line => line.Category == QuantityTakeoffCategory.Studs);
        Assert.Equal("Carpentry", stud.Trade);
        Assert.Equal(1.25m, stud.LaborUnitCost);
        Assert.Equal(2m, stud.MaterialUnitCost);
        // The project total must equal a fresh EstimateTotals.Calculate over the report lines, and
        // the scenario puts the total above direct cost.
        Assert.Equal(EstimateTotals.Calculate(report.Lines, PricingScenario.ResidentialDefault), report.ProjectTotal);
        Assert.True(report.ProjectTotal.Total > report.ProjectTotal.DirectCost);
        Assert.Contains(report.TradeTotals, total => total.Trade == "Carpentry");
    }

    [Fact]
    public void DefaultScenarioPricesDrywallLaborByArea()
    {
        var drywall = TestModel.Material("GWB", MaterialUnit.SquareMeter, 4.8m, "DRYWALL");
        // A hand-built takeoff holds one 7 m² drywall line, so the price comes only from the
        // default scenario's area-based labour rate of 60.00.
        var takeoff = new QuantityTakeoffReport(DateTimeOffset.UtcNow, "USD",
        [
            new QuantityTakeoffSection(QuantityTakeoffCategory.Drywall,
            [
                new QuantityTakeoffLine(QuantityTakeoffCategory.Drywall, drywall.Id, "GWB", "Drywall", MeasurementUnit.SquareMeter, 7, 0, "USD", null, [])
            ])
        ]);

        var pricing = new PricingEngine().Price(takeoff, [drywall], PricingScenario.ResidentialDefault);

        Assert.Equal(60.00m, Assert.Single(pricing.Lines).LaborUnitCost);
    }

    [Fact]
    public void EstimateServiceWithSupplierPricingUsesCheapestCompatibleMapping()
    {
        var walls = TwoWalls();
        var catalog = walls[0].Materials;
        var studId = catalog.Single(material => material.Sku == "STUD").Id;
        var supplierId = Guid.NewGuid();
        // There are four stud mappings. One belongs to another supplier, and one is sold Each,
        // which doesn't match linear meters. Of the two that remain, the 10 m bundle at 12 works
        // out to 1.2 per meter and beats the 1.5 single metre, so the bundle's SKU is chosen.
        var mappings = new FakeMappings(
        [
            new SupplierMaterialMapping(Guid.NewGuid(), supplierId, studId, "SUP-STUD-10", "Stud bundle", 10, MaterialUnit.LinearMeter, 12m, DateTimeOffset.UtcNow),
            new SupplierMaterialMapping(Guid.NewGuid(), supplierId, studId, "SUP-STUD-EA", "Stud each", 1, MaterialUnit.Each, 0.5m, DateTimeOffset.UtcNow),
            new SupplierMaterialMapping(Guid.NewGuid(), Guid.NewGuid(), studId, "OTHER-STUD", "Other supplier", 1, MaterialUnit.LinearMeter, 0.1m, DateTimeOffset.UtcNow),
            new SupplierMaterialMapping(Guid.NewGuid(), supplierId, studId, "SUP-STUD-1", "Stud metre", 1, MaterialUnit.LinearMeter, 1.5m, DateTimeOffset.UtcNow)
        ]);
        var pricing = new NormalizedSupplierPricingEngine(new FakeMasterMaterials(studId), mappings);
        var scenario = new PricingScenario("Supplier", "USD", supplierId: supplierId);

        var report = new EstimateService(new QuantityTakeoffService(), new ExistingCatalogMaterialResolver(), pricing, new EstimateReportEngine())
            .Generate(new EstimateRequest(walls, [], catalog, scenario));

        var stud = Assert.Single(report.Lines, line => line.Category == QuantityTakeoffCategory.Studs);
        Assert.Equal("SUP-STUD-10", stud.MaterialSku);
        Assert.Equal(1.2m, stud.MaterialUnitCost);
        // The plate material has no record in the fake master repository, which knows only the
        // stud id, and its line is expected at 1.5.
        var plate = Assert.Single(report.Lines, line => line.Category == QuantityTakeoffCategory.Plates);
        Assert.Equal(1.5m, plate.MaterialUnitCost);
    }

    [Fact]
    public void SupplierPricingTakesABundleMappingForCountedLines()
    {
        var toilet = TordaVel.Tests.Drawing.DrawingTestModel.Toilet(new Point2D(1, 1));
        var catalog = toilet.Materials;
        var fixtureId = catalog.Single(material => material.Sku == "FIXTURE").Id;
        var supplierId = Guid.NewGuid();
        // The only mapping is a package of 2 fixtures at 200, so one counted fixture costs 200 / 2
        // = 100.
        var mappings = new FakeMappings(
        [
            new SupplierMaterialMapping(Guid.NewGuid(), supplierId, fixtureId, "SUP-FIX-2", "Fixture bundle", 2, MaterialUnit.Package, 200m, DateTimeOffset.UtcNow)
        ]);
        var pricing = new NormalizedSupplierPricingEngine(new FakeMasterMaterials(fixtureId), mappings);

        var report = new EstimateService(new QuantityTakeoffService(), new ExistingCatalogMaterialResolver(), pricing, new EstimateReportEngine())
            .Generate(new EstimateRequest([toilet], [], catalog, new PricingScenario("Supplier", "USD", supplierId: supplierId)));

        Assert.Equal(100m, Assert.Single(report.Lines, line => line.MaterialSku == "SUP-FIX-2").MaterialUnitCost);
    }

    [Fact]
    public void SupplierPricingKeepsEachTakeoffLinesOwnQuantity()
    {
        // Each wall has its own assembly, so the takeoff keeps a plates line per wall, and the
        // catalog resolver gives both lines the same catalog material.
        Wall[] walls = [TestModel.CreateWall(new Point2D(0, 0), new Point2D(6, 0)), TestModel.CreateWall(new Point2D(6, 0), new Point2D(6, 4))];
        var catalog = walls[0].Materials;
        // The fake repositories know no material and hold no mappings. The check is that pricing
        // still keeps each takeoff line's quantity, base plus waste, and doesn't merge or drop
        // lines that share a material.
        var pricing = new NormalizedSupplierPricingEngine(new FakeMasterMaterials(Guid.NewGuid()), new FakeMappings([]));

        var takeoff = new QuantityTakeoffService().Generate(walls);
        var report = new EstimateService(new QuantityTakeoffService(), new ExistingCatalogMaterialResolver(), pricing, new EstimateReportEngine())
            .Generate(new EstimateRequest(walls, [], catalog, new PricingScenario("No supplier", "USD")));

        var takeoffPlates = takeoff.Lines.Where(line => line.Category == QuantityTakeoffCategory.Plates).ToArray();
        Assert.Equal(2, takeoffPlates.Length);
        Assert.Equal(
            takeoffPlates.Sum(line => line.BaseQuantity + line.WasteQuantity),
            report.Lines.Where(line => line.Category == QuantityTakeoffCategory.Plates).Sum(line => line.Quantity),
            9);
    }

    [Fact]
    public void LevelCostBreakdownSplitsCostsByElementLevel()
    {
        var document = new BuildingModelDocument();
        var ground = new BuildingLevel(Guid.NewGuid(), "Ground", "G", 0, 0.0, 3.0, 2.7, 2.4, 0, BuildingLevelType.Standard);
        var upper = new BuildingLevel(Guid.NewGuid(), "Upper", "U", 1, 3.0, 3.0, 2.7, 2.4, 1, BuildingLevelType.Standard);
        document.AddLevel(ground);
        document.AddLevel(upper);
        var walls = TwoWalls();
        foreach (var wall in walls)
        {
            document.Add(wall);
        }

        // Each wall goes on its own level. The breakdown then lists Ground and Upper in level
        // order with one element each.
        document.AssignElementToLevel(walls[0].Id, ground.Id, "test");
        document.AssignElementToLevel(walls[1].Id, upper.Id, "test");
        var elements = document.Elements.ToArray();
        var catalog = walls[0].Materials;
        var takeoff = MaterialCatalogTakeoffResolver.Resolve(new QuantityTakeoffService().Generate(elements), catalog);
        var estimate = new EstimateService(new QuantityTakeoffService())
            .Generate(new EstimateRequest(elements, [], catalog, PricingScenario.ResidentialDefault));

        var breakdown = new LevelCostBreakdownService().Create(document.Levels, elements, takeoff, estimate);

        Assert.Equal(["Ground", "Upper"], breakdown.Estimates.Select(level => level.LevelName));
        Assert.All(breakdown.Estimates, level => Assert.Equal(1, level.ElementCount));
        // Per-level totals may differ from the project total by up to 0.05, which allows for
        // rounding the split.
        Assert.InRange(breakdown.Estimates.Sum(level => level.Total.Total) - estimate.ProjectTotal.Total, -0.05m, 0.05m);
        Assert.Contains(breakdown.Quantities, allocation => allocation.LevelName == "Upper" && allocation.Category == QuantityTakeoffCategory.Studs);
    }

    [Fact]
    public void CutListOptimizationPacksCutsOntoFewerBoards()
    {
        var source = new QuantityTakeoffSource(Guid.NewGuid(), "Wall", "Studs");
        var takeoff = new QuantityTakeoffReport(DateTimeOffset.UtcNow, "USD",
        [
            new QuantityTakeoffSection(QuantityTakeoffCategory.Studs,
            [
                new QuantityTakeoffLine(QuantityTakeoffCategory.Studs, null, "STUD", "Studs", MeasurementUnit.LinearMeter, 3.3, 0, "USD", 10m, [source])
            ])
        ]);
        // Cuts are two of 1.2 m and one of 1.0 m, with zero kerf. Both cuts of 1.2 fill one 2.4 m
        // board, and the 1.0 m cut takes a second 2.4 m board.
        var profile = new CutOptimizationProfile([new StockLengthOption(2.4), new StockLengthOption(3.6)], [SheetStockOption.FourByEightFeet()], KerfMeters: 0);

        var report = new CutListOptimizationEngine().Optimize(new CutListOptimizationRequest(takeoff, profile,
            [new LinearCutDemand("STUD", "Studs", 1.2, 2), new LinearCutDemand("STUD", "Studs", 1.0, 1)]));

        var material = Assert.Single(report.Materials);
        Assert.Equal(CutOptimizationMaterialKind.LinearStock, material.MaterialKind);
        Assert.Equal([2, 1], material.Boards.Select(board => board.Cuts.Count));
        Assert.All(material.Boards, board => Assert.Equal(2.4, board.StockLengthMeters, 9));
        // At 10 per meter, cutting each piece from its own 2.4 m board costs 3 × 24 = 72. The two
        // packed boards cost 2 × 24 = 48, saving 24.
        Assert.Equal(72m, material.NaiveCost);
        Assert.Equal(48m, material.OptimizedCost);
        Assert.Equal(24m, report.TotalSavings);
    }

    [Fact]
    public void CutListOptimizationDerivesSheetCutsFromAreaLines()
    {
        var takeoff = new QuantityTakeoffReport(DateTimeOffset.UtcNow, "USD",
        [
            new QuantityTakeoffSection(QuantityTakeoffCategory.Drywall,
            [
                new QuantityTakeoffLine(QuantityTakeoffCategory.Drywall, null, "GWB", "Drywall", MeasurementUnit.SquareMeter, 7, 0, "USD", null, [])
            ])
        ]);

        // Only the drywall line's 7 m² is given, so the sheets are derived from area using the
        // default profile's sheet stock. With no unit cost on the line, there is no naive cost
        // total.
        var report = new CutListOptimizationEngine().Optimize(new CutListOptimizationRequest(takeoff, CutOptimizationProfile.ResidentialDefault));

        var material = Assert.Single(report.Materials);
        Assert.Equal(CutOptimizationMaterialKind.SheetGood, material.MaterialKind);
        Assert.Equal(3, material.Sheets.Count);
        Assert.Null(report.TotalNaiveCost);
    }

    [Fact]
    public async Task BimEstimatePipelineMatchesEstimateService()
    {
        var walls = TwoWalls();
        var catalog = walls[0].Materials;
        var request = new EstimateRequest(walls, [], catalog, PricingScenario.ResidentialDefault);
        // The pipeline is assembled from separate engines and run asynchronously. Its project
        // total must match the one-argument EstimateService run on the same request.
        var pipeline = new BimEstimatePipeline(new QuantityTakeoffEngine(), new ExistingCatalogMaterialResolver(), new PricingEngine(), new EstimateReportEngine());

        var report = await pipeline.GenerateAsync(request);

        Assert.Equal(new EstimateService(new QuantityTakeoffService()).Generate(request).ProjectTotal, report.ProjectTotal);
        Assert.NotEmpty(report.Lines);
    }

    [Fact]
    public void GeometryMeasurementMeasuresWallFaces()
    {
        var wall = TestModel.CreateWall(new Point2D(0, 0), new Point2D(5, 0));

        // The wall is 5 m long and its area is 15, so the face is 3 high. That gives a perimeter
        // of 2 × (5 + 3) = 16 and a volume of area times thickness.
        var snapshot = new BuildingGeometryMeasurementService().Measure([wall]);

        var measurement = Assert.Single(snapshot.Objects);
        Assert.Equal(wall.Id, measurement.ElementId);
        Assert.Equal(5, measurement.LengthMeters!.Value, 9);
        Assert.Equal(15, measurement.AreaSquareMeters!.Value, 9);
        Assert.Equal(16, measurement.PerimeterMeters!.Value, 9);
        Assert.Equal(15 * wall.Thickness, measurement.VolumeCubicMeters!.Value, 9);
        Assert.Equal("Wall", measurement.AssemblyType);
    }

    /// <summary>
    /// Returns a master record only for the one id it was given, with linear meters as the unit.
    /// The members that throw NotSupportedException make any unexpected repository use fail the
    /// test.
    /// </summary>
    private sealed class FakeMasterMaterials(Guid knownId) : IMasterMaterialRepository
    {
        public Task<MasterMaterialDefinition?> FindByIdAsync(Guid materialId, CancellationToken cancellationToken = default) =>
            Task.FromResult(materialId == knownId ? Master(materialId) : null);

        public Task<MasterMaterialDefinition?> FindByMaterialNumberAsync(string materialNumber, CancellationToken cancellationToken = default) =>
            Task.FromResult<MasterMaterialDefinition?>(null);

        public Task AddAsync(MasterMaterialDefinition material, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task UpdateAsync(MasterMaterialDefinition material, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<bool> DeleteAsync(Guid materialId, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<IReadOnlyList<MasterMaterialDefinition>> SearchAsync(MasterMaterialSearchCriteria criteria, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        private static MasterMaterialDefinition? Master(Guid id) => new(id, "STUD", "FRAMING", "Studs", "Stud", "Stud", "Lumber", MaterialUnit.LinearMeter);
    }

    /// <summary>
    /// Lists the given mappings for a master material by filtering on its id. Lookup by supplier
    /// SKU and upsert are not expected here and throw.
    /// </summary>
    private sealed class FakeMappings(IEnumerable<SupplierMaterialMapping> mappings) : ISupplierMaterialMappingRepository
    {
        public Task<SupplierMaterialMapping?> FindBySupplierSkuAsync(Guid supplierId, string supplierSku, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<IReadOnlyList<SupplierMaterialMapping>> ListByMasterMaterialAsync(Guid masterMaterialId, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<SupplierMaterialMapping>>(mappings.Where(mapping => mapping.MasterMaterialId == masterMaterialId).ToArray());

        public Task UpsertAsync(SupplierMaterialMapping mapping, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    [Fact]
    public void CutListOptimizationSizesDerivedSheetCutsFromTheProfileSheet()
    {
        var takeoff = new QuantityTakeoffReport(DateTimeOffset.UtcNow, "USD",
        [
            new QuantityTakeoffSection(QuantityTakeoffCategory.Drywall,
            [
                new QuantityTakeoffLine(QuantityTakeoffCategory.Drywall, null, "GWB", "Drywall", MeasurementUnit.SquareMeter, 7, 0, "USD", null, [])
            ])
        ]);
        // With a 0.6 by 1.2 m sheet (0.72 m²), 7 m² needs 7 / 0.72 ≈ 9.7, rounded up to 10 sheets.
        var profile = new CutOptimizationProfile([new StockLengthOption(2.4)], [new SheetStockOption(0.6, 1.2)]);

        var report = new CutListOptimizationEngine().Optimize(new CutListOptimizationRequest(takeoff, profile));

        Assert.Equal(10, Assert.Single(report.Materials).Sheets.Count);
    }
}
