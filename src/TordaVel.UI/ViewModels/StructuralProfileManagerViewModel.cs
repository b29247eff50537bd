/*
 * Lets the user edit the structural analysis profile stored in the application settings, either by
 * typing values or by copying a built-in catalog profile. Every field is held as display text:
 * loads in psf or kPa and spacings in architectural or metric lengths, chosen once from the
 * settings' unit system. LoadProfile turns a stored profile into that text. SaveAndCloseAsync goes
 * the other way through TryBuildProfile, which parses each field back to kilopascals or meters and
 * has the catalog check the result before saving. CloseRequested carries true after a save and
 * false on cancel.
 */
using System.Globalization;
using System.Windows.Input;
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;
using TordaVel.Drawing;

namespace TordaVel.UI.ViewModels;

/// <summary>
/// Pairs a built-in profile's name with its settings form. ToString returns the name, so a list or
/// combo box without a template shows it.
/// </summary>
public sealed record StructuralProfileOption(
    string DisplayName,
    StructuralAnalysisProfileSettings Settings)
{
    public override string ToString()
        => DisplayName;
}

public sealed class StructuralProfileManagerViewModel : ObservableObject
{
    /// <summary>
    /// Multiplied into a kPa value to give the psf shown in imperial mode, and divided out to go
    /// back. For example, 1.92 kPa displays as 40.1 psf.
    /// </summary>
    private const double KpaToPsf = 20.885434273;
    private readonly AppSettings originalSettings;
    private readonly ISettingsStore settingsStore;
    /// <summary>
    /// Read once from the settings passed to the constructor, so every field is shown and parsed in
    /// the same system for this instance's lifetime.
    /// </summary>
    private readonly UnitDisplaySystem unitSystem;
    private StructuralProfileOption selectedBuiltInProfile;
    private string profileName = string.Empty;
    private string codeProfile = string.Empty;
    private string floorLiveLoad = string.Empty;
    private string floorDeadLoad = string.Empty;
    private string roofLiveLoad = string.Empty;
    private string roofDeadLoad = string.Empty;
    private string snowLoad = string.Empty;
    private string windExposureCategory = string.Empty;
    private string soilBearingCapacity = string.Empty;
    private string maximumDeflectionRatio = string.Empty;
    private string defaultStudSpacing = string.Empty;
    private string defaultJoistSpacing = string.Empty;
    private string defaultRafterSpacing = string.Empty;
    private string defaultPierSpacingX = string.Empty;
    private string defaultPierSpacingY = string.Empty;
    private string defaultLumberSpecies = string.Empty;
    private string defaultLumberGrade = string.Empty;
    private bool useConservativeDefaults = true;
    private string status = "Ready";

    public StructuralProfileManagerViewModel(
        AppSettings currentSettings,
        ISettingsStore settingsStore)
    {
        originalSettings = currentSettings ?? throw new ArgumentNullException(nameof(currentSettings));
        this.settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        unitSystem = currentSettings.UnitDisplaySystem;
        // Each catalog profile is converted once to the settings type, so applying one can reuse
        // LoadProfile.
        BuiltInProfiles = StructuralAnalysisProfileCatalog.BuiltInProfiles
            .Select(profile => new StructuralProfileOption(profile.Name, ToSettings(profile)))
            .ToArray();
        // If the catalog has no entries, an option built from ResidentialDefault is selected
        // instead, but it is not added to BuiltInProfiles.
        selectedBuiltInProfile = BuiltInProfiles.FirstOrDefault() ??
            new StructuralProfileOption(
                "Residential Default",
                StructuralAnalysisProfileSettings.ResidentialDefault);
        // The editor opens on the profile currently in the settings, not on the selected built-in
        // entry.
        LoadProfile(currentSettings.StructuralAnalysisProfile);
        // Applying a built-in profile overwrites every field, including unsaved edits, with that
        // profile's values.
        ApplyBuiltInProfileCommand = new RelayCommand(() =>
            LoadProfile(SelectedBuiltInProfile.Settings));
        SaveAndCloseCommand = new AsyncRelayCommand(SaveAndCloseAsync);
        // Cancel leaves ResultSettings null, so callers can tell a save from a cancel by that as
        // well as by the event argument.
        CancelCommand = new RelayCommand(() => CloseRequested?.Invoke(this, false));
    }

