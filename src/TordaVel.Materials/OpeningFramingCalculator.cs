/*
 * Turns a door or window opening's specification and its host-wall geometry into seven
 * linear-meter material lines, each with a base quantity and a waste quantity. Calculate checks
 * the inputs, derives the framing, trim, flashing and sealant lengths, and builds each line
 * through Requirement, which picks the waste factor. The takeoff keeps the lines in a fixed order.
 * It can merge lines that share a material and unit, so the three stud lines on the framing
 * material collapse into one.
 */
namespace TordaVel.Materials;

public sealed record OpeningFramingTakeoff(
	MaterialRequirement Headers,
	MaterialRequirement KingStuds,
	MaterialRequirement JackStuds,
	MaterialRequirement CrippleStuds,
	MaterialRequirement Trim,
	MaterialRequirement Flashing,
	MaterialRequirement Sealant)
{
	public IReadOnlyList<MaterialRequirement> Components =>
	[
		Headers,
		KingStuds,
		JackStuds,
		CrippleStuds,
		Trim,
		Flashing,
		Sealant
	];

	/// <summary>
	/// Lines with no positive total are dropped before grouping. Base and waste are summed
	/// separately, so the merged line keeps both parts.
	/// </summary>
	public IReadOnlyList<MaterialRequirement> AggregateByMaterial()
	{
		return Components
			.Where(requirement => requirement.TotalQuantity > 0)
			.GroupBy(requirement => (requirement.MaterialId, requirement.Unit))
			.Select(group => new MaterialRequirement(
				group.Key.MaterialId,
				group.Key.Unit,
				group.Sum(requirement => requirement.BaseQuantity),
				group.Sum(requirement => requirement.WasteQuantity)))
			.ToArray();
	}
}

internal static class OpeningFramingCalculator
{
	public static OpeningFramingTakeoff Calculate(
		ConstructionAssembly assembly,
		OpeningFramingSpecification specification,
		double hostWallHeight,
		double hostStudSpacing,
		double sillHeight,
		bool isDoor)
	{
		ValidatePositive(hostWallHeight, nameof(hostWallHeight));
		ValidatePositive(hostStudSpacing, nameof(hostStudSpacing));
		if (!double.IsFinite(sillHeight) || sillHeight < 0)
		{
			throw new ArgumentOutOfRangeException(nameof(sillHeight));
		}

		var topOfHeader = sillHeight + specification.RoughHeightMeters +
			specification.HeaderDepthMeters;
		// The 1E-9 slack lets an opening and header that exactly fill the wall pass despite
		// rounding in the sum.
		if (topOfHeader > hostWallHeight + 1E-9)
		{
			throw new ArgumentException(
				"Opening and header exceed the host wall height.");
		}

		// For example, a rough width of 0.9 at 0.4 spacing gives Ceiling(2.25) - 1 = 2. That count
		// multiplies the cripple length below.
		var crippleStudCount = Math.Max(
			0,
			Math.Ceiling(specification.RoughWidthMeters / hostStudSpacing) - 1);
		// Max clamps this to zero when the header top overshoots the wall within the tolerance.
		var crippleLengthAboveHeader = Math.Max(0, hostWallHeight - topOfHeader);
		// Doors add no cripple length below the opening. For a window with wall 2.4, sill 0.9,
		// rough height 1.2 and header 0.2, there is 0.1 above plus 0.9 below, times 2 = 2.0.
		var crippleLengthBelowSill = isDoor ? 0 : sillHeight;
		// Door trim skips the bottom edge, while window trim runs the full nominal perimeter.
		var trimLength = isDoor
			? 2 * specification.NominalHeightMeters + specification.NominalWidthMeters
			: 2 * (
				specification.NominalWidthMeters + specification.NominalHeightMeters);
		var flashingLength = specification.RoughWidthMeters +
			2 * specification.RoughHeightMeters;
		var sealantLength = 2 * (
			specification.NominalWidthMeters + specification.NominalHeightMeters);

		return new OpeningFramingTakeoff(
			Requirement(
				assembly,
				specification.HeaderMaterialId,
				specification.RoughWidthMeters * specification.HeaderPlyCount,
				AssemblyComponentKind.Structural),
			Requirement(
				assembly,
				specification.FramingMaterialId,
				2 * hostWallHeight,
				AssemblyComponentKind.Structural),
			Requirement(
				assembly,
				specification.FramingMaterialId,
				2 * (sillHeight + specification.RoughHeightMeters),
				AssemblyComponentKind.Structural),
			Requirement(
				assembly,
				specification.FramingMaterialId,
				crippleStudCount * (crippleLengthAboveHeader + crippleLengthBelowSill),
				AssemblyComponentKind.Structural),
			Requirement(
				assembly,
				specification.TrimMaterialId,
				trimLength,
				AssemblyComponentKind.Finish),
			Requirement(
				assembly,
				specification.FlashingMaterialId,
				flashingLength,
				AssemblyComponentKind.Finish),
			Requirement(
				assembly,
				specification.SealantMaterialId,
				sealantLength,
				AssemblyComponentKind.Finish));
	}

	private static MaterialRequirement Requirement(
		ConstructionAssembly assembly,
		Guid materialId,
		double quantity,
		AssemblyComponentKind kind)
	{
		// A rule naming this material wins over a kind-wide rule with no material. With neither
		// rule, the factor is 0; otherwise, for example, 4.8 at factor 0.1 gives 0.48 waste.
		var materialSpecificRule = assembly.WasteFactors.FirstOrDefault(
			rule => rule.ComponentKind == kind && rule.MaterialId == materialId);
		var kindRule = materialSpecificRule ?? assembly.WasteFactors.FirstOrDefault(
			rule => rule.ComponentKind == kind && rule.MaterialId is null);
		var factor = kindRule?.Factor ?? 0;
		return new MaterialRequirement(
			materialId,
			MeasurementUnit.LinearMeter,
			quantity,
			quantity * factor);
	}

	private static void ValidatePositive(double value, string parameterName)
	{
		if (!double.IsFinite(value) || value <= 0)
		{
			throw new ArgumentOutOfRangeException(parameterName);
		}
	}
}
