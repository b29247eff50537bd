namespace TordaVel.Drawing;

/// <summary>Metric 2D bounding outline of one model element.</summary>
public sealed record DrawingRepresentation(Guid ElementId, double MinimumX, double MinimumY,
    double MaximumX, double MaximumY);
