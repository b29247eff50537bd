/*
 * Keeps a floor plan consistent when a wall is moved, stretched or deleted, and runs each edit
 * inside one document update scope. Move and Stretch first join any wall whose endpoint lies on
 * the edited end. They then change the wall and pass it to Propagate, a breadth-first walk that
 * refreshes hosted openings and devices, moves device wire ends and stretches joined walls onto
 * the new endpoint. Delete gathers the wall's hosted openings and devices and the wires attached
 * to them, then removes the wires, the hosted elements and the wall, in that order.
 */
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

public sealed class WallEditingService
{
    /// <summary>
    /// Two endpoints closer than this count as the same point, for joining walls, for skipping ends
    /// already in place and for spotting zero-length wire segments.
    /// </summary>
    private const double GeometryTolerance = 1e-9;

    private readonly BuildingModelDocument _document;

    public WallEditingService(BuildingModelDocument document)
    {
        _document = document;
    }

    /// <summary>
    /// Joins are found at both endpoints before the wall moves, so a wall that only touched either
    /// end gets connected and is then dragged to the new position.
    /// </summary>
    public void Move(Guid wallId, Vector2D displacement, string modifiedBy)
    {
        using var _ = _document.BeginUpdate();
        var wall = _document.Get<Wall>(wallId);
        EnsureEndpointConnections(wall, WallEnd.Start, modifiedBy);
        EnsureEndpointConnections(wall, WallEnd.End, modifiedBy);
        wall.Move(displacement, modifiedBy);
        Propagate(
            wall,
            new[] { WallEnd.Start, WallEnd.End },
            modifiedBy);
    }

    /// <summary>
    /// Only the given end is checked for new joins and propagated; the other end and the walls
    /// joined to it stay put.
    /// </summary>
    public void Stretch(
        Guid wallId,
        WallEnd wallEnd,
        Point2D point,
        string modifiedBy)
    {
        using var _ = _document.BeginUpdate();
        var wall = _document.Get<Wall>(wallId);
        EnsureEndpointConnections(wall, wallEnd, modifiedBy);
        wall.Stretch(wallEnd, point, modifiedBy);
        Propagate(wall, new[] { wallEnd }, modifiedBy);
    }

    /// <summary>
    /// Connects this end to every wall that has an endpoint within tolerance of it and is not yet
    /// linked in any way, using that wall's matching end as the remote port.
    /// </summary>
    private void EnsureEndpointConnections(
        Wall wall,
        WallEnd wallEnd,
        string modifiedBy)
    {
        var port = WallPorts.Name(wallEnd);
        var endpoint = WallPorts.Point(wall, wallEnd);
        var alreadyConnected = wall.ConnectedElements
            .Select(connection => connection.TargetElementId)
            .ToHashSet();

        var candidates = _document.Elements
            .OfType<Wall>()
            .Where(candidate => candidate.Id != wall.Id
                && !alreadyConnected.Contains(candidate.Id));

        foreach (var candidate in candidates)
        {
            foreach (var candidateEnd in new[] { WallEnd.Start, WallEnd.End })
            {
                if (WallPorts.Point(candidate, candidateEnd)
                    .DistanceTo(endpoint) > GeometryTolerance)
                {
                    continue;
                }

                _document.Connect(
                    wall.Id,
                    port,
                    candidate.Id,
                    WallPorts.Name(candidateEnd),
                    ConnectionKind.Joined,
                    modifiedBy);
                // Recording the candidate and breaking keeps a wall whose two ends both sit on
                // this point from being joined twice.
                alreadyConnected.Add(candidate.Id);
                break;
            }
        }
    }

    /// <summary>
    /// Returns false for an unknown id; otherwise returns the document's result for removing the
    /// wall itself.
    /// </summary>
    public bool Delete(Guid wallId, string modifiedBy)
    {
        using var update = _document.BeginUpdate();
        ArgumentException.ThrowIfNullOrWhiteSpace(modifiedBy);
        if (!_document.Contains(wallId))
        {
            return false;
        }

        var wall = _document.Get<Wall>(wallId);
        // Only openings and devices hosted on this wall are collected, so joined walls and other
        // linked elements stay in place.
        var connectedElementIds = wall.ConnectedElements
            .Select(connection => connection.TargetElementId)
            .Where(id =>
                _document.Get(id) is WallOpening
                || (_document.Get(id) is ElectricalDevice device
                    && device.Placement.HostWallId == wall.Id))
            .ToArray();

        // Wires are read from the hosted elements' connections, so they must be gathered before
        // those elements are deleted; Distinct keeps a wire that links two of them from being
        // deleted twice.
        var cascadeTargetIds = connectedElementIds
            .SelectMany(id => _document.Get(id).ConnectedElements)
            .Select(connection => connection.TargetElementId)
            .Where(id => _document.Contains(id) && _document.Get(id) is ElectricalWire)
            .Distinct()
            .ToArray();
        foreach (var wireId in cascadeTargetIds)
        {
            _document.Delete(wireId, modifiedBy);
        }

        foreach (var connectedElementId in connectedElementIds)
        {
            _document.Delete(connectedElementId, modifiedBy);
        }

        return _document.Delete(wallId, modifiedBy);
    }

