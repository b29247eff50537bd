/*
 * Defines the blueprint annotation records, each built from a nonempty identifier and a sheet
 * rectangle plus its own validated payload. Every derived constructor passes its id through
 * RequireId in the base-constructor call, so a blank id is rejected before any payload checks run.
 * Text inputs are rejected when null or whitespace and then stored trimmed, and numeric sizes must
 * be finite and, where they are lengths, strictly positive. The attributes on the base record let
 * System.Text.Json write and read any annotation through the base type, using the
 * "$annotationType" property to pick the concrete record.
 */
using System.Text.Json.Serialization;

namespace TordaVel.Reporting.Blueprints;

/// <summary>
/// Human-authored blueprint metadata addressed by an integer sheet rectangle.
/// The record has no I/O members.
/// </summary>
/// <param name="Id">The stable annotation identifier.</param>
/// <param name="Bounds">The integer sheet rectangle occupied by the annotation.</param>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$annotationType")]
[JsonDerivedType(typeof(TextNoteAnnotation), "textNote")]
[JsonDerivedType(typeof(LeaderAnnotation), "leader")]
[JsonDerivedType(typeof(KeynoteAnnotation), "keynote")]
[JsonDerivedType(typeof(ElementTagAnnotation), "elementTag")]
[JsonDerivedType(typeof(ViewReferenceAnnotation), "viewReference")]
[JsonDerivedType(typeof(ScaleBarAnnotation), "scaleBar")]
[JsonDerivedType(typeof(MaterialHatchAnnotation), "materialHatch")]
[JsonDerivedType(typeof(RevisionCloudAnnotation), "revisionCloud")]
public abstract record BlueprintAnnotation(Guid Id, SheetRectangle Bounds)
{
    /// <summary>Gets the stable annotation identifier supplied by the document editor.</summary>
    public Guid Id { get; init; } = Id;

    /// <summary>Gets the integer sheet rectangle occupied by the annotation.</summary>
    public SheetRectangle Bounds { get; init; } = Bounds;

    /// <summary>Validates that an addressable annotation has a nonempty identifier.</summary>
    protected static Guid RequireId(Guid id)
    {
        // Guid.Empty is the only rejected value, so any other Guid passes unchanged. Because
        // derived constructors call this inside their base(...) argument, a blank id throws ahead
        // of every other argument check.
        return id != Guid.Empty ? id : throw new ArgumentException("An annotation identifier is required.", nameof(id));
    }
}

/// <summary>Text note expressed in sheet millimeters.</summary>
public sealed record TextNoteAnnotation : BlueprintAnnotation
{
    /// <summary>Creates an immutable text note from the trimmed text.</summary>
    public TextNoteAnnotation(Guid id, SheetRectangle bounds, string text, double textHeightMillimeters = 2.5d)
        : base(RequireId(id), bounds)
    {
        // Null throws ArgumentNullException, while empty or whitespace-only text throws
        // ArgumentException, so the trim below can never leave an empty note.
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        // IsFinite is needed because NaN <= 0 is false and would otherwise slip through. For
        // example, the default 2.5 passes, while 0, -1, NaN or infinity all throw.
        if (!double.IsFinite(textHeightMillimeters) || textHeightMillimeters <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(textHeightMillimeters));
        }

        // Surrounding whitespace is dropped, so "  Note 1 " is stored as "Note 1". Inner spacing
        // is kept as given.
        Text = text.Trim();
        TextHeightMillimeters = textHeightMillimeters;
    }

    /// <summary>Gets the note text.</summary>
    public string Text { get; }

    /// <summary>Gets the nominal text height in millimeters.</summary>
    public double TextHeightMillimeters { get; }
}

/// <summary>Text note with an anchored leader line.</summary>
public sealed record LeaderAnnotation : BlueprintAnnotation
{
    /// <summary>Creates an immutable leader annotation.</summary>
    public LeaderAnnotation(Guid id, SheetRectangle bounds, string text, SheetPoint anchor)
        : base(RequireId(id), bounds)
    {
        // The anchor point is not validated here, so any SheetPoint value is accepted and stored
        // as given.
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        Text = text.Trim();
        Anchor = anchor;
    }

    /// <summary>Gets the leader note text.</summary>
    public string Text { get; }

    /// <summary>Gets the drawing point touched by the leader.</summary>
    public SheetPoint Anchor { get; }
}

/// <summary>Keynote text keyed by a short document string.</summary>
public sealed record KeynoteAnnotation : BlueprintAnnotation
{
    /// <summary>Creates an immutable keynote annotation.</summary>
    public KeynoteAnnotation(Guid id, SheetRectangle bounds, string key, string text)
        : base(RequireId(id), bounds)
    {
        // Key is checked before text, so when both are blank the exception names key.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        // Both strings are trimmed only after both checks pass, so a failing text check leaves
        // nothing half-assigned.
        Key = key.Trim();
        Text = text.Trim();
    }

    /// <summary>Gets the keynote key.</summary>
    public string Key { get; }

    /// <summary>Gets the keynote text.</summary>
    public string Text { get; }
}

