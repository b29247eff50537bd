/*
 * Edits fixtures and pipes in a document while keeping pipe ends that sit on a fixture attached to
 * it. A fixture move or geometry replacement first works out, for each plumbing connection to a
 * pipe, which pipe end is involved and where it must go. Then, inside one document update, it
 * replaces the fixture geometry and moves each end, following coincident ends of connected pipes.
 * Any failure restores a snapshot taken before the edit. Free pipes can be moved whole; connected
 * pipes cannot.
 */
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

/// <summary>
/// Applies fixture edits and keeps valid pipe endpoint connections synchronized.
/// </summary>
public sealed class PlumbingNetworkEditingService
{
    /// <summary>
    /// Moves a fixture horizontally and carries its exactly connected pipe endpoints along one net link at a time.
    /// Each elevation and every remaining pipe vertex remain unchanged.
    /// </summary>
    /// <param name="document">Document that owns the fixture and connected pipes.</param>
    /// <param name="fixtureId">Fixture element identifier.</param>
    /// <param name="displacement">Exact plan displacement.</param>
    /// <param name="modifiedBy">Caller identity for resulting history entries.</param>
    public void MoveFixture(BuildingModelDocument document, Guid fixtureId, Vector2D displacement, string modifiedBy)
    {
        ArgumentNullException.ThrowIfNull(document);
        // A displacement of 1e-9 m or less returns before any lookup, so no history is written.
        if (displacement.Length <= 1e-9)
        {
            return;
        }

        // Translation keeps rotation, size and elevation, and passing the displacement on below
        // shifts every connected end by exactly that vector instead of projecting it.
        var fixture = document.Get<PlumbingFixture>(fixtureId);
        ReplaceFixtureGeometry(document, fixture, fixture.Geometry.Translate(displacement), displacement, modifiedBy);
    }

    /// <summary>
    /// Replaces a fixture footprint with a validated rectangular envelope while preserving valid pipe connectivity.
    /// Connected endpoints are moved to their projection onto the new footprint.
    /// </summary>
    /// <param name="document">Document that owns the fixture and connected pipes.</param>
    /// <param name="fixtureId">Fixture element identifier.</param>
    /// <param name="geometry">Complete validated geometry for resizing or rotation.</param>
    /// <param name="modifiedBy">Caller identity for resulting history entries.</param>
    public void ReplaceFixtureGeometry(BuildingModelDocument document, Guid fixtureId, PlumbingFixtureGeometry geometry, string modifiedBy)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(geometry);

