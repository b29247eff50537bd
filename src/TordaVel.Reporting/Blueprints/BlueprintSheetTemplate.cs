/*
 * Holds one sheet template and checks every rule once, in the constructor. Every part must be
 * present, the id non-empty, the name not blank and the revision capacity at least 1. The border,
 * the title block and its approval-stamp region must each fit inside the printable area that the
 * margins leave on the sheet size. All properties are get-only, so changing any part means
 * building a new instance, which runs these checks again.
 */
using System.Text.Json.Serialization;

namespace TordaVel.Reporting.Blueprints;

/// <summary>
/// Immutable project-owned sheet definition.
/// </summary>
public sealed record BlueprintSheetTemplate
{
    public BlueprintSheetTemplate(
        Guid id,
        string name,
        SheetSize size,
        SheetMargins margins,
        SheetBorderDefinition border,
        TitleBlockDefinition titleBlock,
        PrintStyle printStyle,
        ViewportScale defaultScale,
        int revisionCapacity)
    {
        if (id == Guid.Empty) throw new ArgumentException("A sheet-template identifier is required.", nameof(id));
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(size);
        ArgumentNullException.ThrowIfNull(margins);
        ArgumentNullException.ThrowIfNull(border);
        ArgumentNullException.ThrowIfNull(titleBlock);
        ArgumentNullException.ThrowIfNull(printStyle);
        ArgumentNullException.ThrowIfNull(defaultScale);
        if (revisionCapacity < 1) throw new ArgumentOutOfRangeException(nameof(revisionCapacity));
        // The printable area is computed once and reused for all three containment checks; each
        // check throws with its own message and parameter name.
        var printable = margins.GetPrintableArea(size);
        if (!printable.Contains(border.Bounds)) throw new ArgumentException("The sheet border must fit inside the printable area.", nameof(border));
        if (!printable.Contains(titleBlock.Bounds)) throw new ArgumentException("The title block must fit inside the printable area.", nameof(titleBlock));
        if (!printable.Contains(titleBlock.ApprovalStampRegion)) throw new ArgumentException("The approval-stamp region must fit inside the printable area.", nameof(titleBlock));
        Id = id;
        // Trimming happens only after the blank check, so the stored name always has at least one
        // visible character.
        Name = name.Trim();
        Size = size;
        Margins = margins;
        Border = border;
        TitleBlock = titleBlock;
        PrintStyle = printStyle;
        DefaultScale = defaultScale;
        RevisionCapacity = revisionCapacity;
    }

    public Guid Id { get; }
    public string Name { get; }
    public SheetSize Size { get; }
    public SheetMargins Margins { get; }
    public SheetBorderDefinition Border { get; }
    public TitleBlockDefinition TitleBlock { get; }
    public PrintStyle PrintStyle { get; }
    public ViewportScale DefaultScale { get; }
    public int RevisionCapacity { get; }
}
