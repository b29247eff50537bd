/*
 * Tests HttpLicenseActivationClient and LicenseRefreshService in two settings. The first is the
 * licensing server process that LicensingServerFixture starts once for the class, which the
 * assertions expect to activate and validate no license. The second is an in-memory AnswerHandler
 * that reports a successful activation carrying a chosen claim. The handler lets the client's
 * signature check run without any network. Every client is given the same secret that
 * LicenseTestClaims signs with.
 */
using System.Net;
using System.Net.Http.Json;
using TordaVel.Licensing;

namespace TordaVel.Tests.Licensing;

public sealed class HttpLicenseActivationClientTests : IClassFixture<LicensingServerFixture>
{
    private readonly LicensingServerFixture server;

    public HttpLicenseActivationClientTests(LicensingServerFixture server)
    {
        this.server = server;
    }

    /// <summary>
    /// Uses the same fingerprint provider that the signed test claims take their device hash from.
    /// </summary>
    private static LicenseActivationRequest Request() =>
        new("TEST-KEY", new DefaultDeviceFingerprintProvider().GetFingerprint(), "1.0.0", "test-machine");

    [Fact]
    public async Task Activation_through_the_stand_in_service_is_refused()
    {
        using var httpClient = new HttpClient();
        var client = new HttpLicenseActivationClient(httpClient, server.BaseUri, "1.0.0", [LicenseTestClaims.TestSecret]);

        var result = await client.ActivateAsync(Request());

        Assert.False(result.Succeeded);
        Assert.Null(result.Claim);
        Assert.Contains("activates no license", result.Message);
    }

    [Fact]
    public async Task A_returned_claim_is_accepted_only_with_a_valid_signature()
    {
        var signed = LicenseTestClaims.Signed();
        // The feature is added after signing, so the old signature no longer matches the content.
        // The client is expected to drop the claim and report Invalid.
        var forged = signed with { Features = [.. signed.Features, LicensedFeature.ThreeDView] };

        var accepted = await ActivateAgainstAnswerAsync(signed);
        var refused = await ActivateAgainstAnswerAsync(forged);

        Assert.True(accepted.Succeeded);
        Assert.Equal(signed.LicenseId, accepted.Claim?.LicenseId);
        Assert.False(refused.Succeeded);
        Assert.Null(refused.Claim);
        Assert.Equal(LicenseStatusCode.Invalid, refused.Status);
    }

    [Fact]
    public async Task Refresh_reports_not_applicable_transient_failure_and_rejection()
    {
        using var httpClient = new HttpClient();
        var fingerprint = new DefaultDeviceFingerprintProvider();
        var store = new JsonLicenseClaimStore(LicenseTestClaims.TempClaimPath());
        // Nothing listens on this port, so requests are expected to fail to connect, which
        // exercises the transient-failure path.
        var downUri = new Uri($"http://127.0.0.1:{LicensingServerFixture.FreePort()}/");
        var down = new LicenseRefreshService(store, new HttpLicenseActivationClient(httpClient, downUri, "1.0.0", [LicenseTestClaims.TestSecret]), fingerprint);
        var standIn = new LicenseRefreshService(store, new HttpLicenseActivationClient(httpClient, server.BaseUri, "1.0.0", [LicenseTestClaims.TestSecret]), fingerprint);

        // The store is still empty at this point, so there is no claim to refresh.
        Assert.Equal(LicenseRefreshStatus.NotApplicable, (await standIn.RefreshAsync()).Status);

        await store.SaveAsync(LicenseTestClaims.Signed());
        // The claim was validated an hour ago, so an unforced refresh is expected to report
        // Current even though the server is unreachable. The forced refresh that follows does try
        // the server and fails transiently.
        Assert.Equal(LicenseRefreshStatus.Current, (await down.RefreshAsync(force: false)).Status);
        Assert.Equal(LicenseRefreshStatus.TransientFailure, (await down.RefreshAsync()).Status);
        // A transient failure keeps the stored claim in place.
        Assert.NotNull(await store.LoadAsync());

        // The running server rejects the forced refresh, and the rejection clears the store.
        var rejected = await standIn.RefreshAsync();
        Assert.Equal(LicenseRefreshStatus.Rejected, rejected.Status);
        Assert.Contains("validates no license", rejected.Message);
        Assert.Null(await store.LoadAsync());
    }

    private static async Task<LicenseActivationResult> ActivateAgainstAnswerAsync(LicenseClaim claim)
    {
        // Every request is answered by AnswerHandler, so the host in the URI below is never
        // contacted.
        using var httpClient = new HttpClient(new AnswerHandler(claim));
        var client = new HttpLicenseActivationClient(httpClient, new Uri("http://licensing.test/"), "1.0.0", [LicenseTestClaims.TestSecret]);
        return await client.ActivateAsync(Request());
    }

    /// <summary>
    /// Answers every request as a service that activated the license with the given claim.
    /// </summary>
    private sealed class AnswerHandler(LicenseClaim claim) : HttpMessageHandler
    {
        /// <summary>
        /// Serializes with the client's own SerializerOptions so property naming matches what the
        /// client reads back.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = JsonContent.Create(
                    new { success = true, status = "Activated", message = "Activated.", claim },
                    options: HttpLicenseActivationClient.SerializerOptions)
            });
    }
}
