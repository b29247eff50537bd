/*
 * Defines a structural analysis service that analyses a whole BuildingModelDocument, with or
 * without options. It also defines the enums used to describe the results: load path connections,
 * severity, data source, load direction and kind, member roles and support kinds. Most of these
 * enums start with Unknown as their first value.
 */
namespace TordaVel.BuildingModel;

public interface IStructuralAnalysisService
{
    StructuralAnalysisResult Analyze(BuildingModelDocument document);

    StructuralAnalysisResult Analyze(
        BuildingModelDocument document,
        StructuralAnalysisOptions options);
}

public enum LoadPathConnectionKind
{
    Unknown,
    DirectBearing,
    SpanningMember,
    MechanicalConnection,
    Inferred
}

public enum StructuralAnalysisSeverity
{
    Information,
    Recommendation,
    Warning,
    Error
}

public enum StructuralDataSource
{
    Unknown,
    Inferred,
    UserDefined,
    Template,
    Imported
}

public enum StructuralLoadDirection
{
    Unknown,
    GravityDown,
    Uplift,
    LateralX,
    LateralY
}

public enum StructuralLoadKind
{
    Unknown,
    Dead,
    Live,
    Snow,
    Wind,
    Seismic,
    Point,
    Line,
    Area
}

public enum StructuralMemberRole
{
    Unknown,
    BearingWall,
    NonBearingPartition,
    Beam,
    Header,
    FloorJoist,
    RoofRafter,
    RoofTruss,
    ColumnOrPost,
    FoundationSupport,
    Slab,
    Diaphragm
}

public enum StructuralSupportKind
{
    Unknown,
    BearingWall,
    Beam,
    ColumnOrPier,
    Foundation,
    SlabOnGrade,
    Soil
}
