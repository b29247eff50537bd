/*
 * Defines four immutable, validated value records for a structural model: loads, supports, member
 * spans and load-path nodes. Each constructor checks its arguments first and throws
 * ArgumentException or ArgumentOutOfRangeException on the first bad one; it assigns properties
 * only after every check has passed. The records share no state and call no shared helpers. They
 * relate to each other and to other model elements only through Guid identifiers such as
 * SupportingElementId, ElementId and LevelId. Across all four, a required Guid may not be
 * Guid.Empty, and an optional Guid may be null but not Guid.Empty.
 */
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

/// <summary>
/// A gravity or lateral load belonging to a project-owned structural model.
/// </summary>
public sealed record StructuralLoad
{
    /// <summary>
    /// Creates a structural load.
    /// </summary>
    /// <param name="id">Stable project load identifier.</param>
    /// <param name="kind">Gravity or lateral classification.</param>
    /// <param name="direction">Global force direction.</param>
    /// <param name="magnitudeKilonewtons">Nonnegative force magnitude in kilonewtons.</param>
    /// <param name="name">Human-readable load label.</param>
    /// <param name="applicationPoint">Optional project-coordinate application point.</param>
    /// <param name="tributaryAreaSquareMeters">Optional nonnegative tributary area in square meters.</param>
    /// <param name="tributaryLengthMeters">Optional nonnegative tributary length in meters.</param>
    /// <param name="source">Data-origin confidence.</param>
    /// <param name="notes">Optional note.</param>
    public StructuralLoad(
        Guid id,
        StructuralLoadKind kind,
        StructuralLoadDirection direction,
        double magnitudeKilonewtons,
        string name,
        Point2D? applicationPoint = null,
        double? tributaryAreaSquareMeters = null,
        double? tributaryLengthMeters = null,
        StructuralDataSource source = StructuralDataSource.Unknown,
        string? notes = null)
    {
        // A default-initialized Guid equals Guid.Empty, so this check rejects an identifier that
        // was never assigned.
        if (id == Guid.Empty)
        {
            throw new ArgumentException("A structural load identifier is required.", nameof(id));
        }

        // ThrowIfNullOrWhiteSpace throws ArgumentNullException for null and ArgumentException for
        // empty or whitespace. Because it runs before the Trim below, that Trim never sees null
        // and never yields an empty name.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Zero is allowed here, so a 0.0 kN load is valid. NaN, infinities and negatives throw;
        // for example, -0.5 fails.
        ValidateNonNegative(magnitudeKilonewtons, nameof(magnitudeKilonewtons));
        // Null tributary values skip validation entirely. A supplied 0.0 passes, while -1.0 or NaN
        // throws.
        ValidateOptionalNonNegative(tributaryAreaSquareMeters, nameof(tributaryAreaSquareMeters));
        ValidateOptionalNonNegative(tributaryLengthMeters, nameof(tributaryLengthMeters));

        // Assignment starts only after every check, so a bad argument never leaves a half-filled
        // record behind.
        Id = id;
        Kind = kind;
        Direction = direction;
        MagnitudeKilonewtons = magnitudeKilonewtons;
        // The name is stored trimmed, so "  Dead load " becomes "Dead load". Record equality then
        // compares the trimmed text.
        Name = name.Trim();
        ApplicationPoint = applicationPoint;
        TributaryAreaSquareMeters = tributaryAreaSquareMeters;
        TributaryLengthMeters = tributaryLengthMeters;
        Source = source;
        // Whitespace-only notes collapse to null, so null, "" and "   " all produce equal records.
        // Other notes are stored trimmed.
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
    }

    /// <summary>Stable project load identifier.</summary>
    public Guid Id { get; }

    /// <summary>Gravity or lateral load classification.</summary>
    public StructuralLoadKind Kind { get; }

    /// <summary>Global force direction.</summary>
    public StructuralLoadDirection Direction { get; }

    /// <summary>Nonnegative magnitude in kilonewtons.</summary>
    public double MagnitudeKilonewtons { get; }

    /// <summary>Human-readable load label.</summary>
    public string Name { get; }

    /// <summary>Optional project-coordinate local application point.</summary>
    public Point2D? ApplicationPoint { get; }

    /// <summary>Optional nonnegative tributary area in square meters.</summary>
    public double? TributaryAreaSquareMeters { get; }

    /// <summary>Optional nonnegative tributary length in meters.</summary>
    public double? TributaryLengthMeters { get; }

    /// <summary>Data-origin confidence.</summary>
    public StructuralDataSource Source { get; }

    /// <summary>Optional trimmed note.</summary>
    public string? Notes { get; }

