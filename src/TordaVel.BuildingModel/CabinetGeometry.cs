/*
 * Turns cabinet parameters, an insertion point and an absolute plan rotation into a rotated
 * rectangular footprint and a 3D bounding box. All values are computed once in the constructor and
 * exposed as get-only properties. Move, ReplaceParameters and Rotate each return a new instance
 * that keeps the other two inputs. Equality and hashing use only the three inputs, so rotations of
 * 0 and 2π compare unequal even though they produce the same footprint.
 */
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

/// <summary>Parameterized plan geometry for a cabinet insertion point, rotation, and footprint.</summary>
public sealed class CabinetGeometry : IGeometry, IEquatable<CabinetGeometry>
{
    /// <summary>Initializes cabinet geometry from semantic dimensions and placement.</summary>
    public CabinetGeometry(
        CabinetParameters parameters,
        Point2D insertionPoint,
        double rotationRadians = 0d)
    {
        Parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));

        if (!double.IsFinite(rotationRadians))
            throw new ArgumentOutOfRangeException(nameof(rotationRadians));

        InsertionPoint = insertionPoint;
        RotationRadians = rotationRadians;
        // The footprint must be built before the bounds, because CreateBounds reads the
        // footprint's bounding box.
        Footprint = CreateFootprint(parameters, insertionPoint, rotationRadians);
        Bounds = CreateBounds(
            Footprint,
            parameters.HeightMeters);
    }

    /// <summary>Gets semantic cabinet dimensions and features.</summary>
    public CabinetParameters Parameters { get; }

    /// <summary>Gets the plan placement point.</summary>
    public Point2D InsertionPoint { get; }

    /// <summary>Gets plan rotation in radians counterclockwise from the local x-axis.</summary>
    public double RotationRadians { get; }

    /// <summary>Gets the rotated overall plan footprint.</summary>
    public Polygon Footprint { get; }

    /// <inheritdoc />
    public Bounds3D Bounds { get; }

    /// <summary>Translates the cabinet in plan without changing its semantic dimensions.</summary>
    public CabinetGeometry Move(Vector2D displacement) =>
        new(
            Parameters,
            InsertionPoint + displacement,
            RotationRadians);

    /// <summary>Replaces intrinsic cabinet dimensions and features while preserving placement.</summary>
    public CabinetGeometry ReplaceParameters(CabinetParameters parameters) =>
        new(
            parameters,
            InsertionPoint,
            RotationRadians);

    /// <summary>Changes cabinet rotation while preserving intrinsic dimensions and placement.</summary>
    public CabinetGeometry Rotate(double rotationRadians) =>
        new(
            Parameters,
            InsertionPoint,
            rotationRadians);

    /// <inheritdoc />
    public bool Equals(CabinetGeometry? other) =>
        other is not null
        && Parameters.Equals(other.Parameters)
        && InsertionPoint.Equals(other.InsertionPoint)
        && RotationRadians.Equals(other.RotationRadians);

    /// <inheritdoc />
    public override bool Equals(object? obj) => Equals(obj as CabinetGeometry);

    /// <inheritdoc />
    public override int GetHashCode() =>
        HashCode.Combine(Parameters, InsertionPoint, RotationRadians);

    private static Polygon CreateFootprint(
        CabinetParameters parameters,
        Point2D insertionPoint,
        double rotationRadians)
    {
        // Island and Corner cabinets get the overhang on all four sides, while every other type
        // gets it only past the local y = 0 edge. With width 0.6, depth 0.6 and overhang 0.02, a
        // cabinet of another type spans x from 0 to 0.6 and y from -0.02 to 0.6. An island of the
        // same size spans x from -0.02 to 0.62 and y from -0.02 to 0.62.
        double overhangX = UsesAllAroundCountertopOverhang(parameters.Type)
            ? parameters.CountertopOverhangMeters
            : 0d;
        double overhangY = parameters.CountertopOverhangMeters;
        double overhangBack = UsesAllAroundCountertopOverhang(parameters.Type)
            ? parameters.CountertopOverhangMeters
            : 0d;

        // Corners are listed counterclockwise in local coordinates, starting at the corner nearest
        // the local origin.
        Point2D[] localVertices =
        [
            new Point2D(-overhangX, -overhangY),
            new Point2D(
                parameters.WidthMeters + overhangX,
                -overhangY),
            new Point2D(
                parameters.WidthMeters + overhangX,
                parameters.DepthMeters + overhangBack),
            new Point2D(-overhangX, parameters.DepthMeters + overhangBack)
        ];

        // Each local corner is rotated by the plan angle and then offset by the insertion point's
        // coordinates. The offset is taken as the vector from the default point to the insertion
        // point.
        return new Polygon(localVertices.Select(vertex =>
            vertex.Rotate(rotationRadians) + (insertionPoint - default(Point2D))));
    }

    /// <summary>
    /// Both the side overhang and the back overhang depend on this single test, so those two edges
    /// always match.
    /// </summary>
    private static bool UsesAllAroundCountertopOverhang(CabinetType type) =>
        type == CabinetType.Corner || type == CabinetType.Island;

    /// <summary>
    /// The box covers the footprint's axis-aligned extent in plan, which grows under rotation. A
    /// 0.6 by 0.6 footprint turned 45 degrees spans about 0.85 in both x and y. Vertically the box
    /// runs from z = 0 up to the body height only.
    /// </summary>
    private static Bounds3D CreateBounds(
        Polygon footprint,
        double heightMeters) =>
        new(
            new Point3D(
                footprint.BoundingBox.Minimum.X,
                footprint.BoundingBox.Minimum.Y,
                0d),
            new Point3D(
                footprint.BoundingBox.Maximum.X,
                footprint.BoundingBox.Maximum.Y,
                heightMeters));
}
