/*
 * A layer of one material with a thickness in metres; the constructor requires a non-empty
 * identifier and a thickness above zero.
 */
namespace TordaVel.Materials;

public sealed record MaterialLayer
{
    public MaterialLayer(Guid materialId, double thicknessMeters)
    {
        if (materialId == Guid.Empty)
        {
            throw new ArgumentException("A material identifier is required.", nameof(materialId));
        }

        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(thicknessMeters);

        MaterialId = materialId;
        ThicknessMeters = thicknessMeters;
    }

    public Guid MaterialId { get; }

    public double ThicknessMeters { get; }
}
