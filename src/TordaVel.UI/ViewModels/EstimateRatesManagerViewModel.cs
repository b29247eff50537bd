/*
 * Backs an editor for an estimate pricing profile: labor and equipment rates, waste factors,
 * profit margin and a preferred supplier. The constructor builds the unit options and then fills
 * the row collections from the current settings. Any empty list is filled from the default
 * scenario instead. InitializeAsync is meant to run afterwards; it fills the supplier list from
 * the repository and reselects the stored supplier. Commands add or remove rows, read a profile
 * from a JSON file, write one out, or store it in the settings and raise CloseRequested.
 * BuildProfile turns the rows back into settings, and every save path goes through it.
 */
using System.IO;
using System.Globalization;
using System.Windows.Input;
using System.Text.Json;
using TordaVel.Core.Configuration;
using TordaVel.Estimating;
using TordaVel.Materials;
using TordaVel.UI.Services;
using System.Collections.ObjectModel;

namespace TordaVel.UI.ViewModels;

public sealed class EstimateRatesManagerViewModel : ObservableObject
{
    /// <summary>
    /// General defaults keep property names as declared and match them case-sensitively;
    /// indentation makes saved profile files readable.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.General) { WriteIndented = true };
    private readonly ISettingsStore settingsStore;
    private readonly ISupplierRepository supplierRepository;
    private readonly IFileDialogService fileDialogService;
    private readonly PricingScenario defaultScenario;
    /// <summary>
    /// Kept so SaveAndCloseAsync can copy every other setting unchanged, and so InitializeAsync can
    /// read the stored preferred supplier.
    /// </summary>
    private readonly AppSettings originalSettings;
    private string profileName = "Residential Default";
    /// <summary>
    /// Held as user-typed text in percent units, such as "15" for a 0.15 rate; it is parsed only
    /// when a profile is built.
    /// </summary>
    private string profitMarginPercent = "0";
    private SupplierSelection selectedSupplier = SupplierSelection.BestAvailable;
    private string status = "Ready";

    public ObservableCollection<EstimateRateRowViewModel> LaborRates { get; } = [];
    public ObservableCollection<EstimateRateRowViewModel> EquipmentRates { get; } = [];
    public ObservableCollection<EstimateWasteRowViewModel> WasteFactors { get; } = [];
    public IReadOnlyList<EstimateUnitOption> Units { get; }
    /// <summary>
    /// Seeded with BestAvailable so a valid selection exists before InitializeAsync fills in the
    /// repository suppliers.
    /// </summary>
    public ObservableCollection<SupplierSelection> SupplierOptions { get; } = [SupplierSelection.BestAvailable];
    public IReadOnlyList<string> Categories { get; } = Enum.GetNames<QuantityTakeoffCategory>();
    /// <summary>
    /// True after the settings were saved, false on cancel.
    /// </summary>
    public event EventHandler<bool>? CloseRequested;
    public EstimateRateRowViewModel? SelectedLaborRate { get; set; }
    public EstimateRateRowViewModel? SelectedEquipmentRate { get; set; }
    public EstimateWasteRowViewModel? SelectedWasteFactor { get; set; }
    /// <summary>
    /// Set only once SaveAndCloseAsync has finished saving; it stays null after a cancel or a
    /// failed save.
    /// </summary>
    public AppSettings? ResultSettings { get; private set; }

    public EstimateRatesManagerViewModel(
        AppSettings currentSettings,
        PricingScenario defaultScenario,
        ISettingsStore settingsStore,
        ISupplierRepository supplierRepository,
        IFileDialogService fileDialogService)
    {
        originalSettings = currentSettings ?? throw new ArgumentNullException(nameof(currentSettings));
        this.defaultScenario = defaultScenario ?? throw new ArgumentNullException(nameof(defaultScenario));
        this.settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        this.supplierRepository = supplierRepository ?? throw new ArgumentNullException(nameof(supplierRepository));
        this.fileDialogService = fileDialogService ?? throw new ArgumentNullException(nameof(fileDialogService));
        // Must run before LoadProfile, because the unit labels and cost conversion read Units.
        Units = CreateUnitOptions(currentSettings.UnitDisplaySystem);

        AddLaborRateCommand = new RelayCommand(() => LaborRates.Add(NewRateRow()));
        RemoveLaborRateCommand = new RelayCommand(() => RemoveSelected(LaborRates));
        AddEquipmentRateCommand = new RelayCommand(() => EquipmentRates.Add(NewRateRow()));
        RemoveEquipmentRateCommand = new RelayCommand(() => RemoveSelected(EquipmentRates));
        AddWasteFactorCommand = new RelayCommand(() => WasteFactors.Add(NewWasteRow()));
        RemoveWasteFactorCommand = new RelayCommand(() => RemoveSelected(WasteFactors));
        LoadProfileCommand = new AsyncRelayCommand(LoadProfileAsync);
        SaveProfileAsCommand = new AsyncRelayCommand(SaveProfileAsAsync);
        SaveAndCloseCommand = new AsyncRelayCommand(SaveAndCloseAsync);
        CancelCommand = new RelayCommand(() => CloseRequested?.Invoke(this, false));
        // Runs while SupplierOptions holds only BestAvailable, so a stored supplier becomes a
        // placeholder selection until InitializeAsync replaces it.
        LoadProfile(currentSettings.EstimatePricingProfile);
    }

