/*
 * Edits project publishing information and returns the edited values, or null.
 */
using TordaVel.Core.Projects;

namespace TordaVel.UI.Services;

public interface IProjectInformationWindowService
{
    ProjectPublishingInformation? Edit(ProjectPublishingInformation current);
}
