/*
 * Picks, on every activation, validation or deactivation call, which licensing client to forward
 * the call to. Settings are reloaded each time, so a changed service address or claim secret
 * applies to the next call. A blank address falls back to the built-in production address, and an
 * address that is not an absolute URI sends the call to the shared local client. Any other address
 * gets a new HTTP client built with the accepted claim secrets and this assembly's version.
 */
using System.Net.Http;
using TordaVel.Core.Configuration;
using TordaVel.Licensing;

namespace TordaVel.UI.Services;

public sealed class ConfiguredLicenseActivationClient : ILicenseActivationClient
{
    private const string ProductionLicensingServiceUrl = "https://licensing.example/TordaVel/";
    private const string ProductionClaimSecret = "<production-claim-secret>";
    private const string LegacyProductionClaimSecret = "<legacy-production-claim-secret>";
    private ISettingsStore settingsStore;
    private HttpClient httpClient;
    /// <summary>
    /// This single local client instance serves every call that falls back to local licensing.
    /// </summary>
    private readonly LocalLicenseActivationClient localClient = new(null);

    public ConfiguredLicenseActivationClient(ISettingsStore settingsStore, HttpClient httpClient)
    {
        this.settingsStore = settingsStore; this.httpClient = httpClient;
    }

    public async Task<LicenseActivationResult> ActivateAsync(LicenseActivationRequest request, CancellationToken cancellationToken = default)
    { return await (await ResolveClientAsync(cancellationToken).ConfigureAwait(false)).ActivateAsync(request, cancellationToken).ConfigureAwait(false); }

    public async Task<LicenseActivationResult> ValidateAsync(LicenseClaim claim, DeviceFingerprint deviceFingerprint, CancellationToken cancellationToken = default)
    { return await (await ResolveClientAsync(cancellationToken).ConfigureAwait(false)).ValidateAsync(claim, deviceFingerprint, cancellationToken).ConfigureAwait(false); }

    public async Task DeactivateAsync(LicenseDeactivationRequest request, CancellationToken cancellationToken = default)
    { await (await ResolveClientAsync(cancellationToken).ConfigureAwait(false)).DeactivateAsync(request, cancellationToken).ConfigureAwait(false); }

    private async Task<ILicenseActivationClient> ResolveClientAsync(CancellationToken cancellationToken)
    {
        var settings = await settingsStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        // Surrounding whitespace is trimmed before the address is parsed.
        var serviceUrl = string.IsNullOrWhiteSpace(settings.LicensingServiceBaseUrl)
            ? ProductionLicensingServiceUrl : settings.LicensingServiceBaseUrl.Trim();
        var claimSecrets = AcceptedClaimSecrets(settings.LicensingClaimSecret);
        // The address is checked before the secret requirement, so the requirement applies only to
        // online licensing and the local fallback works whatever the secret setting holds.
        if (!Uri.TryCreate(serviceUrl, UriKind.Absolute, out var vendorUri)) return localClient;
        if (claimSecrets.Count == 0)
            throw new InvalidOperationException("Online licensing requires a configured claim signing secret.");
        // Passes this assembly's version string to the HTTP client, or "unknown" when the assembly
        // has none.
        var version = typeof(ConfiguredLicenseActivationClient).Assembly.GetName().Version?.ToString() ?? "unknown";
        return new HttpLicenseActivationClient(httpClient, vendorUri, version, claimSecrets);
    }
    /// <summary>
    /// The claim secrets that the saved setting accepts; stored claims are checked against them too.
    /// </summary>
    public async Task<IReadOnlyList<string>> LoadAcceptedClaimSecretsAsync(CancellationToken cancellationToken = default) =>
        AcceptedClaimSecrets((await settingsStore.LoadAsync(cancellationToken).ConfigureAwait(false)).LicensingClaimSecret);
    /// <summary>
    /// A blank setting, or a trimmed setting equal to either built-in secret, yields the built-in
    /// set, so both built-in secrets stay accepted. Any other value is trimmed and used alone. The
    /// comparison is ordinal and case-sensitive.
    /// </summary>
    private static IReadOnlyList<string> AcceptedClaimSecrets(string? configuredSecret)
    {
        if (string.IsNullOrWhiteSpace(configuredSecret)) return ProductionClaimSecrets();
        var secret = configuredSecret.Trim();
        if (string.Equals(secret, ProductionClaimSecret, StringComparison.Ordinal) ||
            string.Equals(secret, LegacyProductionClaimSecret, StringComparison.Ordinal))
            return ProductionClaimSecrets();
        return [secret];
    }
    private static IReadOnlyList<string> ProductionClaimSecrets()
    {
        // If the two built-in secrets are identical, the list holds one entry rather than a
        // duplicate.
        const string canonicalSecret = ProductionClaimSecret;
        const string legacySecret = LegacyProductionClaimSecret;
        return string.Equals(canonicalSecret, legacySecret, StringComparison.Ordinal)
            ? [canonicalSecret]
            : [canonicalSecret, legacySecret];
    }
}