    public string ProfileName { get => profileName; set => SetProperty(ref profileName, value); }
    public string ProfitMarginPercent { get => profitMarginPercent; set => SetProperty(ref profitMarginPercent, value); }
    /// <summary>
    /// A null assignment falls back to BestAvailable, so BuildProfile can always read SupplierId.
    /// </summary>
    public SupplierSelection SelectedSupplier { get => selectedSupplier; set => SetProperty(ref selectedSupplier, value ?? SupplierSelection.BestAvailable); }
    public string Status { get => status; set => SetProperty(ref status, value); }

    public ICommand AddLaborRateCommand { get; }
    public ICommand RemoveLaborRateCommand { get; }
    public ICommand AddEquipmentRateCommand { get; }
    public ICommand RemoveEquipmentRateCommand { get; }
    public ICommand AddWasteFactorCommand { get; }
    public ICommand RemoveWasteFactorCommand { get; }
    public ICommand LoadProfileCommand { get; }
    public ICommand SaveProfileAsCommand { get; }
    public ICommand SaveAndCloseCommand { get; }
    public ICommand CancelCommand { get; }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Stays on the captured context because SupplierOptions and SelectedSupplier are bound to
        // the view.
        var suppliers = await supplierRepository.ListAsync(cancellationToken).ConfigureAwait(true);
        SupplierOptions.Clear();
        SupplierOptions.Add(SupplierSelection.BestAvailable);
        // BestAvailable stays first and the repository suppliers follow, sorted by name ignoring
        // case.
        foreach (var supplier in suppliers.OrderBy(supplier => supplier.SupplierName, StringComparer.OrdinalIgnoreCase))
        {
            SupplierOptions.Add(new SupplierSelection(supplier.SupplierId, supplier.SupplierName));
        }

