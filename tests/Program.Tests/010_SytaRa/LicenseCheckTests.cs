/*
 * Activates a key that licensing refuses, then checks that every downstream licence query sees no
 * licence. The V2 validation, the DTO, both feature checks, the AI feature status and the client
 * registry all read the shared static state of LicenseStatusHelper. Initialization therefore has
 * to succeed before the install is tried.
 */
using Duende.AccessTokenManagement;
using LicenseSpring;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using SytaRa.Licensing;
using SytaRa.Options;
using SytaRa.Services;
using Xunit;

namespace Program.Tests.SytaRaTests;

public class LicenseCheckTests
{
    [Fact]
    public void The_licence_check_refuses_and_nothing_downstream_gets_a_licence()
    {
        Assert.True(LicenseStatusHelper.EnsureInitialized());

        // The install reports failure as a message rather than an exception, and the rest of the
        // test follows from that failed state.
        var message = LicenseStatusHelper.InstallLicense(LicenseID.FromKey("CLS-AAAA-BBBB-CCCC"));

        Assert.StartsWith("License activation failed", message);
        Assert.False(LicenseStatusHelper.ValidateLicenseV2(true));
        Assert.False(LicenseStatusHelper.IsV2License);
        Assert.Null(LicenseStatusHelper.GetLicenseDto());
        Assert.False(LicenseStatusHelper.ValidateAiReviewFeatureExpiration());
        Assert.False(LicenseStatusHelper.ValidateRequestQuoteFeature());
        // Passing forceRefresh makes the AI status read the current refused state rather than a
        // cached one.
        Assert.Equal(AiFeatureLicense.NotLicensedMessage, AiFeatureLicense.GetStatus(forceRefresh: true).Refusal);

        // The DTO is null at this point, as asserted above, so EnsureClientFor is handed null
        // despite the ! and must report false.
        var registry = new LicenseClientRegistry(Options.Create(new AuthOptions { Authority = "https://localhost" }),
            new OptionsCache<ClientCredentialsClient>(), NullLogger<LicenseClientRegistry>.Instance);
        Assert.False(registry.EnsureClientFor(LicenseStatusHelper.GetLicenseDto()!));
    }
}