    /// <summary>
    /// Walks wall endpoints breadth-first from the changed ends, and visiting each (wall, end) pair
    /// only once ends the walk even when joined walls form a loop.
    /// </summary>
    private void Propagate(
        Wall initialWall,
        IReadOnlyCollection<WallEnd> changedEnds,
        string modifiedBy)
    {
        var endpoints = new Queue<(Wall Wall, WallEnd End, Guid? ExcludedTargetId)>();
        foreach (var changedEnd in changedEnds)
        {
            endpoints.Enqueue((initialWall, changedEnd, null));
        }

        var visited = new HashSet<(Guid WallId, WallEnd End)>();
        var updatedDependentWalls = new HashSet<Guid>();
        while (endpoints.Count > 0)
        {
            var (wall, wallEnd, excludedTargetId) = endpoints.Dequeue();
            if (!visited.Add((wall.Id, wallEnd)))
            {
                continue;
            }

            var localPort = WallPorts.Name(wallEnd);
            var endpoint = WallPorts.Point(wall, wallEnd);

            // Each wall's dependents are refreshed only on its first visit, after that wall's
            // geometry has already changed.
            if (updatedDependentWalls.Add(wall.Id))
            {
                foreach (var connection in wall.ConnectedElements)
                {
                    if (_document.Get(connection.TargetElementId) is not IWallConnectionDependent dependent)
                    {
                        continue;
                    }

                    dependent.UpdateFromWallConnection(wall, connection, endpoint, modifiedBy);
                    if (dependent is ElectricalDevice device)
                    {
                        UpdateConnectedWireEndpoints(device, modifiedBy);
                    }
                }
            }

            // Leaving out the wall that triggered this visit keeps a stretch from echoing straight
            // back to its source.
            var endpointConnections = wall.ConnectedElements.Where(connection =>
                connection.TargetElementId != excludedTargetId
                && string.Equals(
                    connection.LocalPort,
                    localPort,
                    StringComparison.OrdinalIgnoreCase));

            foreach (var connection in endpointConnections)
            {
                var target = _document.Get(connection.TargetElementId);
                // Hosted elements were handled above, and a remote port other than Start or End
                // names no wall end to stretch.
                if (target is IWallConnectionDependent
                    || target is not Wall connectedWall
                    || !WallPorts.TryParse(connection.RemotePort, out var targetEnd))
                {
                    continue;
                }

                if (WallPorts.Point(connectedWall, targetEnd).DistanceTo(endpoint)
                    <= GeometryTolerance)
                {
                    continue;
                }

                // For example, moving a wall by (1, 0) stretches a wall joined at its start so
                // that the joined end lands on the new start; that end is then queued so that
                // walls meeting it at the same corner follow.
                connectedWall.Stretch(targetEnd, endpoint, modifiedBy);
                endpoints.Enqueue((connectedWall, targetEnd, wall.Id));
            }
        }
    }

    /// <summary>
    /// Moves each attached wire's end that links back to this device onto the device's center,
    /// using the first or last point according to the wire's local port; other ports leave the wire
    /// unchanged.
    /// </summary>
    private void UpdateConnectedWireEndpoints(
        ElectricalDevice device,
        string modifiedBy)
    {
        foreach (var wire in device.ConnectedElements
            .Where(connection => _document.Contains(connection.TargetElementId))
            .Select(connection => _document.Get(connection.TargetElementId))
            .OfType<ElectricalWire>())
        {
            var link = wire.ConnectedElements.FirstOrDefault(
                candidate => candidate.TargetElementId == device.Id);
            if (link is null)
            {
                continue;
            }

            var points = wire.Geometry.Points.ToArray();
            if (string.Equals(link.LocalPort, "Start", StringComparison.OrdinalIgnoreCase))
            {
                points[0] = device.Geometry.Center;
            }
            else if (string.Equals(link.LocalPort, "End", StringComparison.OrdinalIgnoreCase))
            {
                points[^1] = device.Geometry.Center;
            }
            else
            {
                continue;
            }

            // If the moved end would land on its neighboring point within tolerance, the old
            // geometry is kept instead of building a zero-length segment.
            var hasDegenerateSegment = points
                .Zip(points.Skip(1), (first, second) => first.DistanceTo(second))
                .Any(length => length <= GeometryTolerance);
            if (!hasDegenerateSegment)
            {
                wire.ReplaceGeometry(
                    new ElectricalWireGeometry(points, wire.Geometry.ElevationMeters),
                    modifiedBy);
            }
        }
    }
}
