/*
 * Holds a fixed catalogue of building-element categories as shared static instances, each with a
 * dotted code, a display name and an optional parent code that groups it, such as "Electrical" for
 * wires, outlets and panels. Because the type is a record, two categories with the same code, name
 * and parent compare equal, so a category built elsewhere with matching values equals the static
 * one. Top-level entries such as Wall have no parent.
 */
namespace TordaVel.BuildingModel;

/// <summary>Immutable building-element taxonomy entry.</summary>
public sealed record ElementCategory
{
    /// <summary>
    /// Each static instance is created once, on first access to the type, and every reader gets
    /// that same instance.
    /// </summary>
    public static ElementCategory Wall { get; } =
        new("Wall", "Wall");

    public static ElementCategory Floor { get; } =
        new("Floor", "Floor");

    public static ElementCategory Roof { get; } =
        new("Roof", "Roof");

    public static ElementCategory Foundation { get; } =
        new("Foundation", "Foundation");

    public static ElementCategory Door { get; } =
        new("Door", "Door", "Opening");

    public static ElementCategory Window { get; } =
        new("Window", "Window", "Opening");

    public static ElementCategory Archway { get; } =
        new("Archway", "Archway", "Opening");

    public static ElementCategory ElectricalWire { get; } =
        new("Electrical.Wire", "Electrical Wire", "Electrical");

    public static ElementCategory ElectricalOutlet { get; } =
        new("Electrical.Outlet", "Electrical Outlet", "Electrical");

    public static ElementCategory LightSwitch { get; } =
        new("Electrical.Switch", "Light Switch", "Electrical");

    public static ElementCategory LightFixture { get; } =
        new("Electrical.Light", "Light Fixture", "Electrical");

    public static ElementCategory FanFixture { get; } =
        new("Electrical.Fan", "Ceiling Fan Fixture", "Electrical");

    public static ElementCategory BreakerPanel { get; } =
        new("Electrical.Panel", "Breaker Panel", "Electrical");

    public static ElementCategory PlumbingPipe { get; } =
        new("Plumbing.Pipe", "Plumbing Pipe", "Plumbing");

    public static ElementCategory PlumbingFixture { get; } =
        new("Plumbing.Fixture", "Plumbing Fixture", "Plumbing");

    public static ElementCategory HvacDuct { get; } =
        new("HVAC.Duct", "HVAC Duct", "HVAC");

    public static ElementCategory HvacRegister { get; } =
        new("HVAC.Register", "HVAC Register", "HVAC");

    public static ElementCategory HvacEquipment { get; } =
        new("HVAC.Equipment", "HVAC Equipment", "HVAC");

    public static ElementCategory HvacThermostat { get; } =
        new("HVAC.Thermostat", "HVAC Thermostat", "HVAC");

    public static ElementCategory HvacZone { get; } =
        new("HVAC.Zone", "HVAC Zone", "HVAC");

    public static ElementCategory VerticalConnector { get; } =
        new("Vertical.Connector", "Vertical Connector", "Vertical");

    public static ElementCategory ImportedSymbol { get; } =
        new("Symbol.Imported2D", "Imported 2D Symbol", "Symbol");

    /// <summary>
    /// Parent codes are plain strings, not references to other entries; "Casework", like "Opening"
    /// or "HVAC", has no category instance of its own.
    /// </summary>
    public static ElementCategory Cabinet { get; } = new("Cabinet", "Cabinet", "Casework");

    /// <summary>
    /// Code and name are required and trimmed, and a blank parent code becomes null, so an empty or
    /// all-space parent means the same as omitting it.
    /// </summary>
    public ElementCategory(string code, string name, string? parentCode = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Code = code.Trim();
        Name = name.Trim();
        ParentCode = string.IsNullOrWhiteSpace(parentCode) ? null : parentCode.Trim();
    }

    /// <summary>
    /// The properties are get-only and set only in the constructor, so record equality compares the
    /// trimmed values; for example, new(" Wall ", "Wall") equals Wall.
    /// </summary>
    public string Code { get; }

    public string Name { get; }

    public string? ParentCode { get; }
}
