/*
 * Maps a fixed set of category codes to readable names. Codes match without regard to case or
 * surrounding spaces, and the code list is offered in a stable sorted order.
 */
namespace TordaVel.Materials;

public static class MaterialCategoryCodes
{
    private static readonly IReadOnlyDictionary<string, string> names =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["FRAMING"] = "Framing Lumber",
            ["SHEET"] = "Sheet Goods",
            ["DRYWALL"] = "Drywall",
            ["INSULATION"] = "Insulation",
            ["ROOFING"] = "Roofing",
            ["CONCRETE"] = "Concrete",
            ["REBAR"] = "Reinforcing Steel",
            ["FASTENER"] = "Fasteners",
            ["PAINT"] = "Paint",
            ["DOOR"] = "Doors",
            ["WINDOW"] = "Windows",
            ["FLOORING"] = "Flooring",
            ["SIDING"] = "Siding",
            ["TRIM"] = "Trim",
            ["SEALANT"] = "Sealants and Adhesives",
            ["FLASHING"] = "Flashing",
            ["ELECTRICAL"] = "Electrical"
        };

    /// <summary>
    /// Sorted once by ordinal comparison when the class initializes, so the order depends on
    /// neither dictionary order nor culture.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
        names.Keys.Order(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// The code is trimmed before lookup, so " rebar " finds REBAR and yields Reinforcing Steel.
    /// Blank input sets name to an empty string, while an unknown code leaves it null from
    /// TryGetValue; both cases return false.
    /// </summary>
    public static bool TryGetName(string code, out string name)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            name = string.Empty;
            return false;
        }

        return names.TryGetValue(code.Trim(), out name);
    }
}
