/*
 * Holds one category code with its name and an optional parent code, all trimmed; a blank parent
 * is stored as null.
 */
namespace TordaVel.Materials;

public sealed record MaterialCategory
{
    public MaterialCategory(
        string code,
        string name,
        string parentCode = null)
    {
        // A code or name that is null, empty or whitespace throws before anything is stored.
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        Code = code.Trim();
        Name = name.Trim();
        ParentCode = string.IsNullOrWhiteSpace(parentCode)
            ? null
            : parentCode.Trim();
    }

    public string Code { get; }

    public string Name { get; }

    public string ParentCode { get; }
}
