/*
 * Declares immutable drawing commands for a plan sheet. Each command derives from one abstract
 * record that carries the optional clip rectangle, so commands of every kind can be held in one
 * collection and told apart by their concrete type.
 */
namespace TordaVel.Reporting.Blueprints;

/// <summary>
/// Record equality also checks the concrete type, so a line and a rectangle never compare equal
/// even with matching fields. ClipBounds takes part in every comparison.
/// </summary>
public abstract record BlueprintVectorCommand(
    SheetRectangle? ClipBounds);

public sealed record BlueprintLineCommand(
    SheetPoint Start,
    SheetPoint End,
    LineStyleDefinition Style,
    SheetRectangle? ClipBounds = null)
    : BlueprintVectorCommand(ClipBounds);

public sealed record BlueprintRectangleCommand(
    SheetRectangle Bounds,
    LineStyleDefinition Style,
    PrintColor? Fill = null,
    SheetRectangle? ClipBounds = null)
    : BlueprintVectorCommand(ClipBounds);

public sealed record BlueprintCircleCommand(
    SheetPoint Center,
    double RadiusMillimeters,
    LineStyleDefinition Style,
    PrintColor? Fill = null,
    SheetRectangle? ClipBounds = null)
    : BlueprintVectorCommand(ClipBounds);

public sealed record BlueprintTextCommand(
    string Text,
    SheetRectangle Bounds,
    double TextHeightMillimeters,
    PrintColor Color,
    bool AllowMultipleLines = true,
    SheetRectangle? ClipBounds = null)
    : BlueprintVectorCommand(ClipBounds);

public sealed record BlueprintImageCommand(
    string SourcePath,
    SheetRectangle Bounds,
    bool PreserveAspectRatio = true,
    SheetRectangle? ClipBounds = null)
    : BlueprintVectorCommand(ClipBounds);
