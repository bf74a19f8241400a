/*
 * Exposes two fixed CSFM addresses and flags telling whether each is set; the index counts as
 * configured only when the sheet template is also non-blank.
 */
namespace zalrora.Settings;

public static class SubmittalAppSettings
{
    private const string CsfmSheetUrlTemplateValue = "https://csfm-sheet.example/template";

    private const string CsfmIndexUrlValue = "https://csfm-sheet.example/index";

    public static string CsfmSheetUrlTemplate => CsfmSheetUrlTemplateValue;

    public static bool IsCsfmConfigured => !string.IsNullOrWhiteSpace(CsfmSheetUrlTemplate);

    public static string CsfmIndexUrl => CsfmIndexUrlValue;

    public static bool IsCsfmIndexConfigured => IsCsfmConfigured && !string.IsNullOrWhiteSpace(CsfmIndexUrl);
}
