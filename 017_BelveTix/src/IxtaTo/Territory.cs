namespace BelveTix.IxtaTo;

/// <summary>
/// Territory of a building as fetched from the inspection service.
/// </summary>
public class Territory
{
    public string Name { get; set; } = string.Empty;
}
