/*
 * Checks how LocalLicenseService turns a stored claim into a LicenseEvaluation, and how
 * LocalLicenseFeatureAuthorizer grants features from that evaluation. EvaluateAsync writes the
 * claim, if there is one, to a fresh temporary file. It then evaluates it with this machine's
 * fingerprint and a secret provider that returns only the test secret, so each case starts
 * isolated. The last test covers the JSON claim store on its own.
 */
using TordaVel.Licensing;

namespace TordaVel.Tests.Licensing;

public sealed class LicenseEvaluationTests
{
    private readonly LocalLicenseFeatureAuthorizer authorizer = new();

    private static async Task<LicenseEvaluation> EvaluateAsync(LicenseClaim? claim)
    {
        var store = new JsonLicenseClaimStore(LicenseTestClaims.TempClaimPath());
        // A null claim skips the save, leaving the store empty: the trial-mode case.
        if (claim is not null)
        {
            await store.SaveAsync(claim);
        }

        return await new LocalLicenseService(
                store,
                new DefaultDeviceFingerprintProvider(),
                _ => Task.FromResult<IReadOnlyList<string>>([LicenseTestClaims.TestSecret]))
            .GetCurrentLicenseAsync();
    }

    [Fact]
    public async Task Without_a_claim_trial_mode_grants_only_basic_drawing_tools()
    {
        var evaluation = await EvaluateAsync(null);

        Assert.Equal(LicenseStatusCode.Trial, evaluation.Status);
        Assert.True(evaluation.IsUsable);
        Assert.True(authorizer.IsAuthorized(evaluation, LicensedFeature.Wall));
        Assert.False(authorizer.IsAuthorized(evaluation, LicensedFeature.Estimating));
        Assert.False(authorizer.IsAuthorized(evaluation, LicensedFeature.ThreeDView));
    }

    [Fact]
    public async Task An_activated_claim_grants_the_features_it_lists_and_no_others()
    {
        var evaluation = await EvaluateAsync(LicenseTestClaims.Signed());

        Assert.Equal(LicenseStatusCode.Activated, evaluation.Status);
        Assert.True(authorizer.IsAuthorized(evaluation, LicensedFeature.Estimating));
        Assert.False(authorizer.IsAuthorized(evaluation, LicensedFeature.ThreeDView));
    }

    [Fact]
    public async Task Unsigned_and_tampered_claims_are_refused()
    {
        var signed = LicenseTestClaims.Signed();
        // The unsigned claim has an empty signature. The altered claim widens its features to
        // every LicensedFeature after signing. Both are expected to come back Invalid and to grant
        // nothing, not even Wall.
        var unsigned = signed with { Signature = string.Empty };
        var tampered = signed with { Features = Enum.GetValues<LicensedFeature>() };

        foreach (var claim in new[] { unsigned, tampered })
        {
            var evaluation = await EvaluateAsync(claim);

            Assert.Equal(LicenseStatusCode.Invalid, evaluation.Status);
            Assert.False(authorizer.IsAuthorized(evaluation, LicensedFeature.Wall));
            Assert.False(authorizer.IsAuthorized(evaluation, LicensedFeature.ThreeDView));
        }
    }

    [Fact]
    public async Task Validation_overdue_within_the_grace_runs_on_offline_grace()
    {
        // Signed re-signs the changed claim, so only the dates matter. Validation 3 days ago is
        // inside the 14-day grace that Signed sets, so the claim stays usable.
        var evaluation = await EvaluateAsync(LicenseTestClaims.Signed(claim => claim with
        {
            LastValidatedAtUtc = DateTimeOffset.UtcNow.AddDays(-3)
        }));

        Assert.Equal(LicenseStatusCode.OfflineGrace, evaluation.Status);
        Assert.True(authorizer.IsAuthorized(evaluation, LicensedFeature.Estimating));
    }

    [Fact]
    public async Task Expired_past_grace_other_device_or_future_validation_claims_are_not_usable()
    {
        var now = DateTimeOffset.UtcNow;
        // Each changed claim is re-signed, so its signature is valid and only the changed field
        // decides the status. The cases are: expired a minute ago; validated 15 days ago, one day
        // past the 14-day grace, also Expired; a changed device hash; and a validation time in the
        // future.
        var cases = new (LicenseClaim Claim, LicenseStatusCode Expected)[]
        {
            (LicenseTestClaims.Signed(claim => claim with { ExpiresAtUtc = now.AddMinutes(-1) }), LicenseStatusCode.Expired),
            (LicenseTestClaims.Signed(claim => claim with { LastValidatedAtUtc = now.AddDays(-15) }), LicenseStatusCode.Expired),
            (LicenseTestClaims.Signed(claim => claim with { DeviceFingerprintHash = new string('0', 64) }), LicenseStatusCode.Invalid),
            (LicenseTestClaims.Signed(claim => claim with { LastValidatedAtUtc = now.AddDays(2) }), LicenseStatusCode.Invalid)
        };

        foreach (var (claim, expected) in cases)
        {
            var evaluation = await EvaluateAsync(claim);

            Assert.Equal(expected, evaluation.Status);
            Assert.False(evaluation.IsUsable);
            Assert.False(authorizer.IsAuthorized(evaluation, LicensedFeature.Wall));
        }
    }

    [Fact]
    public async Task The_claim_store_round_trips_a_signed_claim_and_clears_it()
    {
        var store = new JsonLicenseClaimStore(LicenseTestClaims.TempClaimPath());
        var claim = LicenseTestClaims.Signed();

        await store.SaveAsync(claim);
        var loaded = await store.LoadAsync();

        Assert.NotNull(loaded);
        // Record equality compares the Features arrays by reference. Array.Empty returns one
        // shared instance, so blanking Features on both sides compares every other member, and the
        // next line compares Features element by element.
        Assert.Equal(claim with { Features = Array.Empty<LicensedFeature>() }, loaded with { Features = Array.Empty<LicensedFeature>() });
        Assert.Equal(claim.Features, loaded.Features);
        // The loaded claim must still verify, so the round trip has to preserve every field the
        // signature covers.
        Assert.True(LicenseClaimSignature.IsValid(loaded, [LicenseTestClaims.TestSecret]));

        // After ClearAsync, LoadAsync is expected to return null rather than throw.
        await store.ClearAsync();
        Assert.Null(await store.LoadAsync());
    }
}
