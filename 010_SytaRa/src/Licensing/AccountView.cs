using System.Runtime.CompilerServices;
using System.Text;

namespace SytaRa.Licensing;

/// <summary>
/// Account state that the signed-in account panel renders.
/// </summary>
public sealed record AccountView
    (bool SignedIn, string? UserName, string? Email, string? AccountName,
     string? Role, bool TosCurrent, string? TosVersion, string? TosUrl,
     int Available, int Allowance, string? Message)
{
    /// <summary>Build the canonical signed-out view from whatever TOS config
    /// the caller knows.</summary>
    public static AccountView SignedOut (string? tosVersion, string? tosUrl) =>
        new(SignedIn: false,
            UserName:  null, Email: null, AccountName: null, Role: null,
            TosCurrent: false,
            TosVersion: tosVersion, TosUrl: tosUrl,
            Available: 0, Allowance: 0,
            Message: null);

    /// <summary>Whether the account has run out of credits.</summary>
    public bool OutOfCredits { get; init; }

    /// <summary>Operator's support email or URL. May be empty when the operator
    /// didn't publish a contact address.</summary>
    public string? SupportUrl { get; init; }

    /// <summary>Display name of the signed-in account's subscription.
    /// Null when not signed in or no subscription is attached.</summary>
    public string? SubscriptionName { get; init; }

    /// <summary>Billing status of that subscription (for example "active",
    /// "past_due", "canceled"); null when not signed in or none is attached.</summary>
    public string? SubscriptionStatus { get; init; }

    /// <summary>Credits this account has used in the current monthly period</summary>
    public int UsedThisMonth { get; init; }

    /// <summary>Shared credit pool that remains.</summary>
    public int PoolAvailable { get; init; }

    /// <summary>Whether the last state receive failed.</summary>
    public bool Offline { get; init; }

    /// <summary>Multi-factor authentication status of the signed-in account.</summary>
    public MfaStatus Mfa { get; init; }

    /// <summary>
    /// Replaces the generated record ToString with the same "AccountView { ... }" shape, listing
    /// every positional and init property through PrintMembers.
    /// </summary>
    public override string ToString ()
    {
        // The builder is local to each call, so concurrent calls never share state.
        StringBuilder s = new StringBuilder();
        s.Append("AccountView");
        s.Append(" { ");
        // PrintMembers returns false when it wrote nothing, so the trailing space is only added
        // after at least one member.
        if (PrintMembers(s)) {
            s.Append(' ');
        }

        // The closing brace is always appended, giving "AccountView { }" with a single space when
        // no members print.
        s.Append('}');
        return s.ToString();
    }
}
