namespace BelveTix.DesignAssistant;

/// <summary>
/// Rule ids shared between a rule and the places that refer to it.
/// </summary>
public static class DesignAssistantRuleIds
{
    public const string РегСерия = "РегСерия";
}
