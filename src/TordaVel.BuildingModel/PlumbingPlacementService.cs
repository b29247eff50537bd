/*
 * Builds plumbing fixture and pipe elements from geometry and an assembly, prices each through the
 * assembly's material requirements, and wraps the result in a shared element definition.
 * AddConnectedPipe is the only path that changes a model: it builds the pipe, checks each optional
 * end target against the document, and then, inside one document update, adds the pipe and records
 * one connection per end. Target checks run before anything is added, so a rejected target leaves
 * the document untouched. A failure after the add removes the new pipe again. The class keeps no
 * state of its own.
 */
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

public sealed class PlumbingPlacementService
{
    /// <summary>
    /// Creates a fixture element without adding it to any document, so the caller must place it.
    /// </summary>
    public PlumbingFixture PlaceFixture(
        string name,
        PlumbingFixtureGeometry geometry,
        PlumbingFixtureData fixture,
        PlumbingAssembly assembly,
        string createdBy)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(geometry);
        ArgumentNullException.ThrowIfNull(fixture);
        ArgumentNullException.ThrowIfNull(assembly);
        ArgumentException.ThrowIfNullOrWhiteSpace(createdBy);
        // A fixture has no run length or route, so zero is passed for the first two arguments and
        // one for the third, which pipes leave at zero.
        var requirements = assembly.CalculatePlumbingMaterialRequirements(0, 0, 1);
        var definition = CreateDefinition(
            ElementCategory.PlumbingFixture,
            name,
            geometry,
            assembly,
            requirements,
            createdBy,
            "IfcSanitaryTerminal");
        return new PlumbingFixture(definition, fixture);
    }

    /// <summary>
    /// Builds and prices a pipe but neither places it in a document nor connects it;
    /// AddConnectedPipe does both.
    /// </summary>
    public PlumbingPipe CreatePipe(
        string name,
        IEnumerable<Point2D> route,
        double startElevationMeters,
        double endElevationMeters,
        double nominalDiameterMeters,
        PlumbingSystemData system,
        PlumbingAssembly assembly,
        string createdBy)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(route);
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(assembly);
        ArgumentException.ThrowIfNullOrWhiteSpace(createdBy);
        // The geometry is built first because its length and point list feed the requirement
        // calculation below.
        var geometry = new PlumbingPipeGeometry(
            route,
            startElevationMeters,
            endElevationMeters,
            nominalDiameterMeters);
        var requirements = assembly.CalculatePlumbingMaterialRequirements(
            geometry.LengthMeters,
            Math.Max(0, geometry.Points.Count - 2),
            0);
        var definition = CreateDefinition(
            ElementCategory.PlumbingPipe,
            name,
            geometry,
            assembly,
            requirements,
            createdBy,
            "IfcPipeSegment");
        return new PlumbingPipe(definition, system);
    }

    public PlumbingPipe AddConnectedPipe(
        BuildingModelDocument document,
        string name,
        IEnumerable<Point2D> route,
        double startElevationMeters,
        double endElevationMeters,
        double nominalDiameterMeters,
        PlumbingSystemData system,
        PlumbingAssembly assembly,
        string createdBy,
        PlumbingConnectionTarget? startTarget = null,
        PlumbingConnectionTarget? endTarget = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        var pipe = CreatePipe(
            name,
            route,
            startElevationMeters,
            endElevationMeters,
            nominalDiameterMeters,
            system,
            assembly,
            createdBy);

        // Both ends are validated before the same-element check and before the document is
        // touched, so any failure here leaves the model unchanged.
        ValidateTarget(
            document,
            pipe,
            PlumbingPipeEndpoint.Start,
            startTarget);
        ValidateTarget(
            document,
            pipe,
            PlumbingPipeEndpoint.End,
            endTarget);

        // A pipe whose two ends go to the same element X is refused, because the document keeps
        // one connection per element pair.
        if (startTarget is not null &&
            endTarget is not null &&
            startTarget.ElementId == endTarget.ElementId)
        {
            throw new InvalidOperationException(
                "Both ends of a pipe cannot connect to the same element because model connections are unique.");
        }

        // The pipe and its connections are added inside one update scope, and the using block
        // closes that scope even when an exception is thrown.
        using (document.BeginUpdate())
        {
            // The pipe must be in the document before Connect can refer to its Id.
            document.Add(pipe);
            try
            {
                Connect(
                    document,
                    pipe,
                    PlumbingPipeEndpoint.Start,
                    startTarget,
                    createdBy);
                Connect(
                    document,
                    pipe,
                    PlumbingPipeEndpoint.End,
                    endTarget,
                    createdBy);

                // OfType<Guid> drops null targets and Distinct keeps one id per target. With only
                // a start target set, this yields a single id.
                var changedTargetIds = new[]
                {
                    startTarget?.ElementId,
                    endTarget?.ElementId
                }.OfType<Guid>().Distinct();
                foreach (var targetId in changedTargetIds)
                {
                    // Only pipe targets are refreshed; fixtures are left alone. ReplaceGeometry
                    // receives the pipe's current geometry, so the shape does not change, and the
                    // call is attributed to createdBy.
                    if (document.Get(targetId) is PlumbingPipe connectedPipe)
                    {
                        connectedPipe.ReplaceGeometry(
                            connectedPipe.Geometry,
                            createdBy);
                    }
                }

                // The new pipe gets the same call once its connections exist.
                pipe.ReplaceGeometry(pipe.Geometry, createdBy);
                return pipe;
            }
            catch
            {
                // Removes the new pipe, for example when the end connection fails after the start
                // connection succeeded, and then rethrows the original exception.
                document.Delete(pipe.Id, createdBy);
                throw;
            }
        }
    }

    /// <summary>
    /// Does nothing when there is no target. Otherwise it records the pipe end under the port name
    /// Start or End, taken from the enum, and joins it to the port chosen on the target.
    /// </summary>
    private static void Connect(
        BuildingModelDocument document,
        PlumbingPipe pipe,
        PlumbingPipeEndpoint endpoint,
        PlumbingConnectionTarget? target,
        string modifiedBy)
    {
        if (target is null)
        {
            return;
        }

        document.Connect(
            pipe.Id,
            endpoint.ToString(),
            target.ElementId,
            target.Port,
            ConnectionKind.PlumbingConnected,
            modifiedBy);
    }

    /// <summary>
    /// The checks run in this order: self-reference, element type, endpoint position, then the
    /// rules for the target's kind.
    /// </summary>
    private static void ValidateTarget(
        BuildingModelDocument document,
        PlumbingPipe pipe,
        PlumbingPipeEndpoint endpoint,
        PlumbingConnectionTarget? target)
    {
        if (target is null)
        {
            return;
        }

        if (target.ElementId == pipe.Id)
        {
            throw new InvalidOperationException("A pipe cannot connect to itself.");
        }

        // The as cast turns both a missing element and a non-plumbing element into null, so both
        // raise the same error.
        var targetElement = document.Get(target.ElementId) as PlumbingElement;
        if (targetElement is null)
        {
            throw new InvalidOperationException(
                "Plumbing pipes can connect only to plumbing elements.");
        }

        // The start is the first route point and the end is the last, so reversing a route swaps
        // which target each end must meet.
        var endpointPoint = endpoint == PlumbingPipeEndpoint.Start
            ? pipe.Geometry.Points[0]
            : pipe.Geometry.Points[^1];
        // The 1e-9 m tolerance means the given connection point must match the pipe's endpoint
        // almost exactly.
        if (endpointPoint.DistanceTo(target.ConnectionPoint) > 1e-9)
        {
            throw new InvalidOperationException(
                $"The pipe {endpoint.ToString().ToLowerInvariant()} must terminate at its selected connection point.");
        }

        switch (targetElement)
        {
            case PlumbingPipe targetPipe:
            {
                // Only the system kind is compared, so two different system records of the same
                // kind may still be joined.
                if (targetPipe.System.SystemKind != pipe.System.SystemKind)
                {
                    throw new InvalidOperationException(
                        "Connected pipes must belong to the same plumbing system.");
                }

                // Zip pairs each point with the one after it: points A, B, C give segments AB and
                // BC. The point may lie anywhere along either segment, which allows a branch
                // partway along a pipe.
                var targetSegments = targetPipe.Geometry.Points
                    .Zip(targetPipe.Geometry.Points.Skip(1), (start, end) => new LineSegment(start, end));
                var connectsToTargetPipe = targetSegments.Any(segment =>
                    segment.Contains(target.ConnectionPoint, 1e-9));
                if (!connectsToTargetPipe)
                {
                    throw new InvalidOperationException(
                        "The branch connection point is not on the existing pipe.");
                }

                break;
            }
            case PlumbingFixture fixture:
            {
                ValidateFixturePort(
                    fixture.Fixture,
                    pipe.System.SystemKind,
                    target.Port);
                // Passes when the point is inside the footprint or within 1e-9 m of one of its
                // edges, so a point on the outline is accepted. It throws only when the point is
                // outside and away from every edge.
                if (!(fixture.Geometry.Footprint.Contains(target.ConnectionPoint, 1e-9) ||
                    !fixture.Geometry.Footprint.Edges.All(edge => edge.DistanceTo(target.ConnectionPoint) > 1e-9)))
                {
                    throw new InvalidOperationException(
                        "The connection point is outside the plumbing fixture.");
                }

                break;
            }
            default:
                throw new InvalidOperationException(
                    "Unsupported plumbing connection target.");
        }
    }

    /// <summary>
    /// A fixture offers one port for each system it requires, named after that system, except
    /// DrainWaste, which uses Drain.
    /// </summary>
    private static void ValidateFixturePort(
        PlumbingFixtureData fixture,
        PlumbingSystemKind system,
        string port)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(port);
        // A system the fixture does not require, or a kind not listed, throws here before the port
        // name is checked.
        var requiredPort = system switch
        {
            PlumbingSystemKind.ColdWater when fixture.RequiresColdWater => "ColdWater",
            PlumbingSystemKind.HotWater when fixture.RequiresHotWater => "HotWater",
            PlumbingSystemKind.DrainWaste when fixture.RequiresDrain => "Drain",
            PlumbingSystemKind.Vent when fixture.RequiresVent => "Vent",
            _ => throw new InvalidOperationException(
                $"The fixture does not provide a connection for the {system} system.")
        };
        // Trimming and a case-insensitive comparison let " drain " match Drain.
        if (!string.Equals(port.Trim(), requiredPort, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Port '{port}' is not the fixture's required '{requiredPort}' port.");
        }
    }

    /// <summary>
    /// Shared by fixtures and pipes. Every field except category, name, geometry, assembly, cost
    /// and IFC entity is fixed.
    /// </summary>
    private static BuildingElementDefinition CreateDefinition(
        ElementCategory category,
        string name,
        IGeometry geometry,
        ConstructionAssembly assembly,
        IReadOnlyList<MaterialRequirement> requirements,
        string createdBy,
        string ifcEntity)
    {
        var cost = assembly.CalculateCost(requirements);
        // Read once so that the created and modified timestamps are identical.
        var now = DateTimeOffset.UtcNow;
        return new BuildingElementDefinition
        {
            Id = Guid.NewGuid(),
            Name = name.Trim(),
            Category = category,
            Geometry = geometry,
            ConstructionAssembly = assembly,
            Cost = new CostData(
                cost.MaterialCost,
                cost.LaborCost,
                0,
                0,
                cost.CurrencyCode,
                "22-PLUMBING"),
            StructuralProperties = new StructuralProperties(false),
            ThermalProperties = new ThermalProperties(0),
            FireRating = new FireRating(TimeSpan.Zero, "Unrated"),
            UserMetadata = new UserMetadata(
                createdBy,
                now,
                createdBy,
                now,
                0,
                ["Plumbing"]),
            BimCompatibility = new BimCompatibilityData("1.0", ifcEntity: ifcEntity)
        };
    }
}
