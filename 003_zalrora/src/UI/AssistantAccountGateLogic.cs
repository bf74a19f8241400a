using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Navigation;
using System.Windows;
using System.Windows.Controls;
using SytaRa.Licensing;
using AlriMex.Assistant.Contract;

namespace zalrora.UI {

    /// <summary>
    /// Testable account gate pieces.
    /// </summary>
    public static class AssistantAccountGateLogic {

        public const string OutOfCreditsMessage = "You're out of Design Assistant credits. Contact FireCAD support to get more credits.";
        public const string StagingBanner = "STAGING: sign-in test, assistant answers unavailable";
        public const string StagingSignInNote = "This build is pointed at the STAGING environment: it tests sign-in only. Staging has no assistant, so you will not get answers.";
        public const string SupportStaysFree = "Support questions and the knowledge base stay free.";

        /// <summary>
        /// The only hosts the gate's link buttons will navigate to: the support page and the sales page.
        /// </summary>
        public static readonly string[] TrustedLinkHosts = new[] { "firecad.io", "galravex.ae" };

        /// <summary>
        /// Picks the gate the rail panel should show for an account read. out of credits only, and only once, so answering the gate does not put it back.
        /// The terms gate keeps coming back until they are accepted, the account cannot be used before.
        /// </summary>
        public static AssistantGateMode NextGate(AccountView view, AssistantGateMode current, bool outOfCreditsShown, bool creditsHeld = false) {
            // With no account read there is nothing to judge, so every gate is dropped.
            if (view == null) return AssistantGateMode.None;
            // Sign-in is checked before terms, and terms before credits, so a user who is signed
            // out never sees the terms or credits gate.
            if (!view.SignedIn) return AssistantGateMode.SignIn;
            if (!view.TosCurrent) return AssistantGateMode.Terms;
            // Sign-in and terms are not sticky: a later read that passes them moves the panel off either gate.
            if (current == AssistantGateMode.SignIn || current == AssistantGateMode.Terms) current = AssistantGateMode.None;
            // A held credit message survives re-reads; otherwise it clears as soon as the account has credits again.
            if (current == AssistantGateMode.Credits && !view.OutOfCredits && !creditsHeld) return AssistantGateMode.None;
            // The credits gate only ever starts from None, and only when it has not been shown
            // yet, so dismissing it does not bring it straight back on the next read.
            if (current == AssistantGateMode.None && view.OutOfCredits && !outOfCreditsShown) return AssistantGateMode.Credits;
            return current;
        }

        /// <summary>
        /// The gate to switch to when a send stopped for the reason given, or null when the chat should stay open on an error line. Only no_credits takes over: every other stop keeps its own line, or a network or gateway error would be shown as a refill problem.
        /// </summary>
        public static AssistantGateMode? GateAfterStop(AssistantStopReason reason) =>
            reason == AssistantStopReason.NeedsCredits ? AssistantGateMode.Credits : null;

        /// <summary>
        /// The header line under the panel title: the user and subscription, then the account's message when nothing is left, or the remaining count unless the rail shows it.
        /// </summary>
        public static string HeaderLine(AccountView view, bool railShown = false) {
            // When there is no subscription name, the header shows the user name alone.
            string who = string.IsNullOrWhiteSpace(view.SubscriptionName) ? view.UserName : view.UserName + " - " + view.SubscriptionName;
            // The account message takes over the header only when nothing is left; at any other
            // balance it is ignored here.
            string message = view.Available == 0 ? view.Message : null;
            if (message is { Length: > 0 }) return who + " - " + message;
            // With the counts in the rail, the header names the account only.
            if (AssistantUsageMeterLogic.CountsInRail(view, railShown)) return who;
            return $"{who} - {view.Available} remaining";
        }

        /// <summary>
        /// The link behind the support_fcad button: the subscription's own page when the account read gave one, the fixed page otherwise.
        /// </summary>
        public static string SupportUrlOf(AccountView view) => view?.SupportUrl is { Length: > 0 } sent ? sent : SytaRa.Licensing.DesignerIdentityLogic.DefaultSupportUrl;

        /// <summary>
        /// The link as an absolute https address on a trusted host, or null when it should not be opened.
        /// </summary>
        public static Uri WebLink(string url) {
            // Only an absolute https address passes; http, file and relative links are refused,
            // and a blank or null url fails TryCreate, so it comes back null.
            if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) return null;
            // An address that carries user info is refused even on a listed host, so a link that
            // mixes credentials into the host part never opens.
            if (!string.IsNullOrEmpty(uri.UserInfo)) return null;
            // IdnHost gives the punycode form, so a look-alike Unicode host is compared in ASCII;
            // one trailing dot and the case are removed so "FireCAD.io." matches "firecad.io".
            string host = uri.IdnHost.TrimEnd('.').ToLowerInvariant();
            foreach (var trusted in TrustedLinkHosts)
                if (host == trusted || host.EndsWith("." + trusted, StringComparison.Ordinal)) return uri;
            return null;
        }

