/*
 * Holds the thresholds and the per-system and per-pipe result shapes used by plumbing checks. The
 * profile takes every threshold through its constructor and rejects any that is not a finite
 * positive number before storing them. It exposes the thresholds as read-only properties, so each
 * instance keeps valid values. The two result records carry aggregate counts and flows for a whole
 * system and hydraulic figures for one pipe.
 */
using System.Runtime.CompilerServices;
using TordaVel.BuildingModel;
using TordaVel.Geometry;

namespace TordaVel.Validation;

public sealed record PlumbingValidationProfile
{
    /// <summary>
    /// Built with every constructor default, so callers share one instance. Because the properties
    /// are get-only, that instance cannot be altered.
    /// </summary>
    public static PlumbingValidationProfile ResidentialDefault { get; } = new();

    public PlumbingValidationProfile(
        double minimumDrainSlope = 0.02,
        double minimumSupplyPressureKilopascals = 275d,
        double maximumSupplyVelocityMetersPerSecond = 2.4,
        double minimumSupplyDiameterMeters = 0.0127,
        double minimumDrainDiameterMeters = 0.0381,
        double minimumVentDiameterMeters = 0.03175,
        double hazenWilliamsCoefficient = 140d,
        double fittingEquivalentLengthDiameters = 30d,
        double minimumResidualPressureKilopascals = 140d)
    {
        // All nine checks run before any property is assigned, and the first invalid argument
        // throws with its parameter name.
        ValidatePositive(minimumDrainSlope, nameof(minimumDrainSlope));
        ValidatePositive(minimumSupplyPressureKilopascals, nameof(minimumSupplyPressureKilopascals));
        ValidatePositive(maximumSupplyVelocityMetersPerSecond, nameof(maximumSupplyVelocityMetersPerSecond));
        ValidatePositive(minimumSupplyDiameterMeters, nameof(minimumSupplyDiameterMeters));
        ValidatePositive(minimumDrainDiameterMeters, nameof(minimumDrainDiameterMeters));
        ValidatePositive(minimumVentDiameterMeters, nameof(minimumVentDiameterMeters));
        ValidatePositive(hazenWilliamsCoefficient, nameof(hazenWilliamsCoefficient));
        ValidatePositive(fittingEquivalentLengthDiameters, nameof(fittingEquivalentLengthDiameters));
        ValidatePositive(minimumResidualPressureKilopascals, nameof(minimumResidualPressureKilopascals));
        MinimumDrainSlope = minimumDrainSlope;
        MinimumSupplyPressureKilopascals = minimumSupplyPressureKilopascals;
        MaximumSupplyVelocityMetersPerSecond = maximumSupplyVelocityMetersPerSecond;
        MinimumSupplyDiameterMeters = minimumSupplyDiameterMeters;
        MinimumDrainDiameterMeters = minimumDrainDiameterMeters;
        MinimumVentDiameterMeters = minimumVentDiameterMeters;
        HazenWilliamsCoefficient = hazenWilliamsCoefficient;
        FittingEquivalentLengthDiameters = fittingEquivalentLengthDiameters;
        MinimumResidualPressureKilopascals = minimumResidualPressureKilopascals;
    }

    /// <summary>
    /// The properties have no setters, so a with-expression copy keeps the validated values and
    /// cannot replace them.
    /// </summary>
    public double MinimumDrainSlope { get; }
    public double MinimumSupplyPressureKilopascals { get; }
    public double MaximumSupplyVelocityMetersPerSecond { get; }
    public double MinimumSupplyDiameterMeters { get; }
    public double MinimumDrainDiameterMeters { get; }
    public double MinimumVentDiameterMeters { get; }
    public double HazenWilliamsCoefficient { get; }
    public double FittingEquivalentLengthDiameters { get; }
    public double MinimumResidualPressureKilopascals { get; }

    /// <summary>
    /// Throws when <paramref name="value"/> is not a finite positive number.
    /// </summary>
    /// <param name="value">The value to validate.</param>
    /// <param name="parameterName">The name of the parameter with which <paramref name="value"/> corresponds.</param>
    private static void ValidatePositive(double value, string parameterName)
    {
        // The IsFinite test is needed because NaN compares false against zero and would otherwise
        // pass; it also rejects both infinities.
        if (!double.IsFinite(value) || value <= 0d)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}

/// <summary>
/// Aggregate for one system kind. As a positional record, its members are init-only properties
/// compared by value.
/// </summary>
public sealed record PlumbingSystemSummary(
    PlumbingSystemKind System,
    int PipeCount,
    int ConnectedFixtureCount,
    double TotalLengthMeters,
    double TotalDesignFlowLitersPerSecond,
    int OpenEndpointCount);

/// <summary>
/// One row per pipe, identified by PipeId, pairing developed length and velocity with pressure loss
/// and the residual pressure left at the pipe.
/// </summary>
public sealed record PlumbingHydraulicResult(
    Guid PipeId,
    string PipeName,
    double DevelopedLengthMeters,
    double VelocityMetersPerSecond,
    double PressureLossKilopascals,
    double ResidualPressureKilopascals);