        var fixture = document.Get<PlumbingFixture>(fixtureId);
        // A null displacement selects projection: each connected end goes to
        // geometry.Footprint.Project of its old position.
        ReplaceFixtureGeometry(document, fixture, geometry, uniformDisplacement: null, modifiedBy);
    }

    /// <summary>
    /// Moves a free pipe route horizontally.
    /// </summary>
    /// <param name="document">Document that owns the pipe.</param>
    /// <param name="pipeId">Pipe element identifier.</param>
    /// <param name="displacement">Exact plan displacement.</param>
    /// <param name="modifiedBy">Caller identity for resulting history entries.</param>
    public void MovePipe(BuildingModelDocument document, Guid pipeId, Vector2D displacement, string modifiedBy)
    {
        ArgumentNullException.ThrowIfNull(document);
        var pipe = document.Get<PlumbingPipe>(pipeId);
        // A connection of any kind refuses the move; only pipes with no connections are translated
        // whole.
        if (pipe.ConnectedElements.Count > 0)
        {
            throw new InvalidOperationException("A connected pipe cannot be moved independently. Move its fixture or edit a free endpoint.");
        }

        pipe.Move(displacement, modifiedBy);
    }

    private static void ReplaceFixtureGeometry(
        BuildingModelDocument document,
        PlumbingFixture fixture,
        PlumbingFixtureGeometry geometry,
        Vector2D? uniformDisplacement,
        string modifiedBy)
    {
        // Only plumbing connections whose target is a pipe still in the document are used;
        // dangling or non-pipe targets are skipped. The remote port must name a pipe endpoint, or
        // ParseEndpoint throws.
        var updates = fixture.ConnectedElements
            .Where(connection => connection.Kind == ConnectionKind.PlumbingConnected
                && document.Contains(connection.TargetElementId)
                && document.Get(connection.TargetElementId) is PlumbingPipe)
            .Select(connection =>
            {
                var pipe = document.Get<PlumbingPipe>(connection.TargetElementId);
                var endpoint = ParseEndpoint(connection.RemotePort, fixture.Id);
                var oldPoint = Point(pipe, endpoint);
                // Moving adds the displacement, so an end at (5, 2) moved by (1, 0) goes to (6,
                // 2); any other geometry change projects the old end onto the new footprint.
                var newPoint = uniformDisplacement.HasValue
                    ? oldPoint + uniformDisplacement.Value
                    : geometry.Footprint.Project(oldPoint);
                return (pipe.Id, endpoint, oldPoint, newPoint);
            })
            .ToArray();
        // The targets were computed and materialized before the snapshot and before any change, so
        // they use the old pipe positions, and a bad port throws while the document is still
        // untouched.
        var snapshot = document.CreateSnapshot();
        try
        {
            // One update scope wraps the fixture edit and all pipe edits; it is disposed at the
            // end of the try block, so it is already closed when a restore runs.
            using var _ = document.BeginUpdate();
            fixture.ReplaceGeometry(geometry, modifiedBy);
            // Shared by all connections, so an end reached both directly and through another pipe
            // is moved once, and cycles of connected pipes end.
            var visited = new HashSet<(Guid PipeId, PlumbingPipeEndpoint Endpoint)>();
            foreach (var update in updates)
            {
                MoveConnectedEndpoint(document, update.Id, update.endpoint, update.oldPoint, update.newPoint, modifiedBy, visited);
            }
        }
        catch
        {
            // Any failure returns the whole document to its pre-edit state before rethrowing. One
            // example is a moved end landing on its neighbouring vertex, which breaks the route's
            // distinct-points rule.
            document.RestoreSnapshot(snapshot);
            throw;
        }
    }

    private static void MoveConnectedEndpoint(
        BuildingModelDocument document,
        Guid pipeId,
        PlumbingPipeEndpoint endpoint,
        Point2D oldPoint,
        Point2D newPoint,
        string modifiedBy,
        ISet<(Guid PipeId, PlumbingPipeEndpoint Endpoint)> visited)
    {
        // Each pipe end is handled at most once per edit.
        if (!visited.Add((pipeId, endpoint)))
        {
            return;
        }

        var pipe = document.Get<PlumbingPipe>(pipeId);
        var currentPoint = Point(pipe, endpoint);
        // An end that has already moved, or that no longer lies within 1e-9 of the expected old
        // point, is left alone, and propagation stops along this path.
        if (currentPoint.DistanceTo(oldPoint) > 1e-9)
        {
            return;
        }

        // Collected before this pipe changes: every end of a connected pipe lying within 1e-9 of
        // the old point, so pipes joined at that spot follow; e.g. pipe B's start at (5, 2) goes
        // to (6, 2) together with pipe A's end.
        var propagation = pipe.ConnectedElements
            .Where(connection => connection.Kind == ConnectionKind.PlumbingConnected
                && document.Contains(connection.TargetElementId)
                && document.Get(connection.TargetElementId) is PlumbingPipe)
            .SelectMany(connection =>
            {
                var target = document.Get<PlumbingPipe>(connection.TargetElementId);
                return Enum.GetValues<PlumbingPipeEndpoint>()
                    .Where(candidate => Point(target, candidate).DistanceTo(oldPoint) <= 1e-9)
                    .Select(candidate => (connection.TargetElementId, candidate));
            })
            .ToArray();
        var points = pipe.Geometry.Points.ToArray();
        // Only the first or last vertex changes; interior vertices, both elevations and the
        // diameter carry over, so the slope is recomputed from the new plan length.
        points[endpoint == PlumbingPipeEndpoint.Start ? 0 : ^1] = newPoint;
        // Passing the pipe's own System keeps its kind while the new route is validated and
        // recosted. A level supply route stays level because its elevations are unchanged, while a
        // drain's slope changes with the new run but keeps its sign.
        pipe.ReplaceSystemAndGeometry(
            pipe.System,
            new PlumbingPipeGeometry(
                points,
                pipe.Geometry.StartElevationMeters,
                pipe.Geometry.EndElevationMeters,
                pipe.Geometry.NominalDiameterMeters),
            modifiedBy);
        foreach (var connected in propagation)
        {
            // Propagated ends get the same old and new points, so a chain of pipes meeting at one
            // spot moves together.
            MoveConnectedEndpoint(document, connected.TargetElementId, connected.candidate, oldPoint, newPoint, modifiedBy, visited);
        }
    }

    private static PlumbingPipeEndpoint ParseEndpoint(string port, Guid ownerId)
    {
        // The port name is matched case-insensitively, e.g. "start" or "START".
        if (Enum.TryParse<PlumbingPipeEndpoint>(port, ignoreCase: true, out var endpoint))
        {
            return endpoint;
        }

        throw new InvalidOperationException($"Plumbing connection on element '{ownerId}' does not reference a pipe endpoint.");
    }

    /// <summary>
    /// Any value other than Start reads the last vertex.
    /// </summary>
    private static Point2D Point(PlumbingPipe pipe, PlumbingPipeEndpoint endpoint) =>
        endpoint == PlumbingPipeEndpoint.Start ? pipe.Geometry.Points[0] : pipe.Geometry.Points[^1];
}
