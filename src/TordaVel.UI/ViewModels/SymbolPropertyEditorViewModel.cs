/*
 * Lets the user edit one placed symbol's name and placement as text fields, then checks them and
 * hands a new placement to a callback supplied by the caller. The constructor fills the fields
 * from the symbol. It converts stored lengths to the project's unit format and radians to degrees.
 * Apply parses the fields back and stops at the first failed check, leaving a message in Status.
 * SymbolPreviewItem is a flat drawing record whose Kind tells which of its shape fields matter.
 */
using System.Globalization;
using System.Windows.Input;
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;
using TordaVel.Drawing;
using TordaVel.Geometry;

namespace TordaVel.UI.ViewModels;

/// <summary>
/// Only the factory methods can build an item because the constructor is private. Fields a shape
/// does not use keep their defaults: zero, null, the default stroke colour, a "Transparent" fill
/// and a thickness of 1.
/// </summary>
public sealed record SymbolPreviewItem
{
    private SymbolPreviewItem(
        string kind,
        double x1 = 0,
        double y1 = 0,
        double x2 = 0,
        double y2 = 0,
        double width = 0,
        double height = 0,
        string? data = null,
        string? text = null,
        string stroke = "#FFE5E7EB",
        string fill = "Transparent",
        double strokeThickness = 1)
    {
        Kind = kind;
        X1 = x1;
        Y1 = y1;
        X2 = x2;
        Y2 = y2;
        Width = width;
        Height = height;
        Data = data;
        Text = text;
        Stroke = stroke;
        Fill = fill;
        StrokeThickness = strokeThickness;
    }

    public string Kind { get; }
    public double X1 { get; }
    public double Y1 { get; }
    public double X2 { get; }
    public double Y2 { get; }
    public double Width { get; }
    public double Height { get; }
    public string? Data { get; }
    public string? Text { get; }
    public string Stroke { get; }
    public string Fill { get; }
    public double StrokeThickness { get; }

    public static SymbolPreviewItem Line(double x1, double y1, double x2, double y2, string stroke, double strokeThickness) =>
        new("Line", x1: x1, y1: y1, x2: x2, y2: y2, stroke: stroke, strokeThickness: strokeThickness);
    /// <summary>
    /// Rectangle and Ellipse store their top-left corner in X1/Y1, and leave X2/Y2 at zero.
    /// </summary>
    public static SymbolPreviewItem Rectangle(double x, double y, double width, double height, string stroke, string fill, double strokeThickness) =>
        new("Rectangle", x1: x, y1: y, width: width, height: height, stroke: stroke, fill: fill, strokeThickness: strokeThickness);
    public static SymbolPreviewItem Ellipse(double x, double y, double width, double height, string stroke, string fill, double strokeThickness) =>
        new("Ellipse", x1: x, y1: y, width: width, height: height, stroke: stroke, fill: fill, strokeThickness: strokeThickness);
    public static SymbolPreviewItem Path(string data, string stroke, string fill, double strokeThickness) =>
        new("Path", data: data, stroke: stroke, fill: fill, strokeThickness: strokeThickness);
    /// <summary>
    /// Text reuses X1/Y1 as its anchor and always keeps the default thickness and fill.
    /// </summary>
    public static SymbolPreviewItem TextItem(double x, double y, string text, string stroke) =>
        new("Text", x1: x, y1: y, text: text, stroke: stroke);
}

/// <summary>
/// Name arrives trimmed, and the placement's rotation is in radians.
/// </summary>
public sealed record SymbolPropertyUpdate(Guid ElementId, string Name, SymbolPlacement Placement);

public sealed class SymbolPropertyEditorViewModel : ObservableObject
{
    /// <summary>
    /// Called only after every field passes validation. The view model never changes the symbol
    /// itself.
    /// </summary>
    private readonly Action<SymbolPropertyUpdate> apply;
    private readonly UnitDisplaySystem unitSystem;
    private bool mirrorX;
    private bool mirrorY;
    private string name = string.Empty;
    private string insertionX = string.Empty;
    private string insertionY = string.Empty;
    private string rotationDegrees = string.Empty;
    private string scaleX = string.Empty;
    private string scaleY = string.Empty;
    private string status = string.Empty;