    public event EventHandler<bool>? CloseRequested;
    public IReadOnlyList<StructuralProfileOption> BuiltInProfiles { get; }
    public string LoadUnitLabel => unitSystem == UnitDisplaySystem.Imperial
        ? "psf"
        : "kPa";
    public string LengthUnitHint => unitSystem == UnitDisplaySystem.Imperial
        ? "Use architectural units, e.g. 16 in or 8'."
        : "Use metric units, e.g. 0.4064 m.";
    /// <summary>
    /// Set only after the store's SaveAsync completes; it is null until then.
    /// </summary>
    public AppSettings? ResultSettings { get; private set; }

    public StructuralProfileOption SelectedBuiltInProfile
    {
        get => selectedBuiltInProfile;
        // When the view sets null, the selection falls back to the first built-in entry instead.
        set => SetProperty(ref selectedBuiltInProfile, value ?? BuiltInProfiles.First());
    }

    public string ProfileName
    {
        get => profileName;
        set => SetProperty(ref profileName, value);
    }

    public string CodeProfile
    {
        get => codeProfile;
        set => SetProperty(ref codeProfile, value);
    }

    public string FloorLiveLoad
    {
        get => floorLiveLoad;
        set => SetProperty(ref floorLiveLoad, value);
    }

    public string FloorDeadLoad
    {
        get => floorDeadLoad;
        set => SetProperty(ref floorDeadLoad, value);
    }

    public string RoofLiveLoad
    {
        get => roofLiveLoad;
        set => SetProperty(ref roofLiveLoad, value);
    }

    public string RoofDeadLoad
    {
        get => roofDeadLoad;
        set => SetProperty(ref roofDeadLoad, value);
    }

    public string SnowLoad
    {
        get => snowLoad;
        set => SetProperty(ref snowLoad, value);
    }

    public string WindExposureCategory
    {
        get => windExposureCategory;
        set => SetProperty(ref windExposureCategory, value);
    }

    public string SoilBearingCapacity
    {
        get => soilBearingCapacity;
        set => SetProperty(ref soilBearingCapacity, value);
    }

    public string MaximumDeflectionRatio
    {
        get => maximumDeflectionRatio;
        set => SetProperty(ref maximumDeflectionRatio, value);
    }

    public string DefaultStudSpacing
    {
        get => defaultStudSpacing;
        set => SetProperty(ref defaultStudSpacing, value);
    }

    public string DefaultJoistSpacing
    {
        get => defaultJoistSpacing;
        set => SetProperty(ref defaultJoistSpacing, value);
    }

    public string DefaultRafterSpacing
    {
        get => defaultRafterSpacing;
        set => SetProperty(ref defaultRafterSpacing, value);
    }

    public string DefaultPierSpacingX
    {
        get => defaultPierSpacingX;
        set => SetProperty(ref defaultPierSpacingX, value);
    }

    public string DefaultPierSpacingY
    {
        get => defaultPierSpacingY;
        set => SetProperty(ref defaultPierSpacingY, value);
    }

    public string DefaultLumberSpecies
    {
        get => defaultLumberSpecies;
        set => SetProperty(ref defaultLumberSpecies, value);
    }

    public string DefaultLumberGrade
    {
        get => defaultLumberGrade;
        set => SetProperty(ref defaultLumberGrade, value);
    }

    public bool UseConservativeDefaults
    {
        get => useConservativeDefaults;
        set => SetProperty(ref useConservativeDefaults, value);
    }

    public string Status
    {
        get => status;
        // Every parse helper writes its failure message here, and LoadProfile writes its
        // confirmation.
        set => SetProperty(ref status, value);
    }
    public ICommand ApplyBuiltInProfileCommand { get; }
    public ICommand SaveAndCloseCommand { get; }
    public ICommand CancelCommand { get; }

