namespace SytaRa.Licensing;

/// <summary>
///     The choices the Assistant has put back, in one auditable place (#1893).
/// </summary>
/// <remarks>
///     Each −line in the panel's history is one of these being switched off and why – the third
///     line is the reason it fits, the second where the change lives.
///
///     <para>
///     "Put back" is the right word, not "removed", because every settings file written in the
///     meantime still carries its value on disk. Both switches are decided on load, before
///     anything can act on the value they replaced – so flipping one is genuinely inert, and the
///     stored choice is handed back the day the switch returns.
///     </para>
/// </remarks>
public static class AssistantShelved
{
    /// <remarks>Still a door open for people with a Claude subscription to solve a problem they
    ///     already have: "more context" means spending their own tokens, and no importance
    ///     tiering is paid-only (it lived in the router past the registration-only wall, an own-
    ///     credit-paid path with no dialog – #1913). That is a FALSE premise.</remarks>
    public static bool OwnKeyOffered => false;

    /// <remarks>Shipped (#1679/#1681) on a false premise: ChatGPT's consumer surface bills no
    ///     metered API usage and no OpenAI organization was disclosed, so "OpenAI takes the
    ///     token cost" did not hold (#1913) and the path had no defined "quota gone" on this
    ///     surface (#1904). What consumer Claude can answer – verified against its own model
    ///     Max 21.05.2026, then deleted vendor-first (#1913) – is banked with #1679.</remarks>
    public static bool ClaudeDesktopOffered => false;
}
