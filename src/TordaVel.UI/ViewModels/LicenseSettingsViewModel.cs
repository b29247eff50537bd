/*
 * Edits the licensing service base URL and claim secret, starting from the current settings.
 * TestConnection sends a GET to a health endpoint under the normalized base URL and reports the
 * result in Status. Save validates the fields, stores a copy of the settings with the new values
 * through the settings store, exposes it as ResultSettings and raises CloseRequested with true;
 * Cancel raises it with false. A blank URL is allowed on save, while a non-empty one must be
 * absolute HTTP or HTTPS and needs a secret.
 */
using TordaVel.Core.Configuration;
using System.Net.Http;
using System.Windows.Input;

namespace TordaVel.UI.ViewModels;

public sealed class LicenseSettingsViewModel : ObservableObject
{
    private readonly AppSettings currentSettings;
    private readonly ISettingsStore settingsStore;
    private readonly HttpClient httpClient;
    private string licensingServiceBaseUrl;
    private string licensingClaimSecret;
    private string status;

    /// <summary>
    /// The argument is true after a successful save and false on cancel.
    /// </summary>
    public event EventHandler<bool>? CloseRequested;

    public LicenseSettingsViewModel(AppSettings currentSettings, ISettingsStore settingsStore, HttpClient httpClient)
    {
        this.currentSettings = currentSettings ?? throw new ArgumentNullException(nameof(currentSettings));
        this.settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        licensingServiceBaseUrl = currentSettings.LicensingServiceBaseUrl;
        licensingClaimSecret = currentSettings.LicensingClaimSecret;
        // The initial message depends only on whether a URL is already configured.
        status = string.IsNullOrWhiteSpace(licensingServiceBaseUrl)
            ? "Local development activation is active because no online service URL is configured."
            : "Online licensing service URL is configured.";
        TestConnectionCommand = new AsyncRelayCommand(TestConnectionAsync);
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        // Only the fields are cleared; Save must still run to persist the empty values.
        UseLocalFallbackCommand = new RelayCommand(() =>
        {
            LicensingServiceBaseUrl = string.Empty;
            LicensingClaimSecret = string.Empty;
            Status = "Custom licensing settings cleared. The built-in production licensing service will be used.";
        });
        CancelCommand = new RelayCommand(() => CloseRequested?.Invoke(this, false));
    }

    public string LicensingServiceBaseUrl
    {
        get => licensingServiceBaseUrl;
        set => SetProperty(ref licensingServiceBaseUrl, value);
    }

    public string LicensingClaimSecret
    {
        get => licensingClaimSecret;
        set => SetProperty(ref licensingClaimSecret, value);
    }

    public string Status
    {
        get => status;
        private set => SetProperty(ref status, value);
    }

    public AppSettings? ResultSettings { get; private set; }
    public ICommand TestConnectionCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand UseLocalFallbackCommand { get; }
    public ICommand CancelCommand { get; }

    private async Task TestConnectionAsync()
    {
        // A blank field fails here too, so testing needs a URL.
        if (!TryNormalizeUrl(out var baseUri))
        {
            Status = "Enter a valid absolute HTTP or HTTPS URL, or clear the field to use the built-in production licensing service.";
            return;
        }

        try
        {
            // The relative path resolves against a base ending in a slash, so any base path
            // segment is kept; ConfigureAwait(true) resumes on the captured context before Status
            // is set.
            using var response = await httpClient.GetAsync(new Uri(baseUri, "api/licensing/health.php")).ConfigureAwait(true);
            Status = response.IsSuccessStatusCode
                ? "Licensing service health check succeeded."
                : $"Licensing service health check failed with HTTP {(int)response.StatusCode}.";
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // Network failures, timeouts surfacing as TaskCanceledException and invalid requests
            // are reported instead of thrown; non-success status codes are handled above.
            Status = "Licensing service health check failed: " + exception.Message;
        }
    }

    private async Task SaveAsync()
    {
        // A blank URL skips both checks and stores no custom service.
        if (!string.IsNullOrWhiteSpace(LicensingServiceBaseUrl) && !TryNormalizeUrl(out _))
        {
            Status = "Cannot save: licensing service URL must be a valid absolute HTTP or HTTPS URL.";
            return;
        }

        if (!string.IsNullOrWhiteSpace(LicensingServiceBaseUrl) && string.IsNullOrWhiteSpace(LicensingClaimSecret))
        {
            Status = "Cannot save: online licensing requires the PHP claim signing secret.";
            return;
        }

        // The with-copy keeps every other setting from currentSettings; the URL gets a trailing
        // slash and the secret is trimmed.
        ResultSettings = currentSettings with
        {
            LicensingServiceBaseUrl = NormalizeForStorage(LicensingServiceBaseUrl),
            LicensingClaimSecret = LicensingClaimSecret.Trim()
        };
        // ResultSettings is assigned before the store writes; an exception from the store is not
        // caught here, so CloseRequested is then not raised.
        await settingsStore.SaveAsync(ResultSettings).ConfigureAwait(true);
        Status = string.IsNullOrWhiteSpace(ResultSettings.LicensingServiceBaseUrl)
            ? "License settings saved. Built-in production licensing service will be used."
            : "License settings saved. Online activation will use the configured service.";
        CloseRequested?.Invoke(this, true);
    }

    private bool TryNormalizeUrl(out Uri baseUri)
    {
        baseUri = null!;
        var value = LicensingServiceBaseUrl.Trim();
        // Relative or malformed input fails.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
            return false;
        // Schemes compare case-insensitively; any scheme other than http or https, such as ftp,
        // fails.
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The trailing slash governs relative resolution: with a base path ending in 'app' and no
        // slash, 'api/...' would replace 'app', whereas with 'app/' it is appended after it.
        baseUri = new Uri(NormalizeForStorage(value), UriKind.Absolute);
        return true;
    }

    private static string NormalizeForStorage(string value)
    {
        // Whitespace-only input becomes empty; otherwise a slash is appended unless the value
        // already ends with one, e.g. ' x ' gives 'x/'.
        var trimmed = value.Trim();
        if (trimmed.Length == 0)
            return string.Empty;
        return trimmed.EndsWith("/", StringComparison.Ordinal) ? trimmed : trimmed + "/";
    }
}