    private void LoadProfile(StructuralAnalysisProfileSettings profile)
    {
        ProfileName = profile.Name;
        // Optional text settings that are null show as empty boxes, and TryBuildProfile maps blank
        // boxes back to null.
        CodeProfile = profile.CodeProfile ?? string.Empty;
        FloorLiveLoad = FormatLoad(profile.FloorLiveLoadKilopascals);
        FloorDeadLoad = FormatLoad(profile.FloorDeadLoadKilopascals);
        RoofLiveLoad = FormatLoad(profile.RoofLiveLoadKilopascals);
        RoofDeadLoad = FormatLoad(profile.RoofDeadLoadKilopascals);
        SnowLoad = FormatOptionalLoad(profile.SnowLoadKilopascals);
        WindExposureCategory = profile.WindExposureCategory ?? string.Empty;
        SoilBearingCapacity = FormatOptionalLoad(profile.SoilBearingCapacityKilopascals);
        // The ratio is a plain number, not a load, so it is not unit-converted.
        MaximumDeflectionRatio = profile.MaximumDeflectionRatio?.ToString(
            "0.###",
            CultureInfo.InvariantCulture) ?? string.Empty;
        DefaultStudSpacing = FormatLength(profile.DefaultStudSpacingMeters);
        DefaultJoistSpacing = FormatLength(profile.DefaultJoistSpacingMeters);
        DefaultRafterSpacing = FormatLength(profile.DefaultRafterSpacingMeters);
        DefaultPierSpacingX = FormatLength(profile.DefaultPierSpacingXMeters);
        DefaultPierSpacingY = FormatLength(profile.DefaultPierSpacingYMeters);
        DefaultLumberSpecies = profile.DefaultLumberSpecies ?? string.Empty;
        DefaultLumberGrade = profile.DefaultLumberGrade ?? string.Empty;
        UseConservativeDefaults = profile.UseConservativeDefaults;
        Status = "Profile loaded.";
    }

    private async Task SaveAndCloseAsync()
    {
        // On a validation failure, Status already holds the message from TryBuildProfile and the
        // window stays open.
        if (!TryBuildProfile(out var updatedProfile))
        {
            return;
        }

        // A non-destructive copy: all other settings keep the values passed in at construction,
        // and only the profile is replaced.
        var updated = originalSettings with
        {
            StructuralAnalysisProfile = updatedProfile
        };
        // ConfigureAwait(true) resumes on the captured context before ResultSettings is set and
        // CloseRequested is raised. If SaveAsync throws, neither happens.
        await settingsStore.SaveAsync(updated).ConfigureAwait(true);
        ResultSettings = updated;
        CloseRequested?.Invoke(this, true);
    }