/// <summary>Tag for a stable model element identifier.</summary>
public sealed record ElementTagAnnotation : BlueprintAnnotation
{
    /// <summary>Creates an immutable element tag.</summary>
    public ElementTagAnnotation(Guid id, SheetRectangle bounds, Guid elementId, string tag)
        : base(RequireId(id), bounds)
    {
        // RequireId guards only the annotation's own id, so the tagged element's id needs this
        // separate check with its own message and parameter name.
        if (elementId == Guid.Empty)
        {
            throw new ArgumentException("A tagged element is required.", nameof(elementId));
        }

        // The tag is checked only after a valid element id, so an empty element id is reported
        // even when the tag is also blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(tag);
        ElementId = elementId;
        Tag = tag.Trim();
    }

    /// <summary>Gets the tagged model element identifier.</summary>
    public Guid ElementId { get; }

    /// <summary>Gets the display tag.</summary>
    public string Tag { get; }
}

/// <summary>Callout of a detail or section target by label.</summary>
public sealed record ViewReferenceAnnotation : BlueprintAnnotation
{
    /// <summary>Creates an immutable detail/section callout.</summary>
    public ViewReferenceAnnotation(
        Guid id,
        SheetRectangle bounds,
        BlueprintReferenceKind kind,
        string label,
        string targetSheetNumber)
        : base(RequireId(id), bounds)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetSheetNumber);
        // The enum value is stored without a range check, so a cast integer that matches no named
        // member is kept as is.
        Kind = kind;
        Label = label.Trim();
        // Only surrounding whitespace is removed, so " A-501 " becomes "A-501" and the inner text
        // is not normalized further.
        TargetSheetNumber = targetSheetNumber.Trim();
    }

    /// <summary>Gets the referenced detail/section kind.</summary>
    public BlueprintReferenceKind Kind { get; }

    /// <summary>Gets the detail or section label.</summary>
    public string Label { get; }

    /// <summary>Gets the trimmed sheet number containing the referenced view.</summary>
    public string TargetSheetNumber { get; }
}

/// <summary>User-editable graphic scale bar representing a real-world distance.</summary>
public sealed record ScaleBarAnnotation : BlueprintAnnotation
{
    /// <summary>Creates an immutable scale bar.</summary>
    public ScaleBarAnnotation(Guid id, SheetRectangle bounds, double representedMeters)
        : base(RequireId(id), bounds)
    {
        // Zero, negative, NaN and infinite lengths all throw, so a stored scale bar always
        // represents a positive finite distance, for example 5 metres.
        if (!double.IsFinite(representedMeters) || representedMeters <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(representedMeters));
        }

        RepresentedMeters = representedMeters;
    }

    /// <summary>Gets the real-world length represented by the graphic bar.</summary>
    public double RepresentedMeters { get; }
}

/// <summary>Editable hatch or diagonal material marker.</summary>
public sealed record MaterialHatchAnnotation : BlueprintAnnotation
{
    /// <summary>Creates an immutable material hatch metadata record.</summary>
    public MaterialHatchAnnotation(
        Guid id,
        SheetRectangle bounds,
        double spacingMillimeters = 3d,
        double angleDegrees = 45d)
        : base(RequireId(id), bounds)
    {
        // Spacing must be a positive finite value; the default 3 passes, while 0 throws because it
        // would leave no gap between hatch lines.
        if (!double.IsFinite(spacingMillimeters) || spacingMillimeters <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(spacingMillimeters));
        }

        // Only NaN and infinities are rejected, so any finite angle is stored unchanged, such as
        // -45 or 405, with no reduction into a 0–360 range.
        if (!double.IsFinite(angleDegrees))
        {
            throw new ArgumentOutOfRangeException(nameof(angleDegrees));
        }

        SpacingMillimeters = spacingMillimeters;
        AngleDegrees = angleDegrees;
    }

    /// <summary>Gets the line spacing in paper millimeters.</summary>
    public double SpacingMillimeters { get; }

    /// <summary>Gets the hatch angle in degrees.</summary>
    public double AngleDegrees { get; }
}

/// <summary>Editable revision-cloud metadata.</summary>
public sealed record RevisionCloudAnnotation : BlueprintAnnotation
{
    /// <summary>Creates an immutable revision cloud.</summary>
    public RevisionCloudAnnotation(
        Guid id,
        SheetRectangle bounds,
        string revisionDesignation,
        double arcRadiusMillimeters = 4d)
        : base(RequireId(id), bounds)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(revisionDesignation);
        // The designation is checked before the radius, so a blank designation is reported first.
        // A radius of 0, below 0, NaN or infinite then throws, and the default 4 passes.
        if (!double.IsFinite(arcRadiusMillimeters) || arcRadiusMillimeters <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(arcRadiusMillimeters));
        }

        // The trimmed designation keeps its inner text, so " Rev. 2 " is stored as "Rev. 2".
        RevisionDesignation = revisionDesignation.Trim();
        ArcRadiusMillimeters = arcRadiusMillimeters;
    }

    /// <summary>Gets the revision identifier such as A or Rev. 2.</summary>
    public string RevisionDesignation { get; }

    /// <summary>Gets the arc radius in millimeters.</summary>
    public double ArcRadiusMillimeters { get; }
}
