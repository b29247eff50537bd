/*
 * Holds the measurements of one flat assembly and rejects bad values at construction. Area,
 * perimeter, length and width must be finite and strictly positive, and the edge-band area must be
 * finite and not negative. All properties are get-only, so a built instance always holds checked
 * values.
 */
namespace TordaVel.Materials;

public sealed record PlanarAssemblyMeasurement
{
	public PlanarAssemblyMeasurement(
		double areaSquareMeters,
		double perimeterMeters,
		double lengthMeters,
		double widthMeters,
		double edgeBandAreaSquareMeters = 0)
	{
		ValidatePositive(areaSquareMeters, nameof(areaSquareMeters));
		ValidatePositive(perimeterMeters, nameof(perimeterMeters));
		ValidatePositive(lengthMeters, nameof(lengthMeters));
		ValidatePositive(widthMeters, nameof(widthMeters));
		// Zero is accepted here to match the default for assemblies without edge banding. NaN,
		// infinity and negative values throw.
		if (!double.IsFinite(edgeBandAreaSquareMeters) || edgeBandAreaSquareMeters < 0)
		{
			throw new ArgumentOutOfRangeException(
				nameof(edgeBandAreaSquareMeters));
		}

		AreaSquareMeters = areaSquareMeters;
		PerimeterMeters = perimeterMeters;
		LengthMeters = lengthMeters;
		WidthMeters = widthMeters;
		EdgeBandAreaSquareMeters = edgeBandAreaSquareMeters;
	}

	public double AreaSquareMeters { get; }

	public double PerimeterMeters { get; }

	public double LengthMeters { get; }

	public double WidthMeters { get; }

	public double EdgeBandAreaSquareMeters { get; }

	/// <summary>
	/// NaN fails IsFinite, so it throws along with infinities, zero and negative values.
	/// </summary>
	private static void ValidatePositive(double value, string parameterName)
	{
		if (!double.IsFinite(value) || value <= 0)
		{
			throw new ArgumentOutOfRangeException(parameterName);
		}
	}
}