    private bool TryBuildProfile(out StructuralAnalysisProfileSettings profile)
    {
        // Gives the out value a value on every failure path; callers use it only when true is
        // returned.
        profile = StructuralAnalysisProfileSettings.ResidentialDefault;
        if (string.IsNullOrWhiteSpace(ProfileName))
        {
            Status = "Profile name is required.";
            return false;
        }

        // The || chain stops at the first field that fails, so Status names only that field, and
        // later fields are not checked until it passes.
        if (!TryParseRequiredLoad(FloorLiveLoad, "Floor live load", out var floorLive)
            || !TryParseRequiredLoad(FloorDeadLoad, "Floor dead load", out var floorDead)
            || !TryParseRequiredLoad(RoofLiveLoad, "Roof live load", out var roofLive)
            || !TryParseRequiredLoad(RoofDeadLoad, "Roof dead load", out var roofDead)
            || !TryParseOptionalLoad(SnowLoad, "Snow load", out var snow)
            || !TryParseOptionalLoad(SoilBearingCapacity, "Soil bearing capacity", out var soil)
            || !TryParseOptionalPositiveNumber(
                MaximumDeflectionRatio,
                "Maximum deflection ratio",
                out var deflection)
            || !TryParseRequiredLength(DefaultStudSpacing, "Default stud spacing", out var stud)
            || !TryParseRequiredLength(DefaultJoistSpacing, "Default joist spacing", out var joist)
            || !TryParseRequiredLength(DefaultRafterSpacing, "Default rafter spacing", out var rafter)
            || !TryParseRequiredLength(DefaultPierSpacingX, "Default pier spacing X", out var pierX)
            || !TryParseRequiredLength(DefaultPierSpacingY, "Default pier spacing Y", out var pierY))
        {
            return false;
        }

        // The name and the optional text fields are trimmed, and blank optional text becomes null.
        profile = new StructuralAnalysisProfileSettings
        {
            Name = ProfileName.Trim(),
            CodeProfile = string.IsNullOrWhiteSpace(CodeProfile)
                ? null
                : CodeProfile.Trim(),
            FloorLiveLoadKilopascals = floorLive,
            FloorDeadLoadKilopascals = floorDead,
            RoofLiveLoadKilopascals = roofLive,
            RoofDeadLoadKilopascals = roofDead,
            SnowLoadKilopascals = snow,
            WindExposureCategory = string.IsNullOrWhiteSpace(WindExposureCategory)
                ? null
                : WindExposureCategory.Trim(),
            SoilBearingCapacityKilopascals = soil,
            MaximumDeflectionRatio = deflection,
            DefaultStudSpacingMeters = stud,
            DefaultJoistSpacingMeters = joist,
            DefaultRafterSpacingMeters = rafter,
            DefaultPierSpacingXMeters = pierX,
            DefaultPierSpacingYMeters = pierY,
            DefaultLumberSpecies = string.IsNullOrWhiteSpace(DefaultLumberSpecies)
                ? null
                : DefaultLumberSpecies.Trim(),
            DefaultLumberGrade = string.IsNullOrWhiteSpace(DefaultLumberGrade)
                ? null
                : DefaultLumberGrade.Trim(),
            UseConservativeDefaults = UseConservativeDefaults
        };
        try
        {
            // The catalog conversion serves only as a final check. Its result is discarded, and an
            // ArgumentException becomes the status message.
            StructuralAnalysisProfileCatalog.FromSettings(profile);
        }
        catch (ArgumentException exception)
        {
            Status = $"Structural profile rejected: {exception.Message}";
            return false;
        }

        return true;
    }

    private bool TryParseRequiredLoad(
        string value,
        string label,
        out double kpa)
    {
        kpa = 0;
        if (!TryParseNonNegativeNumber(value, label, out var displayValue))
        {
            return false;
        }

        // In imperial mode, "40" psf gives 40 / 20.885434273, about 1.915 kPa. In metric mode the
        // number is stored as typed.
        kpa = ToKilopascals(displayValue);
        return true;
    }

    private bool TryParseOptionalLoad(
        string value,
        string label,
        out double? kpa)
    {
        kpa = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            // Blank means the load is not set, and that counts as success.
            return true;
        }

        if (!TryParseNonNegativeNumber(value, label, out var displayValue))
        {
            return false;
        }

