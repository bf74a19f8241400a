namespace BelveTix.Reports.Submittal;
/// <summary>
/// Where submittal files attached to parts are kept. Sources under this folder show as
/// "Attached"; any other path shows as "Linked".
/// </summary>
public static class SubmittalImport
{
    public static string AppDataFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZALRORA", "Submittals");
}
