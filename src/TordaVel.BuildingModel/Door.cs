/*
 * Creates and maintains doors hosted in walls, with the wall cut always sized from the door
 * assembly's framing rough width and height and never taken directly from the caller. Door.Create
 * checks the definition, checks the opening against the host wall's geometry, works out framing and
 * cost from the wall's height and stud spacing, and then builds the element. The swing direction
 * is kept only as a custom property, which is written by CreateSwingDirectionProperty and read
 * back by the SwingDirection getter. Later changes to size or assembly go through the internal
 * Resize, because ReplaceConstruction always throws.
 */
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

/// <summary>
/// A door cut into and hosted by a wall.
/// </summary>
public sealed class Door : WallOpening
{
    /// <summary>
    /// Custom model property name used for the door hinge side and swing direction.
    /// </summary>
    public const string SwingDirectionPropertyName = "SwingDirection";

    /// <summary>
    /// Rejects any assembly that is not a DoorAssembly, so the cast in ConstructionAssembly below
    /// can never fail.
    /// </summary>
    private Door(BuildingElementDefinition definition, Guid hostWallId)
        : base(definition, hostWallId)
    {
        if (definition.ConstructionAssembly is not DoorAssembly)
        {
            throw new ArgumentException("Doors require a DoorAssembly.", nameof(definition));
        }
    }

    public new DoorAssembly ConstructionAssembly => (DoorAssembly)base.ConstructionAssembly;

    public DoorSwingDirection SwingDirection
    {
        get
        {
            // A missing property or a text that does not parse falls back to LeftIn. Parsing
            // ignores letter case, so a value stored in a different case still reads back.
            return CustomProperties.TryGetValue(SwingDirectionPropertyName, out var value)
                && Enum.TryParse<DoorSwingDirection>(value.Value, ignoreCase: true, out var direction)
                ? direction
                : DoorSwingDirection.LeftIn;
        }
    }

    /// <summary>
    /// Only a hosted cut that matches the current assembly's rough opening within tolerance is
    /// accepted, and its sill height must be zero so the door starts at the floor. To change the
    /// size, the assembly must change too, through Resize.
    /// </summary>
    public override void ReplaceGeometry(IGeometry geometry, string modifiedBy)
    {
        if (geometry is not WallOpeningGeometry openingGeometry)
        {
            throw new ArgumentException("Door geometry must be hosted opening geometry.", nameof(geometry));
        }

        // The framing comes from the current assembly, so this method can move the cut but can
        // never resize it.
        var framing = ConstructionAssembly.Specification.Framing;
        if (!GeometryTolerance.NearlyEqual(openingGeometry.Cut.WidthMeters, framing.RoughWidthMeters)
            || !GeometryTolerance.NearlyEqual(openingGeometry.Cut.HeightMeters, framing.RoughHeightMeters)
            || !GeometryTolerance.NearlyEqual(openingGeometry.Cut.SillHeightMeters, 0))
        {
            throw new ArgumentException(
                "Door geometry must match its assembly rough opening.",
                nameof(geometry));
        }

        base.ReplaceGeometry(openingGeometry, modifiedBy);
    }

    /// <summary>
    /// Always throws. Assembly changes are applied through Resize, which updates the geometry and
    /// cost at the same time.
    /// </summary>
    public override void ReplaceConstruction(ConstructionAssembly assembly, string modifiedBy)
    {
        throw new InvalidOperationException(
            "Hosted door assembly replacement must be performed through the placement service.");
    }

    public static Door Create(DoorDefinition definition, Wall hostWall)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(hostWall);
        // Validation runs before the wall is touched, so a definition that fails leaves the host
        // wall unchanged.
        definition.Validate(hostWall);

        var framing = definition.Assembly.Specification.Framing;
        var cut = new WallOpeningCut(
            definition.Id,
            definition.DistanceFromWallStartMeters,
            framing.RoughWidthMeters,
            framing.RoughHeightMeters,
            0d,
            definition.MinimumClearanceMeters);
        // WallGeometry is immutable, so this only checks the cut against the host wall; the
        // placement service registers it on the wall.
        hostWall.Geometry.AddOpening(cut);