        kpa = ToKilopascals(displayValue);
        return true;
    }

    private bool TryParseOptionalPositiveNumber(
        string value,
        string label,
        out double? number)
    {
        number = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        if (!TryParseNonNegativeNumber(value, label, out var parsed))
        {
            return false;
        }

        // Zero passes the non-negative check, so it is rejected here with its own message. A
        // negative value has already failed with the zero-or-greater message.
        if (parsed <= 0)
        {
            Status = $"{label} must be greater than zero.";
            return false;
        }

        number = parsed;
        return true;
    }

    private bool TryParseRequiredLength(
        string value,
        string label,
        out double meters)
    {
        meters = 0;
        // Imperial display reads input as architectural units and metric as metric, matching the
        // format system FormatLength writes with.
        var system = unitSystem == UnitDisplaySystem.Imperial
            ? DimensionUnitSystem.Architectural
            : DimensionUnitSystem.Metric;
        // The parsed value is taken as meters. Unparseable input and zero or negative lengths all
        // give the same message.
        if (!MeasurementInputParser.TryParse(value, system, out var parsed) || parsed <= 0)
        {
            Status = $"{label} must be a positive measurement.";
            return false;
        }

        meters = parsed;
        return true;
    }

    private bool TryParseNonNegativeNumber(
        string value,
        string label,
        out double number)
    {
        number = 0;
        // The current culture is tried first, then the invariant one. In a comma-decimal culture
        // "1,5" parses as 1.5 at the first step, while "1.5" fails there but succeeds at the
        // second, so the invariant text from FormatLoad is still accepted.
        if (!double.TryParse(
                value,
                NumberStyles.Float,
                CultureInfo.CurrentCulture,
                out number) &&
            !double.TryParse(
                value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out number))
        {
            Status = $"{label} must be a valid number.";
            return false;
        }

        // Rejects negatives, and also NaN and infinities, which double.TryParse returns for text
        // such as "NaN" or a value too large for a double.
        if (!double.IsFinite(number) || number < 0)
        {
            Status = $"{label} must be zero or greater.";
            return false;
        }

        return true;
    }

    private string FormatLoad(double kpa)
    {
        var displayValue = unitSystem == UnitDisplaySystem.Imperial
            ? kpa * KpaToPsf
            : kpa;
        // Uses the invariant culture and at most three decimals. In imperial mode this rounding
        // means that saving an unedited load can store a kPa value slightly different from the
        // original.
        return displayValue.ToString("0.###", CultureInfo.InvariantCulture);
    }

    private string FormatOptionalLoad(double? kpa)
        => kpa.HasValue
            ? FormatLoad(kpa.Value)
            : string.Empty;

    private double ToKilopascals(double displayValue)
        => unitSystem == UnitDisplaySystem.Imperial
            ? displayValue / KpaToPsf
            : displayValue;

    private string FormatLength(double meters)
    {
        // The value passed in is in meters; only the system differs between the two formats.
        var format = unitSystem == UnitDisplaySystem.Imperial
            ? new DimensionUnitFormat(DimensionUnitSystem.Architectural, 16)
            : new DimensionUnitFormat(DimensionUnitSystem.Metric, 16);
        return format.Format(meters);
    }

    /// <summary>
    /// Copies each catalog profile field into the settings type. TryBuildProfile uses the catalog's
    /// FromSettings for the reverse direction.
    /// </summary>
    private static StructuralAnalysisProfileSettings ToSettings(
        StructuralAnalysisProfile profile)
        => new StructuralAnalysisProfileSettings
        {
            Name = profile.Name,
            CodeProfile = profile.CodeProfile,
            FloorLiveLoadKilopascals = profile.FloorLiveLoadKilopascals,
            FloorDeadLoadKilopascals = profile.FloorDeadLoadKilopascals,
            RoofLiveLoadKilopascals = profile.RoofLiveLoadKilopascals,
            RoofDeadLoadKilopascals = profile.RoofDeadLoadKilopascals,
            SnowLoadKilopascals = profile.SnowLoadKilopascals,
            WindExposureCategory = profile.WindExposureCategory,
            SoilBearingCapacityKilopascals = profile.SoilBearingCapacityKilopascals,
            MaximumDeflectionRatio = profile.MaximumDeflectionRatio,
            DefaultStudSpacingMeters = profile.DefaultStudSpacingMeters,
            DefaultJoistSpacingMeters = profile.DefaultJoistSpacingMeters,
            DefaultRafterSpacingMeters = profile.DefaultRafterSpacingMeters,
            DefaultPierSpacingXMeters = profile.DefaultPierSpacingXMeters,
            DefaultPierSpacingYMeters = profile.DefaultPierSpacingYMeters,
            DefaultLumberSpecies = profile.DefaultLumberSpecies,
            DefaultLumberGrade = profile.DefaultLumberGrade,
            UseConservativeDefaults = profile.UseConservativeDefaults
        };
}
