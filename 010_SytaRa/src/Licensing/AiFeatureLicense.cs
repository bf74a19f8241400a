using System.Globalization;

namespace SytaRa.Licensing
{
    /// <summary>
    /// The AI feature gate: the AI review feature of a valid licence (<see cref="LicenseStatusHelper"/>),
    /// and the credits left under the configured ceiling or the balance the server reported.
    /// </summary>
    public static class AiFeatureLicense
    {
        public const string NotLicensedMessage =
            "AI features are not available. Please ensure your license includes AI Review capabilities and is not expired.";

        /// <summary>Whether the AI features may run, the credits left, and why not.</summary>
        public sealed record Status(bool Licensed, double Remaining, string? Refusal);

        private static readonly object Gate = new();
        private static double? _ceiling;
        private static Status? _last;

        /// <summary>The credit balance the server last reported; null until it reported one.</summary>
        public static double? ServerBalance { get; set; }

        /// <summary>Sets the credit ceiling from configuration; null keeps none.</summary>
        public static void Configure(double? ceiling)
        {
            lock (Gate)
            {
                _ceiling = ceiling;
                _last = null;
            }
        }

        /// <summary>
        /// The gate's state, reused from the last call unless <paramref name="forceRefresh"/>.
        /// <paramref name="validateInternet"/> also checks the licence with the licence server;
        /// <paramref name="showUserMessage"/> logs the refusal.
        /// </summary>
        public static Status GetStatus(bool validateInternet = false, bool forceRefresh = false, bool showUserMessage = false)
        {
            Status status;
            lock (Gate)
            {
                if (!forceRefresh && !validateInternet && _last != null) return _last;
                var licensed = LicenseStatusHelper.ValidateLicenseV2(validateInternet) &&
                               LicenseStatusHelper.ValidateAiReviewFeatureExpiration();
                status = _last = licensed
                    ? new Status(true, ServerBalance ?? _ceiling ?? 0, null)
                    : new Status(false, 0, NotLicensedMessage);
            }

            if (showUserMessage && status.Refusal != null) Serilog.Log.Warning("AI features refused: {Refusal}", status.Refusal);
            return status;
        }

        /// <summary>The gate's state with the server's balance, checked with the licence server.</summary>
        public static Task<Status> GetServerStatusAsync(CancellationToken cancellationToken) =>
            Task.Run(() => GetStatus(validateInternet: true, forceRefresh: true), cancellationToken);

        /// <summary>Credits as a whole number in the user's culture.</summary>
        public static string FormatBalance(double remaining) =>
            Math.Floor(remaining).ToString("N0", CultureInfo.CurrentCulture);
    }
}
