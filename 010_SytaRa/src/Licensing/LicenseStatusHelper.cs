using LicenseSpring;
using Serilog;
using SytaRa.AsyncTasks.DTOs;

namespace SytaRa.Licensing
{
    /// <summary>
    /// The licence check of the Designer: one licence client for the product
    /// (<see cref="AppConstants.LicensedApp"/>), its installed licence, and the features it grants.
    /// Nothing is licensed unless the licence client reports a valid licence.
    /// </summary>
    public static class LicenseStatusHelper
    {
        /// <summary>Feature that unlocks the AI review (design pre-check).</summary>
        public const string AiReviewFeature = "ai_review";

        /// <summary>Feature that unlocks requesting a quote.</summary>
        public const string RequestQuoteFeature = "request_quote";

        private static readonly object Gate = new();

        /// <summary>The licence client; null until <see cref="EnsureInitialized"/> succeeded.</summary>
        public static ILicenseManager? ClientLicense { get; private set; }

        /// <summary>Why the last <see cref="EnsureInitialized"/> failed; null after a success.</summary>
        public static Exception? InitializationException { get; private set; }

        /// <summary>True when a licence of the licence client (a V2 licence) is installed.</summary>
        public static bool IsV2License => CurrentLicense() != null;

        /// <summary>
        /// Creates the licence client once. False, with <see cref="InitializationException"/> set,
        /// when it cannot be created.
        /// </summary>
        public static bool EnsureInitialized()
        {
            lock (Gate)
            {
                if (ClientLicense != null) return true;
                try
                {
                    ClientLicense = new LicenseManager(AppConstants.LicensedApp);
                    InitializationException = null;
                    return true;
                }
                catch (Exception ex)
                {
                    InitializationException = ex;
                    Log.Error(ex, "Licence client could not be initialized");
                    return false;
                }
            }
        }

        /// <summary>
        /// True when a valid licence is installed. With <paramref name="showMessage"/> the licence is
        /// also checked with the licence server and the outcome is logged; without it only the
        /// installed licence is read.
        /// </summary>
        public static bool ValidateLicenseV2(bool showMessage)
        {
            var license = CurrentLicense();
            if (license == null)
            {
                if (showMessage) Log.Warning("No licence is installed for {Product}", AppConstants.LicensedApp);
                return false;
            }

            try
            {
                if (showMessage) license.Check();
                var valid = license.IsValid() && !IsExpired(license.ValidityPeriod());
                if (showMessage) Log.Information("Licence check: {Status}", GetLicenseStatus());
                return valid;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Licence check failed");
                return false;
            }
        }

        /// <summary>The installed licence key, or empty.</summary>
        public static string GetLicenseCode() => CurrentLicense()?.Key() ?? string.Empty;

        /// <summary>A short text for the state of the installed licence.</summary>
        public static string GetLicenseStatus()
        {
            var license = CurrentLicense();
            if (license == null) return "Not activated";
            var until = license.ValidityPeriod();
            if (IsExpired(until)) return $"Expired on {until:d}";
            if (!license.IsValid()) return "Invalid";
            return until == null ? "Active" : $"Active until {until:d}";
        }

        /// <summary>Who the installed licence is issued to, or empty.</summary>
        public static string GetLicensedTo()
        {
            var (fullName, email, company) = GetLicenseOwnerInfo();
            return string.Join(", ", new[] { fullName, company, email }.Where(part => !string.IsNullOrWhiteSpace(part)));
        }

        /// <summary>Name, e-mail and company of the licence owner; empty strings without a licence.</summary>
        public static (string FullName, string Email, string Company) GetLicenseOwnerInfo()
        {
            var owner = CurrentLicense()?.Owner();
            if (owner == null) return (string.Empty, string.Empty, string.Empty);
            return ($"{owner.FirstName} {owner.LastName}".Trim(), owner.Email ?? string.Empty, owner.CompanyName ?? string.Empty);
        }

        /// <summary>Activates <paramref name="licenseId"/> with the licence server; returns the message to show.</summary>
        public static string InstallLicense(LicenseID licenseId)
        {
            if (!EnsureInitialized()) return "Licensing module could not be initialized.";
            try
            {
                var license = ClientLicense!.ActivateLicense(licenseId);
                return license.IsValid() ? "License has been successfully activated." : "License activation failed.";
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Licence activation failed");
                return "License activation failed.\n" + ex.Message;
            }
        }

        /// <summary>Returns the installed licence to the licence server; returns the message to show.</summary>
        public static string DeactivateLicense()
        {
            var license = CurrentLicense();
            if (license == null) return "No license is installed.";
            try
            {
                license.Deactivate();
                return "License has been deactivated.";
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Licence deactivation failed");
                return "License deactivation failed.\n" + ex.Message;
            }
        }

        /// <summary>
        /// The credentials of the valid installed licence for the product's API clients; null
        /// without one.
        /// </summary>
        public static LicenseDto? GetLicenseDto()
        {
            if (!ValidateLicenseV2(false)) return null;
            var license = CurrentLicense()!;
            return new LicenseDto
            {
                Key = license.Key(),
                Id = license.Id(),
                ProductName = ClientLicense!.ProductCode,
                Email = license.Owner()?.Email ?? string.Empty,
            };
        }

        /// <summary>The codes of the unexpired features of the valid licence (the quote providers
        /// among them are matched by their feature code).</summary>
        public static List<string> GetLicensedQuoteFeatureCodes()
        {
            if (!ValidateLicenseV2(false)) return new List<string>();
            return CurrentLicense()!.Features()
                .Where(feature => !IsExpired(feature.ExpiryDate))
                .Select(feature => feature.Code)
                .ToList();
        }

        /// <summary>True when the valid licence grants an unexpired AI review feature.</summary>
        public static bool ValidateAiReviewFeatureExpiration() => HasFeature(AiReviewFeature);

        /// <summary>True when the valid licence grants an unexpired request-quote feature.</summary>
        public static bool ValidateRequestQuoteFeature() => HasFeature(RequestQuoteFeature);

        private static bool HasFeature(string code) =>
            GetLicensedQuoteFeatureCodes().Contains(code, StringComparer.OrdinalIgnoreCase);

        private static bool IsExpired(DateTime? until) => until != null && until.Value < DateTime.UtcNow;

        private static ILicense? CurrentLicense()
        {
            if (!EnsureInitialized()) return null;
            try
            {
                return ClientLicense!.CurrentLicense();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Installed licence could not be read");
                return null;
            }
        }
    }
}
