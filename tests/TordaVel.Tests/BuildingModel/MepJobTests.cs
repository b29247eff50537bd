/*
 * Tests electrical, plumbing, HVAC and riser placement: devices hosted on walls follow the wall
 * with their wires, each device kind takes its own type and category, pipes and ducts connect only
 * to matching ports and air paths, and a riser attaches only elements of its kind on its levels.
 * Refused placements are checked to add nothing to the document.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;
using static TordaVel.Tests.BuildingModel.ModelFixture;

namespace TordaVel.Tests.BuildingModel;

public sealed class MepJobTests
{
    /// <summary>
    /// One circuit shared by every electrical placement in this class.
    /// </summary>
    private static readonly ElectricalCircuitData Circuit = new("C1", 120, 15, 600);

    /// <summary>
    /// A sink at (2,2) with its own plumbing assembly; the tests expect it to offer a cold water
    /// port but no vent port.
    /// </summary>
    private static PlumbingFixture Sink(PlumbingPlacementService placement) => placement.PlaceFixture(
        "Sink",
        new PlumbingFixtureGeometry(new Point2D(2, 2), 0.6, 0.5, 0, 0.9),
        new PlumbingFixtureData(PlumbingFixtureKind.Sink, 2, 2, true, true, true, false),
        PlumbingAssembly(),
        User);

    [Fact]
    public void WallDevicesAndTheirWireFollowTheHostWall()
    {
        var document = new BuildingModelDocument();
        var wall = Wall(new Point2D(0, 0), new Point2D(4, 0));
        document.Add(wall);
        var placement = new ElectricalPlacementService();
        var history = new CommandHistory();
        // Offsets are measured along the host wall from its start, so the outlet sits at (1,0) and
        // the switch at (3,0).
        var outlet = placement.PlaceOnWall(wall, ElectricalElementKind.Outlet, 1.0, ElectricalAssembly(), Circuit, new ElectricalPlacementData(0.1, 0.1, 0.3), User);
        var lightSwitch = placement.PlaceOnWall(wall, ElectricalElementKind.LightSwitch, 3.0, ElectricalAssembly(), Circuit, new ElectricalPlacementData(0.1, 0.1, 1.2), User);
        history.Execute(new AddElectricalElementCommand(document, outlet, User));
        history.Execute(new AddElectricalElementCommand(document, lightSwitch, User));
        // The wire's points match the two device positions, so moving the wall must move both
        // ends.
        var wire = placement.CreateWire(outlet, lightSwitch, [new Point2D(1, 0), new Point2D(3, 0)], ElectricalAssembly(), Circuit, User);
        history.Execute(new AddElectricalElementCommand(document, wire, User));

        // Shifting the wall by (0,1) carries the hosted devices and the wire's points one metre
        // along y.
        new WallEditingService(document).Move(wall.Id, new Vector2D(0, 1), User);

        Assert.IsType<ElectricalOutlet>(outlet);
        Assert.IsType<LightSwitch>(lightSwitch);
        Assert.Equal(ElementCategory.LightSwitch, lightSwitch.Category);
        Assert.Contains(outlet.ConnectedElements, connection => connection.TargetElementId == wire.Id);
        Assert.Equal(new Point2D(1, 1), outlet.Geometry.Center);
        Assert.Equal([new Point2D(1, 1), new Point2D(3, 1)], wire.Geometry.Points);
    }

    [Fact]
    public void CeilingFixturesAndPanelsTakeTheirOwnKindsAndOnlyWallKindsGoOnWalls()
    {
        var document = new BuildingModelDocument();
        var wall = Wall(new Point2D(0, 0), new Point2D(4, 0));
        document.Add(wall);
        var placement = new ElectricalPlacementService();

        // Ceiling fixtures are placed at a plan point with no host wall.
        var fan = placement.PlaceCeilingFixture(new Point2D(2, 2), ElectricalElementKind.CeilingFanFixture, ElectricalAssembly(), Circuit, new ElectricalPlacementData(1.2, 0.3, 2.4), User);
        var panel = placement.PlaceOnWall(wall, ElectricalElementKind.BreakerPanel, 2.0, ElectricalAssembly(), Circuit, new ElectricalPlacementData(0.4, 0.6, 1.2), User);

        Assert.IsType<CeilingFanFixture>(fan);
        Assert.Equal(ElementCategory.FanFixture, fan.Category);
        // A breaker panel gets 12 slots unless it is changed after placement.
        Assert.Equal(12, Assert.IsType<BreakerPanel>(panel).BreakerSlotCount);
        // A light fixture is not a wall kind, so PlaceOnWall rejects it as a bad argument.
        Assert.Throws<ArgumentException>(() => placement.PlaceOnWall(wall, ElectricalElementKind.LightFixture, 2.0, ElectricalAssembly(), Circuit, new ElectricalPlacementData(0.1, 0.1, 1), User));
        // An outlet 0.02 m from the wall start is refused, while the 1.0 m offset used elsewhere
        // is accepted.
        Assert.Throws<InvalidOperationException>(() => placement.PlaceOnWall(wall, ElectricalElementKind.Outlet, 0.02, ElectricalAssembly(), Circuit, new ElectricalPlacementData(0.1, 0.1, 0.3), User));
    }

    [Fact]
    public void APipeConnectsToTheMatchingFixturePort()
    {
        var document = new BuildingModelDocument();
        var placement = new PlumbingPlacementService();
        var sink = Sink(placement);
        new CommandHistory().Execute(new AddElementCommand(document, sink, null, User));

        // The pipe runs from (0,2) to the sink's port point at (2,2), so its length is 2 m.
        var pipe = placement.AddConnectedPipe(document, "Cold supply", [new Point2D(0, 2), new Point2D(2, 2)], 0.5, 0.5, 0.015,
            new PlumbingSystemData(PlumbingSystemKind.ColdWater, 0.2, 350), PlumbingAssembly(), User,
            endTarget: new PlumbingConnectionTarget(sink.Id, "ColdWater", new Point2D(2, 2)));

        Assert.Contains(sink.ConnectedElements, connection => connection.TargetElementId == pipe.Id && connection.Kind == ConnectionKind.PlumbingConnected);
        Assert.Equal(2, pipe.Geometry.LengthMeters, 9);
    }

    [Fact]
    public void APipeIsRefusedOnAPortOrSystemTheFixtureDoesNotOffer()
    {
        var document = new BuildingModelDocument();
        var placement = new PlumbingPlacementService();
        var sink = Sink(placement);
        document.Add(sink);

        // The sink has no vent port, so this connection is refused.
        Assert.Throws<InvalidOperationException>(() => placement.AddConnectedPipe(document, "Vent", [new Point2D(0, 2), new Point2D(2, 2)], 1, 1, 0.04,
            new PlumbingSystemData(PlumbingSystemKind.Vent, 0), PlumbingAssembly(), User,
            endTarget: new PlumbingConnectionTarget(sink.Id, "Vent", new Point2D(2, 2))));
        // A hot water pipe may not land on the cold water port.
        Assert.Throws<InvalidOperationException>(() => placement.AddConnectedPipe(document, "Hot", [new Point2D(0, 2), new Point2D(2, 2)], 1, 1, 0.015,
            new PlumbingSystemData(PlumbingSystemKind.HotWater, 0.1, 350), PlumbingAssembly(), User,
            endTarget: new PlumbingConnectionTarget(sink.Id, "ColdWater", new Point2D(2, 2))));
        // Both failed placements leave only the sink in the document.
        Assert.Single(document.Elements);
    }

    [Fact]
    public void HvacDevicesAreJoinedByDuctsOfTheSameAirPath()
    {
        var document = new BuildingModelDocument();
        var placement = new HvacPlacementService();
        var history = new CommandHistory();
        var register = placement.PlaceRegister("Supply Register", new HvacDeviceGeometry(new Point2D(3, 2), 0.3, 0.15, 2.4, 0.05),
            new HvacRegisterData(HvacRegisterKind.Supply, new HvacAirflowData(120)), HvacAssembly(), User);
        history.Execute(new AddHvacElementCommand(document, register, User));
        // Local helper so the two ducts differ only in air path.
        HvacDuctData Duct(HvacAirPathKind path) => new(path, HvacDuctShape.Round, new HvacAirflowData(120));

        var duct = placement.AddConnectedDuct(document, "Supply", [new Point2D(0, 2), new Point2D(3, 2)], 2.5, 2.5, HvacDuctShape.Round, 0.15, 0.15, 0.15,
            Duct(HvacAirPathKind.Supply), HvacAssembly(), User, endTarget: new HvacConnectionTarget(register.Id, "Air", new Point2D(3, 2)));

        Assert.IsType<SupplyRegister>(register);
        Assert.Contains(register.ConnectedElements, connection => connection.TargetElementId == duct.Id && connection.Kind == ConnectionKind.HvacConnected);
        // A return duct may not branch off a supply duct; only the register and the supply duct
        // remain.
        Assert.Throws<InvalidOperationException>(() => placement.AddConnectedDuct(document, "Return", [new Point2D(1, 0), new Point2D(1, 2)], 2.5, 2.5, HvacDuctShape.Round, 0.15, 0.15, 0.15,
            Duct(HvacAirPathKind.Return), HvacAssembly(), User, endTarget: new HvacConnectionTarget(duct.Id, "Branch", new Point2D(1, 2))));
        // This Flex geometry with a final argument of 0 is refused at construction.
        Assert.Throws<ArgumentOutOfRangeException>(() => new HvacDuctGeometry([new Point2D(0, 0), new Point2D(1, 0)], 2.5, 2.5, HvacDuctShape.Flex, 0.15, 0.15, 0));
        Assert.Equal(2, document.Elements.Count);
    }

    [Fact]
    public void ARiserRoutesOnlyMatchingElementsOnItsLevels()
    {
        var document = new BuildingModelDocument();
        var ground = Level("Level 1", 1, 0);
        var upper = Level("Level 2", 2, 3, 1);
        var roof = Level("Roof", 3, 6, 2);
        foreach (var level in new[] { ground, upper, roof }) document.AddLevel(level);
        // The riser spans the ground and upper levels; the roof level is outside it.
        var riser = Riser(VerticalConnectorKind.PlumbingRiser, ground, upper);
        document.Add(riser);
        var placement = new PlumbingPlacementService();
        var sink = Sink(placement);
        // The drain pipe is put on the roof level and the light fixture on the ground level, so
        // each one fails a different check.
        var strayPipe = placement.CreatePipe("Drain", [new Point2D(0, 0), new Point2D(1, 0)], 6, 6, 0.05, new PlumbingSystemData(PlumbingSystemKind.DrainWaste, 1), PlumbingAssembly(), User);
        var lightFixture = new ElectricalPlacementService().PlaceCeilingFixture(new Point2D(1, 1), ElectricalElementKind.LightFixture, ElectricalAssembly(), Circuit, new ElectricalPlacementData(0.3, 0.1, 2.4), User);
        var history = new CommandHistory();
        history.Execute(new AddElementCommand(document, sink, upper.Id, User));
        history.Execute(new AddElementCommand(document, strayPipe, roof.Id, User));
        history.Execute(new AddElectricalElementCommand(document, lightFixture, User, ground.Id));
        var routing = new VerticalConnectorRoutingService();

        // Attach returns how many elements were newly connected, so repeating it for the sink
        // returns 0.
        Assert.Equal(1, routing.Attach(document, riser.Id, [sink.Id], User));
        Assert.Equal(0, routing.Attach(document, riser.Id, [sink.Id], User));
        Assert.Contains(sink.ConnectedElements, connection => connection.TargetElementId == riser.Id && connection.RemotePort == "Target" && connection.Kind == ConnectionKind.PlumbingConnected);
        // The light fixture is on a served level but is not plumbing, so it is refused.
        Assert.Throws<InvalidOperationException>(() => routing.Attach(document, riser.Id, [lightFixture.Id], User));
        // The drain pipe is plumbing but sits on the roof level, which the riser does not reach.
        Assert.Throws<InvalidOperationException>(() => routing.Attach(document, riser.Id, [strayPipe.Id], User));
        // Only the sink was attached, so Detach counts 1 and skips the light fixture.
        Assert.Equal(1, routing.Detach(document, riser.Id, [sink.Id, lightFixture.Id], User));
        Assert.Empty(riser.ConnectedElements);
    }

    [Fact]
    public void ADeviceMovedAlongItsWallStaysThereWhenTheWallMoves()
    {
        var document = new BuildingModelDocument();
        var wall = Wall(new Point2D(0, 0), new Point2D(4, 0));
        document.Add(wall);
        var outlet = new ElectricalPlacementService().PlaceOnWall(wall, ElectricalElementKind.Outlet, 1.0, ElectricalAssembly(), Circuit, new ElectricalPlacementData(0.1, 0.1, 0.3), User);
        new CommandHistory().Execute(new AddElectricalElementCommand(document, outlet, User));

        // Moving the outlet by 1 m takes it from offset 1.0 to 2.0 along the wall; after the wall
        // shifts by (0,1) it must sit at (2,1), not back at (1,1).
        outlet.Move(new Vector2D(1, 0), User);
        new WallEditingService(document).Move(wall.Id, new Vector2D(0, 1), User);

        Assert.Equal(new Point2D(2, 1), outlet.Geometry.Center);
    }
}
