/*
 * Places, moves, resizes and deletes doors, windows and archways hosted in walls. It keeps three
 * records in step: the wall's geometry cut list, the wall element's own opening entry, and the
 * opening element. Every public method rejects a null or blank modifiedBy, then does all its work
 * inside one document.BeginUpdate() scope, which the using block disposes even when a step throws.
 * Changes run in a fixed order: wall geometry, then the wall element, then the opening. Attach
 * also adds the new opening to the document and links it to its host wall.
 */
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

public sealed class WallOpeningPlacementService
{
    /// <summary>
    /// The single model document that every lookup, add, delete and connection in this service goes
    /// through.
    /// </summary>
    private readonly BuildingModelDocument document;

    public WallOpeningPlacementService(BuildingModelDocument document)
    {
        this.document = document;
    }

    /// <summary>
    /// The door is built from the definition against the looked-up wall. Attach then registers its
    /// cut on the wall and adds it to the document. AttachWindow and AttachArchway follow the same
    /// pattern.
    /// </summary>
    public Door AttachDoor(
        Guid wallId,
        DoorDefinition definition,
        string modifiedBy)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modifiedBy);

        using (document.BeginUpdate())
        {
            var wall = document.Get<Wall>(wallId);
            var door = Door.Create(definition, wall);

            Attach(wall, door, modifiedBy);
            return door;
        }
    }

    public Window AttachWindow(
        Guid wallId,
        WindowDefinition definition,
        string modifiedBy)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modifiedBy);

        using (document.BeginUpdate())
        {
            var wall = document.Get<Wall>(wallId);
            var window = Window.Create(definition, wall);

            Attach(wall, window, modifiedBy);
            return window;
        }
    }

    public Archway AttachArchway(
        Guid wallId,
        ArchwayDefinition definition,
        string modifiedBy)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modifiedBy);

        using (document.BeginUpdate())
        {
            var wall = document.Get<Wall>(wallId);
            var archway = Archway.Create(definition, wall);

            Attach(wall, archway, modifiedBy);
            return archway;
        }
    }

    /// <summary>
    /// Only the distance from the wall start changes. Width, height, sill and clearance are copied
    /// from the current cut. For example, an opening at 1.2 m moved to 2.5 m keeps its 0.9 m width
    /// and its sill.
    /// </summary>
    public void MoveAlongWall(
        Guid openingId,
        double distanceFromWallStartMeters,
        string modifiedBy)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modifiedBy);

        using (document.BeginUpdate())
        {
            // Negative, NaN and infinite distances throw before any element is read or changed.
            if (!double.IsFinite(distanceFromWallStartMeters) ||
                distanceFromWallStartMeters < 0d)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(distanceFromWallStartMeters));
            }

            var opening = document.Get<WallOpening>(openingId);
            var wall = document.Get<Wall>(opening.HostWallId);

            var current = opening.Geometry.Cut;

            var nextCut = new WallOpeningCut(
                current.OpeningElementId,
                distanceFromWallStartMeters,
                current.WidthMeters,
                current.HeightMeters,
                current.SillHeightMeters,
                current.RequiredClearanceMeters);

            // The wall geometry is updated first, then the wall element, then the opening. Resize
            // uses the same order.
            wall.Geometry.UpdateOpening(nextCut);
            wall.UpdateOpening(nextCut, modifiedBy);

            opening.MoveAlongWall(wall, nextCut, modifiedBy);
        }
    }

    /// <summary>
    /// The nominal sizes are not written to the cut directly. Each assembly's Resize returns a new
    /// assembly, and its framing rough width and height become the cut size. The position and
    /// clearance of the current cut are kept.
    /// </summary>
    public void Resize(
        Guid openingId,
        double nominalWidthMeters,
        double nominalHeightMeters,
        double? sillHeightMeters,
        string modifiedBy)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modifiedBy);

        using (document.BeginUpdate())
        {
            var opening = document.Get<WallOpening>(openingId);
            var wall = document.Get<Wall>(opening.HostWallId);

            var current = opening.Geometry.Cut;
            // Doors always get a sill of 0. Other openings use the given sill, or keep the current
            // one when null is passed. For example, a window at 0.9 m resized with null stays at
            // 0.9 m, and a door passed 1.0 still gets 0. An archway falls into the second arm
            // here, but its case passes 0 anyway.
            var effectiveSill = opening switch
            {
                Door => 0d,
                _ => sillHeightMeters ?? current.SillHeightMeters
            };

            switch (opening)
            {
                case Door door:
                {
                    var assembly = door.ConstructionAssembly.Resize(
                        nominalWidthMeters,
                        nominalHeightMeters);

                    var cut = CreateCut(
                        current,
                        assembly.Specification.Framing,
                        effectiveSill);

                    wall.Geometry.UpdateOpening(cut);
                    wall.UpdateOpening(cut, modifiedBy);

                    door.Resize(wall, assembly, cut, modifiedBy);
                    break;
                }

                case Window window:
                {
                    var assembly = window.ConstructionAssembly.Resize(
                        nominalWidthMeters,
                        nominalHeightMeters);

                    var cut = CreateCut(
                        current,
                        assembly.Specification.Framing,
                        effectiveSill);

                    wall.Geometry.UpdateOpening(cut);
                    wall.UpdateOpening(cut, modifiedBy);

                    window.Resize(wall, assembly, cut, modifiedBy);
                    break;
                }

                case Archway archway:
                {
                    var assembly = archway.ConstructionAssembly.Resize(
                        nominalWidthMeters,
                        nominalHeightMeters);

                    var cut = CreateCut(
                        current,
                        assembly.Specification.Framing,
                        0d);

                    wall.Geometry.UpdateOpening(cut);
                    wall.UpdateOpening(cut, modifiedBy);

                    archway.Resize(wall, assembly, cut, modifiedBy);
                    break;
                }

                // Any WallOpening subtype other than Door, Window or Archway cannot be resized and
                // throws.
                default:
                    throw new InvalidOperationException(
                        $"Element '{openingId}' is not a resizable hosted opening.");
            }
        }
    }

    /// <summary>
    /// The untyped Get plus a type test turns a non-opening id into an InvalidOperationException
    /// with the id in its message. The opening is removed from its host wall before the element
    /// itself is deleted. The return value is whatever document.Delete reports.
    /// </summary>
    public bool Delete(Guid openingId, string modifiedBy)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modifiedBy);

        using (document.BeginUpdate())
        {
            if (document.Get(openingId) is not WallOpening opening)
            {
                throw new InvalidOperationException(
                    $"Element '{openingId}' is not a hosted opening.");
            }

            document
                .Get<Wall>(opening.HostWallId)
                .RemoveOpening(openingId, modifiedBy);

            return document.Delete(openingId, modifiedBy);
        }
    }

    /// <summary>
    /// Shared by the three Attach methods. The duplicate-id check runs before any wall change, so a
    /// repeated id leaves the wall untouched.
    /// </summary>
    private void Attach(
        Wall wall,
        WallOpening opening,
        string modifiedBy)
    {
        if (document.Contains(opening.Id))
        {
            throw new InvalidOperationException(
                $"Element '{opening.Id}' already exists.");
        }

        // The cut comes from the geometry built by the opening's Create method, so its size is the
        // assembly's rough opening.
        WallOpeningCut cut = opening.Geometry.Cut;

        wall.Geometry.AddOpening(cut);
        wall.AddOpening(cut, modifiedBy);

        document.Add(opening);

        // Links the wall's WallBody port to the opening's Host port with a HostedBy connection.
        // Later methods find the host through opening.HostWallId.
        document.Connect(
            wall.Id,
            WallOpeningPorts.WallBody,
            opening.Id,
            WallOpeningPorts.Host,
            ConnectionKind.HostedBy,
            modifiedBy);
    }

    /// <summary>
    /// Builds a cut that keeps the element id, distance from wall start and required clearance of
    /// the current cut. It takes width and height from the framing's rough opening, and the sill
    /// from the caller.
    /// </summary>
    private static WallOpeningCut CreateCut(
        WallOpeningCut current,
        OpeningFramingSpecification framing,
        double sillHeightMeters)
    {
        return new WallOpeningCut(
            current.OpeningElementId,
            current.DistanceFromStartMeters,
            framing.RoughWidthMeters,
            framing.RoughHeightMeters,
            sillHeightMeters,
            current.RequiredClearanceMeters);
    }
}