        var geometry = new WallOpeningGeometry(hostWall, cut);
        // The takeoff depends on the wall as well as the assembly, so the same door costs
        // differently in walls with a different height or stud spacing.
        var takeoff = definition.Assembly.CalculateFramingRequirements(hostWall.Height, hostWall.StudSpacing);
        // Any caller property named SwingDirection, in any letter case, is dropped and replaced by
        // one built from definition.SwingDirection. Example: with [Finish, swingdirection=X] and
        // SwingDirection LeftIn, the result is [Finish, SwingDirection=LeftIn].
        var properties = definition.CustomProperties
            .Where(property => !string.Equals(
                property.Name,
                SwingDirectionPropertyName,
                StringComparison.OrdinalIgnoreCase))
            .Append(CreateSwingDirectionProperty(definition.SwingDirection))
            .ToArray();
        return new Door(new BuildingElementDefinition
        {
            Id = definition.Id,
            Name = definition.Name,
            Category = ElementCategory.Door,
            Geometry = geometry,
            ConstructionAssembly = definition.Assembly,
            Cost = CalculateCost(definition.Assembly, takeoff),
            StructuralProperties = new StructuralProperties(false),
            ThermalProperties = definition.ThermalProperties,
            FireRating = definition.FireRating,
            CustomProperties = properties,
            UserMetadata = definition.UserMetadata,
            BimCompatibility = definition.BimCompatibility
        }, hostWall.Id);
    }

    /// <summary>
    /// Integer values cast to the enum that are not defined members throw here. The enum name is
    /// stored as text, which the SwingDirection getter parses back.
    /// </summary>
    public static CustomProperty CreateSwingDirectionProperty(DoorSwingDirection direction)
    {
        if (!Enum.IsDefined(direction))
        {
            throw new ArgumentOutOfRangeException(nameof(direction));
        }

        return new CustomProperty(
            SwingDirectionPropertyName,
            direction.ToString(),
            PropertyDataType.Text,
            propertySet: "Pset_DoorCommon");
    }

    /// <summary>
    /// Uses the current assembly with whichever wall is passed in, so the result follows that
    /// wall's height and stud spacing.
    /// </summary>
    public OpeningFramingTakeoff CalculateFramingRequirements(Wall hostWall)
    {
        return ConstructionAssembly.CalculateFramingRequirements(hostWall.Height, hostWall.StudSpacing);
    }

    /// <summary>
    /// Builds the geometry, takeoff and cost from the given wall, assembly and cut, and applies all
    /// of them in one update. It makes none of the rough-opening checks that ReplaceGeometry makes.
    /// </summary>
    internal void Resize(Wall hostWall, DoorAssembly assembly, WallOpeningCut cut, string modifiedBy)
    {
        var geometry = new WallOpeningGeometry(hostWall, cut);
        var takeoff = assembly.CalculateFramingRequirements(hostWall.Height, hostWall.StudSpacing);
        UpdateConstructionGeometryAndCost(assembly, geometry, CalculateCost(assembly, takeoff), modifiedBy);
    }
}

/// <summary>
/// Editable definition used to create a hosted door.
/// </summary>
public sealed record DoorDefinition
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required double DistanceFromWallStartMeters { get; init; }
    /// <summary>
    /// Passed into the wall cut as its minimum clearance. It must be finite and zero or more.
    /// </summary>
    public double MinimumClearanceMeters { get; init; } = 0.1;
    public required DoorAssembly Assembly { get; init; }
    public required ThermalProperties ThermalProperties { get; init; }
    public required FireRating FireRating { get; init; }
    public DoorSwingDirection SwingDirection { get; init; }
    /// <summary>
    /// Any SwingDirection entry in here is replaced in Create by the value of the SwingDirection
    /// field.
    /// </summary>
    public IReadOnlyCollection<CustomProperty> CustomProperties { get; init; } = [];
    public required UserMetadata UserMetadata { get; init; }
    public BimCompatibilityData BimCompatibility { get; init; } = BimCompatibilityData.CreateDefault();

    /// <summary>
    /// Throws on the first rule that fails. A distance of exactly zero passes, while NaN,
    /// infinities and negative values are rejected.
    /// </summary>
    internal void Validate(Wall hostWall)
    {
        if (Id == Guid.Empty)
        {
            throw new ArgumentException("A door identifier is required.", nameof(Id));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(Name);
        if (!double.IsFinite(DistanceFromWallStartMeters) || DistanceFromWallStartMeters < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(DistanceFromWallStartMeters));
        }

        if (!double.IsFinite(MinimumClearanceMeters) || MinimumClearanceMeters < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(MinimumClearanceMeters));
        }

        ArgumentNullException.ThrowIfNull(Assembly);
        ArgumentNullException.ThrowIfNull(ThermalProperties);
        ArgumentNullException.ThrowIfNull(FireRating);
        ArgumentNullException.ThrowIfNull(UserMetadata);
        // Rejects integers cast to the enum that are not defined members.
        if (!Enum.IsDefined(SwingDirection))
        {
            throw new ArgumentOutOfRangeException(nameof(SwingDirection));
        }
    }
}
