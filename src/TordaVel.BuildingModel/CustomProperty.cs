/*
 * Builds a named property whose text value must parse as its declared type. ValidateValue runs
 * before any property is assigned, so a bad value throws and no instance is created.
 */
using System.Globalization;

namespace TordaVel.BuildingModel;

public sealed record CustomProperty
{
    public CustomProperty(
        string name,
        string value,
        PropertyDataType dataType = PropertyDataType.Text,
        string? unit = null,
        string? propertySet = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(value);

        ValidateValue(value, dataType);

        Name = name.Trim();
        // Stored exactly as given, not trimmed. The integer, number and boolean parsers accept
        // surrounding whitespace, so ' 42 ' passes as Integer and keeps its spaces.
        Value = value;
        DataType = dataType;
        Unit = string.IsNullOrWhiteSpace(unit) ? null : unit.Trim();
        PropertySet = string.IsNullOrWhiteSpace(propertySet) ? null : propertySet.Trim();
    }

    public string Name { get; }

    public string Value { get; }

    public PropertyDataType DataType { get; }

    public string? Unit { get; }

    public string? PropertySet { get; }

    private static void ValidateValue(string value, PropertyDataType dataType)
    {
        var isValid = dataType switch
        {
            PropertyDataType.Text => true,
            PropertyDataType.Integer => long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _),
            PropertyDataType.Number => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var numeric)
                && double.IsFinite(numeric),
            PropertyDataType.Boolean => bool.TryParse(value, out _),
            PropertyDataType.DateTime => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out _),
            PropertyDataType.Identifier => Guid.TryParse(value, out _),
            _ => throw new ArgumentOutOfRangeException(nameof(dataType))
        };

        if (!isValid)
        {
            throw new ArgumentException($"Value is not valid for property type '{dataType}'.", nameof(value));
        }
    }
}