        /// <summary>
        /// The link to open, or the fixed fallback when it fails the check.
        /// </summary>
        public static Uri WebLinkOrDefault(string url, string fallback) => WebLink(url) ?? WebLink(fallback);

        /// <summary>
        /// What a failed link shows in the log: the scheme and host only.
        /// </summary>
        public static string LinkForLog(string url) =>
            Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) ? uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped) : "(blank)";

        /// <summary>
        /// One gate's copy and controls.
        /// </summary>
        /// <param name="SupportUrl">The support_fcad target: the url the account read gave (validated on open), the fixed support page when it sent none.</param>
        public sealed record GateCopy(string Title, string Text, string PrimaryButton, bool ShowPrimary, bool ShowTermsCheck, string SiteButton, bool ShowSite, bool ShowDismiss, string SupportUrl);

        /// <summary>
        /// Gate copy.
        /// </summary>
        /// <param name="stopError">The stop's own line in the credits gate; falls back to OutOfCreditsMessage.</param>
        public static GateCopy Copy(AssistantGateMode mode, AccountView view, string stopError = null, bool staging = false) {
            // The support link is worked out for every mode, including None, so the support button
            // always has a target.
            string supportUrl = SupportUrlOf(view);
            switch (mode) {
                case AssistantGateMode.SignIn:
                    return new(
                        staging ? "Sign in (staging)" : "Sign in",
                        "You are not signed in to the FireCAD account." + (staging ? "  " + StagingSignInNote : ""),
                        staging ? "Sign in to staging with browser" : "Sign in with browser",
                        ShowPrimary: true,
                        ShowTermsCheck: false,
                        SiteButton: string.Empty,
                        ShowSite: false,
                        ShowDismiss: false,
                        supportUrl);
                case AssistantGateMode.Terms:
                    return new(
                        "Accept the terms",
                        "The FireCAD account terms changed since you last accepted them. Read the current terms and accept to continue.",
                        "Accept and continue",
                        ShowPrimary: true,
                        ShowTermsCheck: true,
                        SiteButton: string.Empty,
                        ShowSite: false,
                        ShowDismiss: false,
                        supportUrl);
                case AssistantGateMode.Credits:
                    // The stop's own text is trimmed before use; a blank one falls back to the
                    // fixed out-of-credits message.
                    string message = string.IsNullOrWhiteSpace(stopError) ? OutOfCreditsMessage : stopError.Trim();
                    return new(
                        "Design Assistant credits",
                        message + "  " + SupportStaysFree,
                        "",
                        ShowPrimary: false,
                        ShowTermsCheck: false,
                        SiteButton: "Get credits",
                        ShowSite: true,
                        ShowDismiss: true,
                        supportUrl);
                default:
                    // Any mode other than these three gets an empty gate, with every control
                    // hidden.
                    return new(string.Empty, string.Empty, string.Empty, false, false, string.Empty, false, false, supportUrl);
            }
        }

        /// <summary>
        /// The rail's balance figure, or null when there is no signed-in account, or when the rail shows the counts and credits remain.
        /// </summary>
        public static string CreditsLeftLine(AccountView view, bool railShown = false) {
            if (view == null || !view.SignedIn) return null;
            // Even when the counts are in the rail, running out still shows a line, so an empty
            // balance is never hidden.
            if (AssistantUsageMeterLogic.CountsInRail(view, railShown)) return view.OutOfCredits ? "the server refused a send" : null;
            return view.OutOfCredits
                ? $"{view.Available} remaining, get more credits to keep asking"
                : $"{view.Available} remaining";
        }

        /// <summary>
        /// The account header's balance paragraph: the remaining count with this month's use, then the account's own message.
        /// </summary>
        public static string BalanceLine(AccountView view, bool railShown = false) {
            if (view == null || !view.SignedIn) return "No account signed in.";
            string text;
            if (AssistantUsageMeterLogic.CountsInRail(view, railShown))
                text = view.OutOfCredits ? "The server refused a send" : string.Empty;
            else {
                text = $"{view.Available} remaining";
                // A use count of zero is left off instead of showing "0 this month".
                if (view.UsedThisMonth > 0) text += $" - {view.UsedThisMonth} this month";
                if (view.OutOfCredits) text += ": none left, so sends stop";
            }
            string message = view.Message;
            if (message is not { Length: > 0 }) return text;
            // When the counts are in the rail and credits remain, text is empty, so only the
            // message is shown, with no leading dash.
            return text.Length == 0 ? message : text + " - " + message;
        }
    }

    public static partial class AssistantAnswerPartsLogic {

        /// <summary>
        /// Most device parts listed under one answer.
        /// </summary>
        public const int MaxParts = 20;

        /// <summary>
        /// The only device part version this build reads.
        /// </summary>
        public const int DeviceVersion = 1;

        /// <summary>
        /// The part type that names a device.
        /// </summary>
        public const string DeviceType = "device";

        private static DevicePartItem DevicePart(JsonElement element) {
            if (element.ValueKind != JsonValueKind.Object) return null;
            string text = PartText(element, "type");
            // The type is matched without regard to case, so "Device" counts as a device part.
            if (!string.Equals(text, DeviceType, StringComparison.OrdinalIgnoreCase)) return null;
            // The version has to be the integer 1 exactly; a string, a decimal or any other number
            // drops the part.
            if (!element.TryGetProperty("v", out var versionElement)
                || versionElement.ValueKind != JsonValueKind.Number
                || !versionElement.TryGetInt32(out int version)
                || version != DeviceVersion) return null;
            // Parts flagged as internal are not shown.
            if (HasInternalSource(element)) return null;

            // The handle is upper-cased so it matches the linked handles, which are compared
            // without regard to case, and so the same handle is always written the same way.
            string handle = PartText(element, "handle")?.Trim()
                .ToUpperInvariant();
            // A handle is an AutoCAD hex handle of at most sixteen digits; anything else is refused so it never reaches a link.
            if (handle is null || handle.Length > 16 || handle.Length == 0
                || !handle.All(Uri.IsHexDigit)) return null;
            // The drawing is only shown next to the link, never part of it.
            string drawingHandle = PartText(element, "drawingHandle")?.Trim();
            // An empty or blank drawing handle becomes null, so Link adds no trailing dash for it.
            return new DevicePartItem(BareLabels(PartText(element, "title")), drawingHandle is null or "" ? null : drawingHandle, handle);
        }

        /// <summary>
        /// A part is dropped only when itemCode or location is the JSON literal true; any other
        /// value, including the string "true", keeps it.
        /// </summary>
        private static bool HasInternalSource(JsonElement element) =>
            element.TryGetProperty("itemCode", out var item) && item.ValueKind == JsonValueKind.True
            || element.TryGetProperty("location", out var location) && location.ValueKind == JsonValueKind.True;

        private static string PartText(JsonElement element, string name) =>
            element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        /// <summary>
        /// A part title with its part links reduced to their text, or the fallback label when nothing is left.
        /// </summary>
        private static string BareLabels(string markdown) {
            // Part links inside a title are cut down to their text, so the listed label cannot
            // carry a second part link. For example "[Valve](prefix12) main" becomes "Valve main".
            string bare = System.Text.RegularExpressions.Regex.Replace(markdown ?? string.Empty, $@"\[([^\]\n]*)\]\({AssistantDevicePartMarkup.PartPrefix}[^\)\n]*\)", "$1");
            string label = bare.Trim();
            // A title that is missing, or that becomes empty once its links are stripped, shows
            // the document fallback label instead.
            return label.Length == 0 ? AssistantLinkLogic.DocumentFallbackLabel : label;
        }

        /// <summary>
        /// The trace handles behind the answer's device links.
        /// </summary>
        public static ISet<string> LinkedHandles(string markdown) {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(markdown)) return set;
            // This pattern ignores case and stops at white space or ")", so the url ends before
            // any quoted title that follows it.
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(markdown, @"\[[^\]\n]*\]\(#info/parts/[^)\s]*", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)) {
                // The handle is what follows the part prefix; a match with no hex handle adds
                // nothing to the set.
                string handle = m.Value[(m.Value.IndexOf(AssistantDevicePartMarkup.PartPrefix, StringComparison.OrdinalIgnoreCase) + AssistantDevicePartMarkup.PartPrefix.Length)..];
                if (handle.Length > 0 && handle.All(Uri.IsHexDigit)) set.Add(handle);
            }
            return set;
        }

        /// <summary>
        /// The device parts to list under the answer: the turn's parts whose handle the answer does not already link.
        /// </summary>
        public static IReadOnlyList<DevicePartItem> ToAdd(string answer, JsonElement? parts) {
            var devices = DeviceParts(parts);
            // When there are no parts, the answer is not scanned at all.
            if (devices.Count == 0) return devices;
            var linked = LinkedHandles(answer);
            // A part whose handle the answer already links is left out, so the same device is not
            // listed twice.
            return devices.Where(d => !linked.Contains(d.Handle)).ToList();
        }

        /// <summary>
        /// The handle is also written as the link title. Both the label and the drawing go through
        /// SingleLine, so neither can break the bullet.
        /// </summary>
        public static string Link(DevicePartItem device) => $"[{SingleLine(device.Label)}]({AssistantDevicePartMarkup.PartPrefix}{device.Handle} \"{device.Handle}\")" + (device.Drawing == null ? string.Empty : " — " + SingleLine(device.Drawing));

        /// <summary>
        /// Single-line label text: white space (a line break included) collapses to one space, so nothing in a part can start a new block next to its bullet.
        /// </summary>
        private static string SingleLine(string text) =>
            System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ");
    }
}
