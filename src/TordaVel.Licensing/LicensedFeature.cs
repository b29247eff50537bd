namespace TordaVel.Licensing;

/// <summary>
/// The features a licence claim can grant. Trial mode grants only <see cref="Wall"/> (the basic
/// drawing tools); every other feature needs an activated claim that lists it.
/// </summary>
public enum LicensedFeature
{
    Wall,
    Floor,
    Stair,
    Electrical,
    ElectricalDesign,
    Plumbing,
    PlumbingDesign,
    Hvac,
    HvacDesign,
    SymbolLibrary,
    ParametricSymbols,
    StructuralEditing,
    StructuralLoadPaths,
    StructuralValidation,
    GeneratedConstructionLayers,
    DocumentCollaboration,
    MultiStoryModel,
    ThreeDView,
    BlueprintPublishing,
    ProfessionalMaterials,
    QuantityTakeoff,
    Estimating,
    MepAnalysis,
    HvacAnalysis,
    ConstructionReporting
}
