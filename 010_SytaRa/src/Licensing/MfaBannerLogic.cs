using System.Globalization;

namespace SytaRa.Licensing
{
    /// <summary>
    /// Whether the account panel shows the two-step verification banner, and its text.
    /// </summary>
    public static class MfaBannerLogic
    {
        public sealed record Banner(string Text);

        /// <summary>
        /// A dismissal holds for one signed-in session: it is kept while the user stays signed in
        /// and dropped when the sign-in state changes.
        /// </summary>
        public static bool DismissedAfter(bool dismissed, bool previousSignedIn, bool signedIn) =>
            dismissed && previousSignedIn && signedIn;

        /// <summary>
        /// The banner for a signed-in account that has not enrolled, unless dismissed; null
        /// otherwise. A <see cref="MfaStatus.RequiredFrom"/> date in the past says it is required now.
        /// </summary>
        public static Banner? Decide(MfaStatus? mfa, bool signedIn, bool dismissed, DateTimeOffset now)
        {
            if (!signedIn || dismissed || mfa is null || mfa.Enrolled) return null;
            if (!DateTimeOffset.TryParse(mfa.RequiredFrom, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var from))
                return new Banner("Set up two-step verification for your account.");
            return new Banner(now >= from
                ? "Two-step verification is now required for your account. Set it up to keep signing in."
                : $"Two-step verification will be required from {from.ToString("d", CultureInfo.CurrentCulture)}. Set it up now.");
        }
    }
}
