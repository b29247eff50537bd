/*
 * Maps HVAC elements to 2D drawing primitives and layer names. HvacDrawingStyle holds validated
 * stroke widths and role colours; HvacDrawingProvider.Create dispatches on the element's concrete
 * type, choosing colours from the given style or Default. Ducts become line segments between their
 * points, with vertex dots for round and flexible ducts; registers and equipment get their
 * footprint plus two crossing centre lines rotated with the device; thermostats are circles and
 * zones filled polygons. LayerName is a separate static mapping that throws for element kinds that
 * Create would silently skip.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;

namespace TordaVel.Drawing;

/// <summary>Architectural display colors and stroke widths for major HVAC network roles.</summary>
public sealed record HvacDrawingStyle {
  /// <summary>
  /// Stroke widths must be finite and positive or construction throws; colours are stored without
  /// any check.
  /// </summary>
  public HvacDrawingStyle(
    DrawingColor supplyDuctColor,
    DrawingColor returnDuctColor,
    DrawingColor exhaustDuctColor,
    DrawingColor freshAirDuctColor,
    DrawingColor supplyRegisterColor,
    DrawingColor returnRegisterColor,
    DrawingColor equipmentColor,
    DrawingColor thermostatColor,
    DrawingColor zoneColor,
    double ductStrokeWidth = 1.4,
    double flexDuctStrokeWidth = 1.1,
    double deviceStrokeWidth = 1.35) {
    ValidateStroke(ductStrokeWidth, nameof(ductStrokeWidth));
    ValidateStroke(flexDuctStrokeWidth, nameof(flexDuctStrokeWidth));
    ValidateStroke(deviceStrokeWidth, nameof(deviceStrokeWidth));
    SupplyDuctColor = supplyDuctColor;
    ReturnDuctColor = returnDuctColor;
    ExhaustDuctColor = exhaustDuctColor;
    FreshAirDuctColor = freshAirDuctColor;
    SupplyRegisterColor = supplyRegisterColor;
    ReturnRegisterColor = returnRegisterColor;
    EquipmentColor = equipmentColor;
    ThermostatColor = thermostatColor;
    ZoneColor = zoneColor;
    DuctStrokeWidth = ductStrokeWidth;
    FlexDuctStrokeWidth = flexDuctStrokeWidth;
    DeviceStrokeWidth = deviceStrokeWidth;
  }

  /// <summary>
  /// Supply ducts and supply registers share one colour here, as do return ducts and return
  /// registers; equipment and zone colours are separate.
  /// </summary>
  public static HvacDrawingStyle Default { get; } = new(
    new DrawingColor(55, 145, 245, 255),
    new DrawingColor(165, 110, 225, 255),
    new DrawingColor(165, 170, 180, 255),
    new DrawingColor(80, 185, 150, 255),
    new DrawingColor(55, 145, 245, 255),
    new DrawingColor(165, 110, 225, 255),
    new DrawingColor(190, 195, 200, 255),
    new DrawingColor(245, 190, 65, 255),
    new DrawingColor(75, 150, 190, 70));

  public DrawingColor SupplyDuctColor { get; }
  public DrawingColor ReturnDuctColor { get; }
  public DrawingColor ExhaustDuctColor { get; }
  public DrawingColor FreshAirDuctColor { get; }
  public DrawingColor SupplyRegisterColor { get; }
  public DrawingColor ReturnRegisterColor { get; }
  public DrawingColor EquipmentColor { get; }
  public DrawingColor ThermostatColor { get; }
  public DrawingColor ZoneColor { get; }
  public double DuctStrokeWidth { get; }
  public double FlexDuctStrokeWidth { get; }
  public double DeviceStrokeWidth { get; }

  private static void ValidateStroke(double value, string parameterName) {
    if (!double.IsFinite(value) || value <= 0) throw new ArgumentOutOfRangeException(parameterName);
  }
}

/// <summary>Draws HVAC elements as 2D primitives.</summary>
public sealed class HvacDrawingProvider {
  public IReadOnlyList<DrawingPrimitive> Create(HvacElement element, Guid layerId, HvacDrawingStyle? style = null) {
    ArgumentNullException.ThrowIfNull(element);
    if (layerId == Guid.Empty) throw new ArgumentException("An HVAC layer is required.", nameof(layerId));
    // A null style falls back to the shared Default instance.
    var resolved = style ?? HvacDrawingStyle.Default;
    // Unrecognised element types yield an empty list, while a duct whose air path is none of the
    // four known kinds throws from CreateDuct.
    return element switch {
      DuctRun duct => CreateDuct(duct, layerId, resolved),
      SupplyRegister register => CreateRegister(register, layerId, resolved.SupplyRegisterColor, resolved.DeviceStrokeWidth),
      ReturnRegister register => CreateRegister(register, layerId, resolved.ReturnRegisterColor, resolved.DeviceStrokeWidth),
      AirHandler equipment => CreateEquipment(equipment, layerId, resolved.EquipmentColor, resolved.DeviceStrokeWidth),
      Condenser equipment => CreateEquipment(equipment, layerId, resolved.EquipmentColor, resolved.DeviceStrokeWidth),
      Thermostat thermostat => CreateThermostat(thermostat, layerId, resolved.ThermostatColor, resolved.DeviceStrokeWidth),
      HvacZone zone => CreateZone(zone, layerId, resolved.ZoneColor),
      _ => Array.Empty<DrawingPrimitive>()
    };
  }

  /// <summary>
  /// Ducts are split into four layers by air path; a duct with any other air path, or an unlisted
  /// element type, falls through to the throw.
  /// </summary>
  public static string LayerName(HvacElement element) => element switch {
    DuctRun { Duct.AirPath: HvacAirPathKind.Supply } => "HVAC - Supply Ducts",
    DuctRun { Duct.AirPath: HvacAirPathKind.Return } => "HVAC - Return Ducts",
    DuctRun { Duct.AirPath: HvacAirPathKind.Exhaust } => "HVAC - Exhaust Ducts",
    DuctRun { Duct.AirPath: HvacAirPathKind.FreshAir } => "HVAC - Fresh Air Ducts",
    SupplyRegister or ReturnRegister => "HVAC Registers",
    AirHandler or Condenser => "HVAC Equipment",
    Thermostat => "HVAC Controls",
    HvacZone => "HVAC Zones",
    _ => throw new ArgumentOutOfRangeException(nameof(element))
  };

  private static IReadOnlyList<DrawingPrimitive> CreateDuct(DuctRun duct, Guid layerId, HvacDrawingStyle style) {
    var color = duct.Duct.AirPath switch {
      HvacAirPathKind.Supply => style.SupplyDuctColor,
      HvacAirPathKind.Return => style.ReturnDuctColor,
      HvacAirPathKind.Exhaust => style.ExhaustDuctColor,
      HvacAirPathKind.FreshAir => style.FreshAirDuctColor,
      _ => throw new ArgumentOutOfRangeException()
    };
    // Flexible ducts use the thinner flex stroke; every other shape uses the regular duct stroke.
    var stroke = duct.Duct.Shape == HvacDuctShape.Flex ? style.FlexDuctStrokeWidth : style.DuctStrokeWidth;
    // A polyline of n points yields n - 1 segments; with zero or one point the loop does not run
    // and no segments are added.
    var result = new List<DrawingPrimitive>(duct.Geometry.Points.Count);
    for (var index = 0; index < duct.Geometry.Points.Count - 1; index++)
      result.Add(new LineDrawingPrimitive(Guid.NewGuid(), duct.Id, layerId,
        new LineSegment(duct.Geometry.Points[index], duct.Geometry.Points[index + 1]), color, stroke));
    // Round and flexible ducts also get a filled dot at every point. Radius is the larger of 12%
    // of the duct diameter and 2% of the stroke: diameter 0.3 gives 0.036, beating 1.4 * 0.02 =
    // 0.028.
    if (duct.Duct.Shape is HvacDuctShape.Round or HvacDuctShape.Flex) foreach (var point in duct.Geometry.Points)
      result.Add(new CircleDrawingPrimitive(Guid.NewGuid(), duct.Id, layerId,
        new Circle(point, Math.Max(duct.Geometry.DiameterMeters * 0.12, stroke * 0.02)), true, color, stroke));
    return result;
  }

  private static IReadOnlyList<DrawingPrimitive> CreateRegister(HvacDevice register, Guid layerId, DrawingColor color, double stroke) {
    var primitives = new List<DrawingPrimitive> {
      new PolygonDrawingPrimitive(Guid.NewGuid(), register.Id, layerId, register.Geometry.Footprint, false, color,
        stroke)
    };
    // The two calls add a horizontal and a vertical line through the centre, forming a cross
    // inside the outline.
    AddCenterBlade(primitives, register, layerId, color, true);
    AddCenterBlade(primitives, register, layerId, color, false);
    return primitives;
  }

  private static IReadOnlyList<DrawingPrimitive> CreateEquipment(HvacDevice equipment, Guid layerId, DrawingColor color, double stroke) {
    var primitives = new List<DrawingPrimitive> {
      new PolygonDrawingPrimitive(Guid.NewGuid(), equipment.Id, layerId, equipment.Geometry.Footprint, true, color,
        stroke)
    };
    AddCenterBlade(primitives, equipment, layerId, new DrawingColor(70, 75, 85, 255), true);
    AddCenterBlade(primitives, equipment, layerId, new DrawingColor(70, 75, 85, 255), false);
    return primitives;
  }

  private static IReadOnlyList<DrawingPrimitive> CreateThermostat(Thermostat thermostat, Guid layerId, DrawingColor color, double stroke) {
    // The radius follows the smaller footprint side: width 0.12 and depth 0.08 give 0.04.
    var radius = Math.Min(thermostat.Geometry.WidthMeters, thermostat.Geometry.DepthMeters) / 2.0;
    return [new CircleDrawingPrimitive(Guid.NewGuid(), thermostat.Id, layerId, new Circle(thermostat.Geometry.Center, radius), true, color,
      stroke)];
  }

  private static IReadOnlyList<DrawingPrimitive> CreateZone(HvacZone zone, Guid layerId, DrawingColor color) =>
    [new PolygonDrawingPrimitive(Guid.NewGuid(), zone.Id, layerId, zone.Geometry.Footprint, true, color, 1)];

  private static void AddCenterBlade(ICollection<DrawingPrimitive> primitives, HvacDevice device, Guid layerId,
                                     DrawingColor color, bool horizontal) {
    var center = device.Geometry.Center;
    var halfX = horizontal ? device.Geometry.WidthMeters * 0.32 : 0;
    var halfY = horizontal ? 0 : device.Geometry.DepthMeters * 0.32;
    primitives.Add(new LineDrawingPrimitive(Guid.NewGuid(), device.Id, layerId,
      new LineSegment(Rotate(device, center.X - halfX, center.Y - halfY), Rotate(device, center.X + halfX, center.Y + halfY)),
      color, 0.7));
  }

  private static Point2D Rotate(HvacDevice device, double x, double y) {
    var center = device.Geometry.Center;
    // The device rotation is given in degrees and converted to radians for Math.Cos and Math.Sin.
    var radians = device.Geometry.RotationDegrees * Math.PI / 180.0;
    var cosine = Math.Cos(radians);
    var sine = Math.Sin(radians);
    var dx = x - center.X;
    var dy = y - center.Y;
    // Standard 2D rotation of the offset about the centre: at 90 degrees an offset of (1, 0)
    // becomes (0, 1).
    return new Point2D(center.X + dx * cosine - dy * sine, center.Y + dx * sine + dy * cosine);
  }
}