        var preferredId = originalSettings.EstimatePricingProfile.PreferredSupplierId;
        // Reads the supplier from the original settings, not from any file loaded since. If no
        // option matches, the selection falls back to BestAvailable.
        SelectedSupplier = SupplierOptions.FirstOrDefault(option => option.SupplierId == preferredId)
            ?? SupplierSelection.BestAvailable;
    }

    private void LoadProfile(EstimatePricingProfileSettings profile)
    {
        // Clearing first makes a load replace the rows rather than append to them.
        LaborRates.Clear();
        EquipmentRates.Clear();
        WasteFactors.Clear();
        ProfileName = string.IsNullOrWhiteSpace(profile.Name) ? "Residential Default" : profile.Name;
        // A stored margin of zero counts as unset, so a profile saved at 0% reloads with the
        // scenario's margin.
        ProfitMarginPercent = FormatPercent(profile.ProfitMarginRate != 0 ? profile.ProfitMarginRate : defaultScenario.ProfitMarginRate);

        // Each list falls back to the scenario on its own; an empty list in the profile loads as
        // the defaults.
        var laborRates = profile.LaborRates.Count > 0
            ? profile.LaborRates
            : defaultScenario.LaborRates.Values.Select(ToSetting).ToArray();
        foreach (var rate in laborRates)
        {
            // Shows the unit by its display label and the cost converted for the current display
            // system.
            LaborRates.Add(new EstimateRateRowViewModel(rate.Category, ToDisplayUnit(rate.Unit), ToDisplayUnitCost(rate.UnitCost, rate.Unit), rate.Description));
        }

        var equipmentRates = profile.EquipmentRates.Count > 0
            ? profile.EquipmentRates
            : defaultScenario.EquipmentRates.Values.Select(ToSetting).ToArray();
        foreach (var rate in equipmentRates)
        {
            EquipmentRates.Add(new EstimateRateRowViewModel(rate.Category, ToDisplayUnit(rate.Unit), ToDisplayUnitCost(rate.UnitCost, rate.Unit), rate.Description));
        }

        var wasteFactors = profile.DefaultWasteFactors.Count > 0
            ? profile.DefaultWasteFactors
            : defaultScenario.AdditionalWasteFactors.Select(pair => new EstimateWasteSetting { Category = pair.Key.ToString(), WasteFactor = pair.Value }).ToArray();
        foreach (var waste in wasteFactors)
        {
            // Stored as a fraction and edited as a percent: 0.05 shows as 5.
            WasteFactors.Add(new EstimateWasteRowViewModel(waste.Category, waste.WasteFactor * 100d));
        }

        // When the profile names no supplier, the current selection is left as it was.
        if (profile.PreferredSupplierId is { } preferredId)
        {
            // If the supplier isn't listed, a placeholder keeps the id, labelled with the stored
            // name or the id text, so the id survives into BuildProfile.
            SelectedSupplier = SupplierOptions.FirstOrDefault(option => option.SupplierId == preferredId)
                ?? new SupplierSelection(preferredId, profile.PreferredSupplierName ?? preferredId.ToString());
        }
    }

    private async Task LoadProfileAsync()
    {
        var path = fileDialogService.SelectPricingProfile();
        // A blank path means the dialog was cancelled, and nothing changes.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        await using var stream = File.OpenRead(path);
        // A file holding the JSON literal null deserializes to null and is rejected here. Read and
        // parse errors are not caught in this method.
        var profile = await JsonSerializer.DeserializeAsync<EstimatePricingProfileSettings>(stream, SerializerOptions).ConfigureAwait(true)
            ?? throw new InvalidDataException("The pricing profile file is empty or invalid.");
        LoadProfile(profile);
        Status = $"Loaded pricing profile: {Path.GetFileName(path)}";
    }

    private async Task SaveProfileAsAsync()
    {
        // Built before the dialog opens, so an invalid margin throws before the user picks a path.
        var profile = BuildProfile();
        var path = fileDialogService.SelectPricingProfileSavePath(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            $"{SanitizeFileName(profile.Name)}.ffpricing");
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // FileMode.Create truncates an existing file at that path.
        await using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous);
        await JsonSerializer.SerializeAsync(stream, profile, SerializerOptions).ConfigureAwait(true);
        Status = $"Saved pricing profile: {Path.GetFileName(path)}";
    }

    private async Task SaveAndCloseAsync()
    {
        // The with-expression copies the original settings and replaces only the pricing profile.
        var settings = originalSettings with { EstimatePricingProfile = BuildProfile() };
        // ResultSettings and the close request follow only a completed save; if the save throws,
        // neither happens.
        await settingsStore.SaveAsync(settings).ConfigureAwait(true);
        ResultSettings = settings;
        CloseRequested?.Invoke(this, true);
    }

    private EstimatePricingProfileSettings BuildProfile()
    {
        if (!TryParsePercent(ProfitMarginPercent, out var profitMargin))
        {
            throw new InvalidOperationException("Profit margin must be a valid percentage between 0 and 99.999.");
        }

        return new EstimatePricingProfileSettings
        {
            Name = string.IsNullOrWhiteSpace(ProfileName) ? "Residential Default" : ProfileName.Trim(),
            PreferredSupplierId = SelectedSupplier.SupplierId,
            PreferredSupplierName = SelectedSupplier.SupplierId is null ? null : SelectedSupplier.DisplayName,
            ProfitMarginRate = profitMargin,
            LaborRates = [.. LaborRates.Select(row => row.ToSetting())],
            EquipmentRates = [.. EquipmentRates.Select(row => row.ToSetting())],
            DefaultWasteFactors = [.. WasteFactors.Select(row => row.ToSetting())],
        };
    }

    private void RemoveSelected<T>(ObservableCollection<T> rows)
    {
        // Labor and equipment rows share one row type, so the collection's identity, not its type,
        // picks which selection applies. The cast gives the arms a common type.
        var selected = rows switch
        {
            ObservableCollection<EstimateRateRowViewModel> when ReferenceEquals(rows, LaborRates) => SelectedLaborRate,
            ObservableCollection<EstimateRateRowViewModel> when ReferenceEquals(rows, EquipmentRates) => SelectedEquipmentRate,
            ObservableCollection<EstimateWasteRowViewModel> => (object?)SelectedWasteFactor,
            _ => null,
        };
        // Nothing happens when no row is selected or the selection's type doesn't match T.
        if (selected is T typed)
        {
            rows.Remove(typed);
        }
    }

    /// <summary>
    /// New rows start as PlumbingPipe, unit "each", with cost 0.
    /// </summary>
    private static EstimateRateRowViewModel NewRateRow()
        => new(Enum.GetName(QuantityTakeoffCategory.PlumbingPipe)!, "each", 0m, "New rate");

    private static EstimateWasteRowViewModel NewWasteRow()
        => new(Enum.GetName(QuantityTakeoffCategory.PlumbingPipe)!, 0d);

    /// <summary>
    /// Turns a scenario rate's enum key into the string category and unit that settings store.
    /// </summary>
    private static EstimateRateSetting ToSetting(EstimateRate rate) => new()
    {
        Category = rate.Key.Category.ToString(),
        Unit = rate.Key.Unit.ToString(),
        UnitCost = rate.UnitCost,
        Description = rate.Description,
    };

    /// <summary>
    /// Matches the stored unit to a canonical option value, ignoring case. An unknown unit is shown
    /// as its raw string.
    /// </summary>
    private string ToDisplayUnit(string unit)
        => Units.FirstOrDefault(option => string.Equals(option.Value, unit, StringComparison.OrdinalIgnoreCase))?.DisplayName ?? unit;

    private decimal ToDisplayUnitCost(decimal canonicalUnitCost, string unit)
    {
        // The display system is inferred from the unit labels, since "per ft" appears only when
        // CreateUnitOptions was given Imperial.
        var displaySystem = Units.Any(option => option.DisplayName == "per ft")
            ? UnitDisplaySystem.Imperial
            : UnitDisplaySystem.Metric;

        // Under Metric, and for units that don't parse as MeasurementUnit, the stored cost is
        // shown unchanged.
        if (displaySystem != UnitDisplaySystem.Imperial
            || !Enum.TryParse<MeasurementUnit>(unit, ignoreCase: true, out var parsedUnit))
        {
            return canonicalUnitCost;
        }

        // Under Imperial, a stored LinearMeter cost of 10 is shown as 10 / 3.280839895, about
        // 3.048.
        return parsedUnit switch
        {
            MeasurementUnit.LinearMeter => canonicalUnitCost / 3.280839895m,
            MeasurementUnit.SquareMeter => canonicalUnitCost / 10.763910417m,
            MeasurementUnit.CubicMeter => canonicalUnitCost / 35.314666721m,
            MeasurementUnit.Kilogram => canonicalUnitCost / 2.204622622m,
            _ => canonicalUnitCost,
        };
    }

    /// <summary>
    /// Value holds the canonical MeasurementUnit name and DisplayName holds the label for the
    /// chosen system; Each is labelled the same in both systems.
    /// </summary>
    private static IReadOnlyList<EstimateUnitOption> CreateUnitOptions(UnitDisplaySystem unitSystem)
    {
        return
        [
            new EstimateUnitOption(nameof(MeasurementUnit.Each), "each"),
            new EstimateUnitOption(nameof(MeasurementUnit.LinearMeter), unitSystem == UnitDisplaySystem.Imperial ? "per ft" : "per m"),
            new EstimateUnitOption(nameof(MeasurementUnit.SquareMeter), unitSystem == UnitDisplaySystem.Imperial ? "per ft²" : "per m²"),
            new EstimateUnitOption(nameof(MeasurementUnit.CubicMeter), unitSystem == UnitDisplaySystem.Imperial ? "per ft³" : "per m³"),
            new EstimateUnitOption(nameof(MeasurementUnit.Kilogram), unitSystem == UnitDisplaySystem.Imperial ? "per lb" : "per kg"),
        ];
    }

    private static bool TryParsePercent(string? input, out decimal rate)
    {
        rate = 0m;
        // Tries the current culture, then the invariant one. Thousands separators are disallowed
        // so that "12.5" under a comma-decimal culture fails the first parse instead of being read
        // as a grouped number. It then parses as 12.5 under the invariant culture. A trailing "%"
        // is dropped first.
        if (!decimal.TryParse(input?.Trim().TrimEnd('%'), NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var percent)
            && !decimal.TryParse(input?.Trim().TrimEnd('%'), NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out percent))
        {
            return false;
        }

        // "15%" becomes 0.15. "100" becomes 1 and "-5" becomes -0.05; both return false, although
        // rate still holds the value.
        rate = percent / 100m;
        return rate >= 0 && rate < 1;
    }

    /// <summary>
    /// Shows the fraction as a percent with up to three decimals: 0.125 shows as "12.5" and 0.15 as
    /// "15".
    /// </summary>
    private static string FormatPercent(decimal rate) => (rate * 100m).ToString("0.###", CultureInfo.CurrentCulture);

    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        // Each character that the platform forbids in file names becomes '-'; on Windows "A/B"
        // becomes "A-B".
        var sanitized = new string(name.Select(character => invalid.Contains(character) ? '-' : character).ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "estimate-pricing-profile" : sanitized;
    }
}
