/*
 * An archway is a framed opening without a leaf, hosted in a wall. It reuses the door
 * framed-opening assembly, so its cut is sized from the door framing's rough width and height and
 * starts at the floor, and it is priced like a door opening. Its shape (square or curved) is kept
 * only as the custom property "ArchwayKind", written by CreateKindProperty and read back by Kind.
 * Size changes go through the internal Resize, because ReplaceConstruction always throws.
 */
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

/// <summary>
/// Hosted opening element whose assembly is always a DoorAssembly; the constructor is private, so
/// instances come only from Create.
/// </summary>
public sealed class Archway : WallOpening
{
    /// <summary>
    /// Key of the custom property that stores the shape; Create drops any caller entry with this
    /// name regardless of case before adding its own.
    /// </summary>
    public const string KindPropertyName = "ArchwayKind";

    private Archway(BuildingElementDefinition definition, Guid hostWallId)
        : base(definition, hostWallId)
    {
        // This check is what makes the cast in ConstructionAssembly valid for the object's whole
        // life.
        if (definition.ConstructionAssembly is not DoorAssembly)
        {
            throw new ArgumentException("Archways require a DoorAssembly.", nameof(definition));
        }
    }

    /// <summary>
    /// Hides the base property so callers get the framing specification without casting.
    /// </summary>
    public new DoorAssembly ConstructionAssembly => (DoorAssembly)base.ConstructionAssembly;

    /// <summary>
    /// A missing property or a value that does not parse gives Square, and matching ignores case,
    /// so "square" and "SQUARE" both read as Square.
    /// </summary>
    public ArchwayKind Kind =>
        CustomProperties.TryGetValue(KindPropertyName, out var value)
        && Enum.TryParse<ArchwayKind>(value.Value, ignoreCase: true, out var kind)
            ? kind
            : ArchwayKind.Square;

    /// <summary>
    /// The cut may move along the wall, but its width and height must equal the assembly's rough
    /// width and height within GeometryTolerance, and its sill must stay at zero.
    /// </summary>
    public override void ReplaceGeometry(IGeometry geometry, string modifiedBy)
    {
        if (geometry is not WallOpeningGeometry openingGeometry)
        {
            throw new ArgumentException("Archway geometry must be hosted opening geometry.", nameof(geometry));
        }

        var framing = ConstructionAssembly.Specification.Framing;
        if (!GeometryTolerance.NearlyEqual(openingGeometry.Cut.WidthMeters, framing.RoughWidthMeters)
            || !GeometryTolerance.NearlyEqual(openingGeometry.Cut.HeightMeters, framing.RoughHeightMeters)
            || !GeometryTolerance.NearlyEqual(openingGeometry.Cut.SillHeightMeters, 0))
        {
            throw new ArgumentException("Archway geometry must match its assembly rough opening.", nameof(geometry));
        }

        base.ReplaceGeometry(openingGeometry, modifiedBy);
    }

    /// <summary>
    /// Always throws; a new assembly can only be applied through the internal Resize.
    /// </summary>
    public override void ReplaceConstruction(ConstructionAssembly assembly, string modifiedBy)
    {
        throw new InvalidOperationException(
            "Hosted archway assembly replacement must be performed through the placement service.");
    }

    /// <summary>
    /// Validates the definition first, then adds the cut to the host wall's geometry before the
    /// element exists, so the wall already carries the opening when the constructor runs.
    /// </summary>
    public static Archway Create(ArchwayDefinition definition, Wall hostWall)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(hostWall);
        definition.Validate();

        var framing = definition.Assembly.Specification.Framing;
        // The cut takes the element's own id, and its sill height is fixed at zero so the opening
        // starts at the floor.
        var cut = new WallOpeningCut(
            definition.Id,
            definition.DistanceFromWallStartMeters,
            framing.RoughWidthMeters,
            framing.RoughHeightMeters,
            0d,
            definition.MinimumClearanceMeters);
        hostWall.Geometry.AddOpening(cut);

        var geometry = new WallOpeningGeometry(hostWall, cut);
        // The framing takeoff depends on the host wall's height and stud spacing, so the same
        // assembly can cost differently in another wall.
        var takeoff = definition.Assembly.CalculateFramingRequirements(hostWall.Height, hostWall.StudSpacing);
        // The result holds exactly one ArchwayKind entry, taken from definition.Kind; a caller
        // entry such as "archwaykind" is discarded.
        var properties = definition.CustomProperties
            .Where(property => !string.Equals(property.Name, KindPropertyName, StringComparison.OrdinalIgnoreCase))
            .Append(CreateKindProperty(definition.Kind))
            .ToArray();
        return new Archway(new BuildingElementDefinition
        {
            Id = definition.Id,
            Name = definition.Name,
            Category = ElementCategory.Archway,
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

    public static CustomProperty CreateKindProperty(ArchwayKind kind)
    {
        // Rejects numeric casts that name no declared member.
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }

        return new CustomProperty(KindPropertyName, kind.ToString(), PropertyDataType.Text);
    }

    /// <summary>
    /// Checks nothing and does not touch the wall's opening list; the caller must already have
    /// placed a cut that matches the new assembly.
    /// </summary>
    internal void Resize(Wall hostWall, DoorAssembly assembly, WallOpeningCut cut, string modifiedBy)
    {
        var geometry = new WallOpeningGeometry(hostWall, cut);
        var takeoff = assembly.CalculateFramingRequirements(hostWall.Height, hostWall.StudSpacing);
        UpdateConstructionGeometryAndCost(assembly, geometry, CalculateCost(assembly, takeoff), modifiedBy);
    }
}

/// <summary>
/// Editable definition used to create a hosted archway.
/// </summary>
public sealed record ArchwayDefinition
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required double DistanceFromWallStartMeters { get; init; }
    /// <summary>
    /// Defaults to 0.1 meters; it is passed to the cut unchanged.
    /// </summary>
    public double MinimumClearanceMeters { get; init; } = 0.1;
    public required DoorAssembly Assembly { get; init; }
    /// <summary>
    /// Left unset, this is the enum's zero value, which Validate still checks against the declared
    /// members.
    /// </summary>
    public ArchwayKind Kind { get; init; }
    public required ThermalProperties ThermalProperties { get; init; }
    public required FireRating FireRating { get; init; }
    public IReadOnlyCollection<CustomProperty> CustomProperties { get; init; } = [];
    public required UserMetadata UserMetadata { get; init; }
    public BimCompatibilityData BimCompatibility { get; init; } = BimCompatibilityData.CreateDefault();

    internal void Validate()
    {
        if (Id == Guid.Empty)
        {
            throw new ArgumentException("An archway identifier is required.", nameof(Id));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(Name);
        // Zero is allowed, so an opening may start exactly at the wall start, while NaN, infinity
        // and negative distances throw.
        if (!double.IsFinite(DistanceFromWallStartMeters) || DistanceFromWallStartMeters < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(DistanceFromWallStartMeters));
        }

        if (!double.IsFinite(MinimumClearanceMeters) || MinimumClearanceMeters < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(MinimumClearanceMeters));
        }

        // Assembly and UserMetadata are required members, but they can still be set to null, so
        // they are checked here.
        ArgumentNullException.ThrowIfNull(Assembly);
        ArgumentNullException.ThrowIfNull(UserMetadata);
        if (!Enum.IsDefined(Kind))
        {
            throw new ArgumentOutOfRangeException(nameof(Kind));
        }
    }
}
