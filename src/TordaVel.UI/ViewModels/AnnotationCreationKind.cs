/*
 * Lists ten annotation kinds, from notes and leaders to scale bars and revision clouds.
 */
namespace TordaVel.UI.ViewModels;

public enum AnnotationCreationKind
{
    Note,
    Leader,
    Keynote,
    ElementTag,
    ElevationReference,
    SectionReference,
    DetailReference,
    ScaleBar,
    MaterialHatch,
    RevisionCloud
}