    /// <summary>
    /// NaN fails every comparison, so `value &lt; 0.0` alone would let NaN through. The
    /// double.IsFinite test catches NaN and both infinities first. Negative zero passes, since -0.0
    /// &lt; 0.0 is false.
    /// </summary>
    private static void ValidateNonNegative(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value < 0.0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    /// <summary>
    /// This wrapper lets a null optional value pass unchecked and sends a present value through the
    /// nonnegative rule.
    /// </summary>
    private static void ValidateOptionalNonNegative(double? value, string parameterName)
    {
        if (value is not null)
        {
            ValidateNonNegative(value.Value, parameterName);
        }
    }
}

/// <summary>
/// A declared support, bearing, restraint, or explicit unsupported condition.
/// </summary>
public sealed record StructuralSupport
{
    /// <summary>
    /// Creates a structural support. A supporting element identifier, when given,
    /// cannot be empty.
    /// </summary>
    /// <param name="id">Stable project support identifier.</param>
    /// <param name="kind">Support classification.</param>
    /// <param name="name">Human-readable support label.</param>
    /// <param name="supportingElementId">Supporting structural or framing element identifier.</param>
    /// <param name="location">Optional project-coordinate support location.</param>
    /// <param name="capacityKilonewtons">Optional nonnegative load capacity in kilonewtons.</param>
    /// <param name="source">Data-origin confidence.</param>
    /// <param name="notes">Optional note.</param>
    public StructuralSupport(
        Guid id,
        StructuralSupportKind kind,
        string name,
        Guid? supportingElementId = null,
        Point2D? location = null,
        double? capacityKilonewtons = null,
        StructuralDataSource source = StructuralDataSource.Unknown,
        string? notes = null)
    {
        // As with loads, a default Guid identifier is rejected.
        if (id == Guid.Empty)
        {
            throw new ArgumentException("A structural support identifier is required.", nameof(id));
        }

        // This is a lifted nullable comparison: null == Guid.Empty is false, so omitting the
        // element passes. Only a supplied Guid.Empty throws.
        if (supportingElementId == Guid.Empty)
        {
            throw new ArgumentException("A supporting element identifier cannot be empty.", nameof(supportingElementId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // The capacity may be null or zero; a negative, NaN or infinite value throws.
        ValidateOptionalNonNegative(capacityKilonewtons, nameof(capacityKilonewtons));

        Id = id;
        Kind = kind;
        Name = name.Trim();
        // Null here means no supporting element was declared; it is never Guid.Empty after the
        // check above.
        SupportingElementId = supportingElementId;
        Location = location;
        CapacityKilonewtons = capacityKilonewtons;
        Source = source;
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
    }

    /// <summary>Stable project support identifier.</summary>
    public Guid Id { get; }

    /// <summary>Support classification.</summary>
    public StructuralSupportKind Kind { get; }

    /// <summary>Human-readable support label.</summary>
    public string Name { get; }

    /// <summary>Supporting structural or framing element identifier when declared.</summary>
    public Guid? SupportingElementId { get; }

    /// <summary>Optional project-coordinate support location.</summary>
    public Point2D? Location { get; }

    /// <summary>Optional nonnegative load capacity in kilonewtons.</summary>
    public double? CapacityKilonewtons { get; }

    /// <summary>Data-origin confidence.</summary>
    public StructuralDataSource Source { get; }

    /// <summary>Optional trimmed note.</summary>
    public string? Notes { get; }

    /// <summary>
    /// This helper applies the same finite, nonnegative rule as the load's helpers, folded into one
    /// expression. Each record keeps its own private copy, so editing one leaves the others
    /// unchanged.
    /// </summary>
    private static void ValidateOptionalNonNegative(double? value, string parameterName)
    {
        if (value is not null && (!double.IsFinite(value.Value) || value.Value < 0.0))
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}

/// <summary>
/// A user-declared span belonging to a structural support or framing path.
/// </summary>
public sealed record StructuralSpan
{
    /// <summary>
    /// Creates a structural span. Length is required and must be finite and positive.
    /// </summary>
    /// <param name="id">Stable project span identifier.</param>
    /// <param name="name">Human-readable span label.</param>
    /// <param name="lengthMeters">Positive span length in meters.</param>
    /// <param name="memberRole">Structural role of the spanning member.</param>
    /// <param name="start">Optional project-coordinate start point.</param>
    /// <param name="end">Optional project-coordinate end point.</param>
    /// <param name="spacingMeters">Optional positive repeated-member spacing in meters.</param>
    /// <param name="source">Data-origin confidence.</param>
    /// <param name="notes">Optional note.</param>
    public StructuralSpan(
        Guid id,
        string name,
        double lengthMeters,
        StructuralMemberRole memberRole = StructuralMemberRole.Unknown,
        Point2D? start = null,
        Point2D? end = null,
        double? spacingMeters = null,
        StructuralDataSource source = StructuralDataSource.Unknown,
        string? notes = null)
    {
        // As in the other records, Guid.Empty is rejected as the span identifier.
        if (id == Guid.Empty)
        {
            throw new ArgumentException("A structural span identifier is required.", nameof(id));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Length must be strictly positive, unlike the load magnitude: 0.0 throws here, and so
        // does NaN. A length of 3.6 passes.
        ValidatePositive(lengthMeters, nameof(lengthMeters));
        // Spacing, when given, must also be strictly positive, so 0.0 throws. Null means no
        // spacing was declared.
        ValidateOptionalPositive(spacingMeters, nameof(spacingMeters));

        Id = id;
        Name = name.Trim();
        LengthMeters = lengthMeters;
        MemberRole = memberRole;
        // Start and End are stored as given; the constructor does not compare them with each other
        // or with LengthMeters.
        Start = start;
        End = end;
        SpacingMeters = spacingMeters;
        Source = source;
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
    }

    /// <summary>Stable project span identifier.</summary>
    public Guid Id { get; }

    /// <summary>Human-readable span label.</summary>
    public string Name { get; }

    /// <summary>Positive span length in meters.</summary>
    public double LengthMeters { get; }

    /// <summary>Structural role of the spanning member.</summary>
    public StructuralMemberRole MemberRole { get; }

    /// <summary>Optional project-coordinate start point.</summary>
    public Point2D? Start { get; }

    /// <summary>Optional project-coordinate end point.</summary>
    public Point2D? End { get; }

    /// <summary>Optional positive repeated-member spacing in meters.</summary>
    public double? SpacingMeters { get; }

    /// <summary>Data-origin confidence.</summary>
    public StructuralDataSource Source { get; }

    /// <summary>Optional trimmed note.</summary>
    public string? Notes { get; }

    /// <summary>
    /// The test uses `&lt;=`, so zero is rejected along with negatives. Values that are not finite
    /// fail before the comparison runs.
    /// </summary>
    private static void ValidatePositive(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value <= 0.0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    /// <summary>
    /// A null value is accepted unchanged; a present value must pass ValidatePositive.
    /// </summary>
    private static void ValidateOptionalPositive(double? value, string parameterName)
    {
        if (value is not null)
        {
            ValidatePositive(value.Value, parameterName);
        }
    }
}

/// <summary>
/// A declared node in the load path from a load through a supporting member.
/// </summary>
public sealed record LoadPathNode
{
    /// <summary>
    /// Creates a load-path node.
    /// </summary>
    /// <param name="id">Stable project node identifier.</param>
    /// <param name="elementId">Structural or framing element receiving load at this node.</param>
    /// <param name="memberRole">Structural role of the receiving member.</param>
    /// <param name="levelId">Optional level containing the element.</param>
    /// <param name="tributaryAreaSquareMeters">Optional nonnegative tributary area in square meters.</param>
    /// <param name="label">Optional trimmed display label.</param>
    public LoadPathNode(
        Guid id,
        Guid elementId,
        StructuralMemberRole memberRole,
        Guid? levelId = null,
        double? tributaryAreaSquareMeters = null,
        string? label = null)
    {
        // A default Guid node identifier is rejected.
        if (id == Guid.Empty)
        {
            throw new ArgumentException("A load path node identifier is required.", nameof(id));
        }

        // ElementId is not nullable, so every node must name a real receiving element; Guid.Empty
        // throws.
        if (elementId == Guid.Empty)
        {
            throw new ArgumentException("An element identifier is required.", nameof(elementId));
        }

        // The lifted comparison lets a null level pass and rejects only an explicit Guid.Empty.
        if (levelId == Guid.Empty)
        {
            throw new ArgumentException("A level identifier cannot be empty.", nameof(levelId));
        }

        // This inline check applies the same rule as the load's tributary area: null passes, and a
        // present value must be finite and at least zero. For example, 12.5 passes and -2.0
        // throws.
        if (tributaryAreaSquareMeters is not null
            && (!double.IsFinite(tributaryAreaSquareMeters.Value) || tributaryAreaSquareMeters.Value < 0.0))
        {
            throw new ArgumentOutOfRangeException(nameof(tributaryAreaSquareMeters));
        }

        Id = id;
        ElementId = elementId;
        MemberRole = memberRole;
        LevelId = levelId;
        TributaryAreaSquareMeters = tributaryAreaSquareMeters;
        // Unlike the other records there is no required name. A null or whitespace label is stored
        // as null; any other label is stored trimmed.
        Label = string.IsNullOrWhiteSpace(label) ? null : label.Trim();
    }

    /// <summary>Stable project node identifier.</summary>
    public Guid Id { get; }

    /// <summary>Receiving structural or framing element identifier.</summary>
    public Guid ElementId { get; }

    /// <summary>Structural role of the receiving member.</summary>
    public StructuralMemberRole MemberRole { get; }

    /// <summary>Optional level containing the receiving element.</summary>
    public Guid? LevelId { get; }

    /// <summary>Optional nonnegative tributary area in square meters.</summary>
    public double? TributaryAreaSquareMeters { get; }

    /// <summary>Optional trimmed display label.</summary>
    public string? Label { get; }
}
