/*
 * Carries an element's edited plumbing data, with each of the four data parts optional.
 */
using TordaVel.BuildingModel;

namespace TordaVel.UI.ViewModels;

public sealed record PlumbingPropertyUpdate(
    Guid ElementId,
    PlumbingSystemData? System,
    PlumbingPipeGeometry? PipeGeometry,
    PlumbingFixtureData? Fixture,
    PlumbingFixtureGeometry? FixtureGeometry);
