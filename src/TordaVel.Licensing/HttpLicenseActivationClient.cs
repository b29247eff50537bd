/*
 * Every call goes through PostAsync, which resolves a relative path against the base address and
 * posts the body as JSON. Activation and validation pass the answer to SendAsync, which turns it
 * into a LicenseActivationResult. Deactivation only checks the success flag and throws on a
 * refusal.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TordaVel.Licensing;

/// <summary>
/// Talks JSON to the licensing service under the base address, beside its health check:
/// POST api/licensing/activate.php, validate.php and deactivate.php. Every answer has the shape
/// { success, status, message, claim }. A claim is accepted only when its signature verifies with
/// one of the claim secrets. Server errors (5xx), network failures and timeouts throw, so callers
/// can tell an outage from a refusal.
/// </summary>
public sealed class HttpLicenseActivationClient : ILicenseActivationClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the converter writes and
    /// reads enums as their names. The same options serve every request and answer.
    /// </summary>
    public static JsonSerializerOptions SerializerOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly HttpClient httpClient;
    private readonly Uri serviceBaseUri;
    private readonly string applicationVersion;
    private readonly IReadOnlyList<string> claimSecrets;

    public HttpLicenseActivationClient(
        HttpClient httpClient,
        Uri serviceBaseUri,
        string applicationVersion,
        IReadOnlyList<string> claimSecrets)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        ArgumentNullException.ThrowIfNull(serviceBaseUri);
        // Relative paths resolve under the base only when it ends in "/".
        this.serviceBaseUri = serviceBaseUri.AbsoluteUri.EndsWith('/')
            ? serviceBaseUri
            : new Uri(serviceBaseUri.AbsoluteUri + "/");
        // A null version becomes "unknown". Validation and deactivation send this value, while
        // activation sends the version carried by the request.
        this.applicationVersion = applicationVersion ?? "unknown";
        this.claimSecrets = claimSecrets ?? throw new ArgumentNullException(nameof(claimSecrets));
    }

    public Task<LicenseActivationResult> ActivateAsync(LicenseActivationRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return SendAsync(
            "api/licensing/activate.php",
            new ActivationBody(request.LicenseKey, request.DeviceFingerprint.Hash, request.ApplicationVersion, request.MachineName),
            cancellationToken);
    }

    public Task<LicenseActivationResult> ValidateAsync(LicenseClaim claim, DeviceFingerprint deviceFingerprint, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(claim);
        ArgumentNullException.ThrowIfNull(deviceFingerprint);
        // The stored claim is sent back together with its license id and the current device hash.
        return SendAsync(
            "api/licensing/validate.php",
            new ValidationBody(claim.LicenseId, deviceFingerprint.Hash, applicationVersion, claim),
            cancellationToken);
    }

    public async Task DeactivateAsync(LicenseDeactivationRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var answer = await PostAsync(
                "api/licensing/deactivate.php",
                new DeactivationBody(request.LicenseId, request.DeviceFingerprint.Hash, applicationVersion),
                cancellationToken)
            .ConfigureAwait(false);
        // Unlike the other two calls, a refusal here becomes an exception, and the status text is
        // not used.
        if (!answer.Success)
        {
            throw new InvalidOperationException(answer.Message ?? "The licensing service refused the deactivation.");
        }
    }

    private async Task<LicenseActivationResult> SendAsync<TBody>(string path, TBody body, CancellationToken cancellationToken)
    {
        var answer = await PostAsync(path, body, cancellationToken).ConfigureAwait(false);
        // An unknown or missing status falls back on the success flag: Activated on success,
        // Invalid otherwise.
        var status = Enum.TryParse<LicenseStatusCode>(answer.Status, ignoreCase: true, out var parsed)
            ? parsed
            : answer.Success ? LicenseStatusCode.Activated : LicenseStatusCode.Invalid;
        var message = answer.Message ?? (answer.Success ? "License is active." : "The licensing service refused the request.");
        if (!answer.Success || answer.Claim is null)
        {
            // A failed result never reports Activated. Example: success true with no claim and
            // status "Activated" gives Failed(Invalid).
            return LicenseActivationResult.Failed(status == LicenseStatusCode.Activated ? LicenseStatusCode.Invalid : status, message);
        }

        if (!LicenseClaimSignature.IsValid(answer.Claim, claimSecrets))
        {
            return LicenseActivationResult.Failed(
                LicenseStatusCode.Invalid,
                "The licensing service returned a license claim with an invalid signature. The claim was not accepted.");
        }

        return new LicenseActivationResult(true, status, message, answer.Claim);
    }

    /// <summary>
    /// A refusal (2xx or 4xx with a JSON answer) is returned; a 5xx answer, or one that is not the
    /// service's JSON, throws HttpRequestException.
    /// </summary>
    private async Task<ServiceAnswer> PostAsync<TBody>(string path, TBody body, CancellationToken cancellationToken)
    {
        using var response = await httpClient
            .PostAsJsonAsync(new Uri(serviceBaseUri, path), body, SerializerOptions, cancellationToken)
            .ConfigureAwait(false);
        // Only 5xx answers throw before the body is read; a 4xx answer's JSON is read as a
        // refusal.
        if ((int)response.StatusCode >= 500)
        {
            response.EnsureSuccessStatusCode();
        }

        try
        {
            // A JSON body of null gives no answer and is treated as empty.
            return await response.Content
                       .ReadFromJsonAsync<ServiceAnswer>(SerializerOptions, cancellationToken)
                       .ConfigureAwait(false)
                   ?? throw new HttpRequestException("The licensing service returned an empty answer.");
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            // For a non-2xx answer this throws first, carrying the status code; only an unreadable
            // 2xx answer reaches the wrapped exception below.
            response.EnsureSuccessStatusCode();
            throw new HttpRequestException("The licensing service returned an unreadable answer.", exception);
        }
    }

    /// <summary>
    /// Property names go out in camelCase, for example licenseKey and deviceFingerprint; the device
    /// fingerprint is sent as its hash string.
    /// </summary>
    private sealed record ActivationBody(string LicenseKey, string DeviceFingerprint, string ApplicationVersion, string MachineName);

    private sealed record ValidationBody(string LicenseId, string DeviceFingerprint, string ApplicationVersion, LicenseClaim Claim);

    private sealed record DeactivationBody(string LicenseId, string DeviceFingerprint, string ApplicationVersion);

    /// <summary>
    /// Fields missing from the answer read as null or false; SendAsync supplies the defaults for
    /// status and message.
    /// </summary>
    private sealed record ServiceAnswer(bool Success, string? Status, string? Message, LicenseClaim? Claim);
}
