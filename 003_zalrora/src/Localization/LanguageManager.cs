namespace zalrora.Localization;

/// <summary>Looks texts up by key in the LanguageTexts resources; a missing key shows as itself.</summary>
public static class LanguageManager
{
    public static string T(string key) =>
        zalrora.LanguageTexts.Language.ResourceManager.GetString(key, zalrora.LanguageTexts.Language.Culture) ?? key;
}
