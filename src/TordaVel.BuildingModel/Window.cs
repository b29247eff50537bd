/*
 * Represents a window hosted in a wall, backed by a WindowAssembly. Create checks the definition,
 * builds a cut sized to the assembly's rough framing opening, and checks that cut against the host
 * wall's geometry. It also derives the framing takeoff and cost from the wall height, stud spacing and
 * sill. Afterwards, geometry may only be replaced with a cut that matches the rough opening.
 * Assembly changes go only through the internal Resize, which recomputes geometry, takeoff and
 * cost together.
 */
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

public sealed class Window : WallOpening
{
    /// <summary>
    /// Private, so instances come only from Create. A definition whose assembly is not a
    /// WindowAssembly is rejected, which is what the cast in ConstructionAssembly relies on.
    /// </summary>
    private Window(BuildingElementDefinition definition, Guid hostWallId)
        : base(definition, hostWallId)
    {
        if (definition.ConstructionAssembly is not WindowAssembly)
        {
            throw new ArgumentException(
                "Windows require a WindowAssembly.",
                nameof(definition));
        }
    }

    /// <summary>
    /// Hides the base property to expose the assembly as a WindowAssembly.
    /// </summary>
    public new WindowAssembly ConstructionAssembly =>
        (WindowAssembly)base.ConstructionAssembly;

    /// <summary>
    /// Only width and height are checked, within GeometryTolerance.NearlyEqual of the rough framing
    /// size. Sill and position are not checked here.
    /// </summary>
    public override void ReplaceGeometry(
        Geometry.IGeometry geometry,
        string modifiedBy)
    {
        if (geometry is not WallOpeningGeometry openingGeometry)
        {
            throw new ArgumentException(
                "Window geometry must be hosted opening geometry.",
                nameof(geometry));
        }

        OpeningFramingSpecification framing =
            ConstructionAssembly.Specification.Framing;

        if (!TordaVel.Geometry.GeometryTolerance.NearlyEqual(
                openingGeometry.Cut.WidthMeters,
                framing.RoughWidthMeters) ||
            !TordaVel.Geometry.GeometryTolerance.NearlyEqual(
                openingGeometry.Cut.HeightMeters,
                framing.RoughHeightMeters))
        {
            throw new ArgumentException(
                "Window geometry must match its assembly rough opening.",
                nameof(geometry));
        }

        base.ReplaceGeometry(openingGeometry, modifiedBy);
    }

    /// <summary>
    /// Always throws. Changing a window's assembly goes through the placement service's Resize,
    /// which updates the wall cut as well.
    /// </summary>
    public override void ReplaceConstruction(
        ConstructionAssembly assembly,
        string modifiedBy)
    {
        throw new InvalidOperationException(
            "Hosted window assembly replacement must be performed through the placement service.");
    }

    /// <summary>
    /// The definition is validated before anything is built. The cut uses the rough framing width
    /// and height, not the nominal size, and the definition's minimum clearance. Takeoff and cost
    /// use the wall's height and stud spacing together with the definition's sill. The window is
    /// marked with StructuralProperties of false.
    /// </summary>
    public static Window Create(
        WindowDefinition definition,
        Wall hostWall)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(hostWall);

        definition.Validate();

        OpeningFramingSpecification framing =
            definition.Assembly.Specification.Framing;

        WallOpeningCut cut = new(
            definition.Id,
            definition.DistanceFromWallStartMeters,
            framing.RoughWidthMeters,
            framing.RoughHeightMeters,
            definition.SillHeightMeters,
            definition.MinimumClearanceMeters);

        hostWall.Geometry.AddOpening(cut);

        WallOpeningGeometry geometry = new(hostWall, cut);

        OpeningFramingTakeoff takeoff =
            definition.Assembly.CalculateFramingRequirements(
                hostWall.Height,
                hostWall.StudSpacing,
                definition.SillHeightMeters);

        BuildingElementDefinition elementDefinition = new()
        {
            Id = definition.Id,
            Name = definition.Name,
            Category = ElementCategory.Window,
            Geometry = geometry,
            ConstructionAssembly = definition.Assembly,
            Cost = CalculateCost(definition.Assembly, takeoff),
            StructuralProperties = new(false),
            ThermalProperties = definition.ThermalProperties,
            FireRating = definition.FireRating,
            CustomProperties = definition.CustomProperties,
            UserMetadata = definition.UserMetadata,
            BimCompatibility = definition.BimCompatibility
        };

        return new Window(elementDefinition, hostWall.Id);
    }

    /// <summary>
    /// Recomputes the takeoff against the given wall using the window's current sill height.
    /// </summary>
    public OpeningFramingTakeoff CalculateFramingRequirements(Wall hostWall)
    {
        return ConstructionAssembly.CalculateFramingRequirements(
            hostWall.Height,
            hostWall.StudSpacing,
            SillHeight);
    }

    /// <summary>
    /// The caller must pass a cut that has already been applied to the wall. The takeoff is
    /// recomputed from the new assembly and the cut's sill. Assembly, geometry and cost are then
    /// replaced in a single update call.
    /// </summary>
    internal void Resize(
        Wall hostWall,
        WindowAssembly assembly,
        WallOpeningCut cut,
        string modifiedBy)
    {
        WallOpeningGeometry geometry = new(hostWall, cut);

        OpeningFramingTakeoff takeoff =
            assembly.CalculateFramingRequirements(
                hostWall.Height,
                hostWall.StudSpacing,
                cut.SillHeightMeters);

        UpdateConstructionGeometryAndCost(
            assembly,
            geometry,
            CalculateCost(assembly, takeoff),
            modifiedBy);
    }
}