    public SymbolPropertyEditorViewModel(SymbolElement symbol, UnitDisplaySystem unitSystem, Action<SymbolPropertyUpdate> apply)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        this.unitSystem = unitSystem;
        this.apply = apply ?? throw new ArgumentNullException(nameof(apply));
        ElementId = symbol.Id;
        SourceName = symbol.Definition.Name;
        Category = symbol.Definition.Category;
        Name = symbol.Name;
        InsertionX = Format(symbol.Placement.InsertionPoint.X);
        InsertionY = Format(symbol.Placement.InsertionPoint.Y);
        // Values are shown with at most three decimals. A scale of 1.23456 appears as "1.235", so
        // applying without edits stores 1.235.
        RotationDegrees = (symbol.Placement.RotationRadians * 180 / Math.PI).ToString("0.###", CultureInfo.InvariantCulture);
        ScaleX = symbol.Placement.ScaleX.ToString("0.###", CultureInfo.InvariantCulture);
        ScaleY = symbol.Placement.ScaleY.ToString("0.###", CultureInfo.InvariantCulture);
        MirrorX = symbol.Placement.MirrorX;
        MirrorY = symbol.Placement.MirrorY;
        ApplyCommand = new RelayCommand(Apply);
    }

    public Guid ElementId { get; }
    public string SourceName { get; }
    public string Category { get; }
    public ICommand ApplyCommand { get; }
    public string Name { get => name; set => SetProperty(ref name, value); }
    public string InsertionX { get => insertionX; set => SetProperty(ref insertionX, value); }
    public string InsertionY { get => insertionY; set => SetProperty(ref insertionY, value); }
    public string RotationDegrees { get => rotationDegrees; set => SetProperty(ref rotationDegrees, value); }
    public string ScaleX { get => scaleX; set => SetProperty(ref scaleX, value); }
    public string ScaleY { get => scaleY; set => SetProperty(ref scaleY, value); }
    public bool MirrorX { get => mirrorX; set => SetProperty(ref mirrorX, value); }
    public bool MirrorY { get => mirrorY; set => SetProperty(ref mirrorY, value); }
    /// <summary>
    /// Only Apply writes this, and only when a check fails.
    /// </summary>
    public string Status { get => status; private set => SetProperty(ref status, value); }

    private void Apply()
    {
        var cleanName = Name.Trim();
        if (cleanName.Length == 0)
        {
            Status = "Name is required.";
            return;
        }
        // Signed parsing allows negative coordinates. Because of short-circuiting, Y is not parsed
        // when X already fails.
        if (!TryParseSignedLength(InsertionX, out var x) || !TryParseSignedLength(InsertionY, out var y))
        {
            Status = "Insertion coordinates must use the active project unit format.";
            return;
        }
        // Checks run in order: rotation, ScaleX, ScaleY, then positivity. A negative rotation
        // passes, but a scale of 0 or -1 is rejected, since mirroring is carried by the
        // MirrorX/MirrorY flags.
        if (!TryParseDouble(RotationDegrees, out var rotationDegrees) || !TryParseDouble(ScaleX, out var scaleX) || !TryParseDouble(ScaleY, out var scaleY) || scaleX <= 0 || scaleY <= 0)
        {
            Status = "Rotation must be numeric and scale values must be greater than zero.";
            return;
        }
        // Converts degrees back to radians: 90 becomes π/2 ≈ 1.5708.
        var placement = new SymbolPlacement(new Point2D(x, y), rotationDegrees * Math.PI / 180, scaleX, scaleY, MirrorX, MirrorY);
        apply(new SymbolPropertyUpdate(ElementId, cleanName, placement));
    }

    private bool TryParseLength(string value, out double meters)
    {
        return MeasurementInputParser.TryParse(value, unitSystem == UnitDisplaySystem.Imperial ? DimensionUnitSystem.Architectural : DimensionUnitSystem.Metric, out meters);
    }

    /// <summary>
    /// Imperial projects read architectural input, and every other system reads metric. The result
    /// is in meters.
    /// </summary>
    private bool TryParseSignedLength(string value, out double meters)
    {
        return MeasurementInputParser.TryParseSigned(value, unitSystem == UnitDisplaySystem.Imperial ? DimensionUnitSystem.Architectural : DimensionUnitSystem.Metric, out meters);
    }

    /// <summary>
    /// Tries the invariant culture first and then the current culture. "1.5" parses on the first
    /// try. Under a comma-decimal culture, "1,5" fails the invariant parse because Float does not
    /// allow thousands separators, then reads as 1.5.
    /// </summary>
    private static bool TryParseDouble(string value, out double result) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result)
        || double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out result);

    /// <summary>
    /// Uses the same Imperial-to-architectural mapping as the parsers, so the fields are shown in
    /// the unit system Apply reads.
    /// </summary>
    private string Format(double meters)
    {
        var system = unitSystem == UnitDisplaySystem.Imperial ? DimensionUnitSystem.Architectural : DimensionUnitSystem.Metric;
        return new DimensionUnitFormat(system, 16).Format(meters);
    }
}
