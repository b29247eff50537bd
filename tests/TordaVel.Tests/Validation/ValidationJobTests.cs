/*
 * Exercises the building validation engine and the plumbing and HVAC analysis services on small
 * documents made by the Document helper. Each test builds elements through the placement services
 * or TestModel, runs one engine or service, and checks the issue codes, element and level
 * attribution, and summary figures it reports. The engine tests also show that a rule which throws
 * becomes an error issue without stopping the rules after it.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;
using TordaVel.Tests.Estimating;
using TordaVel.Validation;

namespace TordaVel.Tests.Validation;

public sealed class ValidationJobTests
{
    /// <summary>
    /// Elements are added in argument order and no level is created, so a test that needs level
    /// data adds and assigns a level afterwards, as the first test does.
    /// </summary>
    private static BuildingModelDocument Document(params BuildingElement[] elements)
    {
        var document = new BuildingModelDocument();
        foreach (var element in elements)
        {
            document.Add(element);
        }

        return document;
    }

    [Fact]
    public void ValidateModelFlagsWideStudSpacingAndPassesAStandardWall()
    {
        var engine = new BuildingValidationEngine(BuildingValidationEngine.DefaultRules());
        // The 0.8 passed to WallAssembly gives framing that the default rules flag as too widely
        // spaced, while the second document uses the default assembly, which passes.
        var wide = TestModel.CreateWall(new Point2D(0, 0), new Point2D(4, 0), TestModel.WallAssembly(0.8));
        var document = Document(wide);
        var ground = new BuildingLevel(Guid.NewGuid(), "Ground", "G", 0, 0, 3, 2.7, 2.4, 0, BuildingLevelType.Standard);
        document.AddLevel(ground);
        // Assigning the wall to a level lets the warning carry that level's id and name, which are
        // checked below.
        document.AssignElementToLevel(wide.Id, ground.Id, "test");

        var failing = engine.Validate(document, []);
        var passing = engine.Validate(Document(TestModel.CreateWall(new Point2D(0, 0), new Point2D(4, 0))), []);

        var issue = Assert.Single(failing.Warnings);
        Assert.Equal("VAL-STUD-SPACING", issue.Code);
        Assert.Equal(wide.Id, issue.ElementId);
        Assert.Equal("framing.stud-spacing", issue.RuleId);
        Assert.Equal(BuildingCodeProfile.GenericResidential.Id, issue.ProfileId);
        Assert.Equal(ground.Id, issue.LevelId);
        Assert.Equal("Ground", issue.LevelName);
        Assert.False(passing.HasErrors);
        Assert.Empty(passing.Warnings);
    }

    [Fact]
    public void FailingRuleBecomesAnErrorWhileOtherRulesStillRun()
    {
        // ThrowingRule is listed first so the test can show that the engine keeps going after it.
        // The 0.3 m limit is tighter than the default wall assembly's spacing, so the stud-spacing
        // rule fires on a wall that passes under the default profile.
        var engine = new BuildingValidationEngine([new ThrowingRule(), new StudSpacingRule()], BuildingCodeProfile.GenericResidential with { MaximumStudSpacingMeters = 0.3 });

        var report = engine.Validate(Document(TestModel.CreateWall(new Point2D(0, 0), new Point2D(4, 0))), []);

        Assert.True(report.HasErrors);
        // Issue order follows rule order, and HasErrors comes from the failure issue, since the
        // stud-spacing issue is a warning in the first test.
        Assert.Equal(["VAL-VALIDATION-RULE-FAILED", "VAL-STUD-SPACING"], report.Issues.Select(issue => issue.Code));
        // This document has no levels, so the failure issue gets the project-wide name.
        Assert.Equal("Project", report.Issues.First().LevelName);
    }

    [Fact]
    public void PlumbingNetworkAnalysisRoutesSupplyToFixturesAndFlagsFlatDrains()
    {
        var placement = new PlumbingPlacementService();
        var assembly = TestModel.PlumbingAssembly();
        // The supply is the only source, at 350 kPa. It is connected at its End port to the
        // fixture's ColdWater port just past it.
        var supply = placement.CreatePipe("Supply", [new Point2D(0, 0), new Point2D(3, 0)], 0, 0, 0.019,
            new PlumbingSystemData(PlumbingSystemKind.ColdWater, 0.2, 350, isSupplySource: true), assembly, "test");
        var fixture = placement.PlaceFixture("Lavatory", new PlumbingFixtureGeometry(new Point2D(3.2, 0), 0.5, 0.4, 0, 0.8),
            new PlumbingFixtureData(PlumbingFixtureKind.Sink, 1, 1, true, false, false, false), assembly, "test");
        // The drain's two values after its points are both 0, the flat run that the test expects
        // the slope check to report as an error.
        var drain = placement.CreatePipe("Drain", [new Point2D(0, 2), new Point2D(2, 2)], 0, 0, 0.05,
            new PlumbingSystemData(PlumbingSystemKind.DrainWaste, 0), assembly, "test");
        var document = Document(supply, fixture, drain);
        document.Connect(supply.Id, "End", fixture.Id, "ColdWater", ConnectionKind.PlumbingConnected, "test");

        var report = new PlumbingNetworkAnalysisService().Analyze(document);

        var path = Assert.Single(report.FixtureHydraulics);
        Assert.Equal(fixture.Id, path.FixtureId);
        Assert.Equal(supply.Id, path.SourcePipeId);
        Assert.Equal(1, path.PipeCount);
        // With one pipe in the path, the residual is the 350 kPa source less that pipe's loss, and
        // the loss must be positive.
        Assert.Equal(350 - path.PressureLossKilopascals, path.ResidualPressureKilopascals, 9);
        Assert.True(path.PressureLossKilopascals > 0);
        Assert.Equal(1, report.Systems.Single(system => system.System == PlumbingSystemKind.ColdWater).ConnectedFixtureCount);
        var slope = Assert.Single(report.Issues, issue => issue.Code == "PLUMB-DRAIN-SLOPE");
        Assert.Equal(ValidationSeverity.Error, slope.Severity);
        Assert.DoesNotContain(report.Issues, issue => issue.Code == "PLUMB-FIXTURE-SERVICE-MISSING");
    }

    [Fact]
    public void HvacSystemAnalysisSummarisesAirflowAndFlagsImbalanceAndCapacity()
    {
        var placement = new HvacPlacementService();
        var assembly = TestModel.HvacAssembly();
        var system = new HvacSystemReference(Guid.NewGuid(), "AHU-1", HvacSystemKind.ForcedAir);
        var supply = placement.CreateDuct("Supply", [new Point2D(0, 0), new Point2D(5, 0)], 2.4, 2.4, HvacDuctShape.Round, 0.2, 0.2, 0.2,
            new HvacDuctData(HvacAirPathKind.Supply, HvacDuctShape.Round, new HvacAirflowData(1000, 300)), assembly, "test", system);
        var @return = placement.CreateDuct("Return", [new Point2D(0, 1), new Point2D(5, 1)], 2.4, 2.4, HvacDuctShape.Round, 0.25, 0.25, 0.25,
            new HvacDuctData(HvacAirPathKind.Return, HvacDuctShape.Round, new HvacAirflowData(600)), assembly, "test", system);
        var handler = placement.PlaceEquipment("AHU", new HvacDeviceGeometry(new Point2D(0, 3), 1, 1, 0, 1.5),
            new HvacEquipmentData(HvacEquipmentKind.AirHandler, 36000, 500), assembly, "test", system);

        // None of the three elements is connected. The two ends of each duct stay open, giving
        // four open endpoints, and the air handler is reported as unconnected.
        var report = new HvacSystemAnalysisService().Analyze(Document(supply, @return, handler));

        var summary = Assert.Single(report.Systems);
        Assert.Equal("AHU-1", summary.SystemName);
        Assert.Equal(1000, summary.SupplyAirflowCfm, 9);
        Assert.Equal(600, summary.ReturnAirflowCfm, 9);
        Assert.Equal(500, summary.EquipmentAirflowCapacityCfm, 9);
        Assert.Equal(4, summary.OpenDuctEndpointCount);
        var codes = report.Issues.Select(issue => issue.Code).ToArray();
        // Supply of 1000 cfm against 600 returned is the imbalance, and 1000 cfm against the
        // handler's 500 cfm capacity is the coverage shortfall. HasErrors stays false, so none of
        // these issues is an error.
        Assert.Contains("HVAC-SUPPLY-RETURN-IMBALANCE", codes);
        Assert.Contains("HVAC-EQUIPMENT-AIRFLOW-COVERAGE", codes);
        Assert.Contains("HVAC-DUCT-STATIC-PRESSURE", codes);
        Assert.Contains("HVAC-DEVICE-UNCONNECTED", codes);
        Assert.False(report.HasErrors);
    }

    /// <summary>
    /// A rule whose Validate always throws, used to check that the engine records a rule's failure
    /// as an issue instead of aborting validation.
    /// </summary>
    private sealed class ThrowingRule : IBuildingValidationRule
    {
        public string Id => "test.throwing";

        public string Description => "Throws";

        public IReadOnlyCollection<ValidationIssue> Validate(BuildingValidationContext context) =>
            throw new InvalidOperationException("boom");
    }

    [Fact]
    public void HvacSupplyAirflowCountsADuctAndTheRegistersItFeedsOnce()
    {
        var placement = new HvacPlacementService();
        var assembly = TestModel.HvacAssembly();
        var system = new HvacSystemReference(Guid.NewGuid(), "AHU-1", HvacSystemKind.ForcedAir);
        var supply = placement.CreateDuct("Supply", [new Point2D(0, 0), new Point2D(5, 0)], 2.4, 2.4, HvacDuctShape.Round, 0.2, 0.2, 0.2,
            new HvacDuctData(HvacAirPathKind.Supply, HvacDuctShape.Round, new HvacAirflowData(400)), assembly, "test", system);
        var @return = placement.CreateDuct("Return", [new Point2D(0, 1), new Point2D(5, 1)], 2.4, 2.4, HvacDuctShape.Round, 0.25, 0.25, 0.25,
            new HvacDuctData(HvacAirPathKind.Return, HvacDuctShape.Round, new HvacAirflowData(400)), assembly, "test", system);
        HvacDevice Register(double x) => placement.PlaceRegister("Register", new HvacDeviceGeometry(new Point2D(x, 0), 0.3, 0.15, 2.4, 0.05),
            new HvacRegisterData(HvacRegisterKind.Supply, new HvacAirflowData(200)), assembly, "test", system);
        var handler = placement.PlaceEquipment("AHU", new HvacDeviceGeometry(new Point2D(0, 3), 1, 1, 0, 1.5),
            new HvacEquipmentData(HvacEquipmentKind.AirHandler, 36000, 400), assembly, "test", system);

        // The registers at x = 2 and 4 lie along the supply duct. Adding their 200 cfm each to the
        // duct's 400 would give 800 and trip both the coverage check against the 400 cfm handler
        // and the imbalance check against the 400 cfm return, so a total of 400 shows the fed
        // registers are counted once.
        var report = new HvacSystemAnalysisService().Analyze(Document(supply, @return, Register(2), Register(4), handler));

        Assert.Equal(400, Assert.Single(report.Systems).SupplyAirflowCfm, 9);
        Assert.DoesNotContain(report.Issues, issue => issue.Code is "HVAC-EQUIPMENT-AIRFLOW-COVERAGE" or "HVAC-SUPPLY-RETURN-IMBALANCE");
    }

    [Fact]
    public void HvacAirPathMismatchIsReportedForALinkHeldOnlyByTheHigherIdDuct()
    {
        var placement = new HvacPlacementService();
        var assembly = TestModel.HvacAssembly();
        var supply = placement.CreateDuct("Supply", [new Point2D(0, 0), new Point2D(5, 0)], 2.4, 2.4, HvacDuctShape.Round, 0.2, 0.2, 0.2,
            new HvacDuctData(HvacAirPathKind.Supply, HvacDuctShape.Round, new HvacAirflowData(400)), assembly, "test");
        var @return = placement.CreateDuct("Return", [new Point2D(5, 0), new Point2D(5, 3)], 2.4, 2.4, HvacDuctShape.Round, 0.2, 0.2, 0.2,
            new HvacDuctData(HvacAirPathKind.Return, HvacDuctShape.Round, new HvacAirflowData(400)), assembly, "test");
        // Guid order decides which duct holds the link. The ducts meet at (5, 0), where the supply
        // ends and the return starts.
        var (lower, higher) = supply.Id.CompareTo(@return.Id) < 0 ? (supply, @return) : (@return, supply);
        // Only the higher-id duct records the connection and nothing is added to the lower one, so
        // the check must find a link held on one side and report it against the element that holds
        // it.
        higher.Connect(new ElementConnection(lower.Id, ConnectionKind.HvacConnected, "Start", "End"), "test");

        var report = new HvacSystemAnalysisService().Analyze(Document(supply, @return));

        Assert.Equal(higher.Id, Assert.Single(report.Issues, issue => issue.Code == "HVAC-AIRPATH-MISMATCH").ElementId);
    }
}
