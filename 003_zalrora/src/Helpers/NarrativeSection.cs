namespace zalrora.Helpers;

/// <summary>One titled block of the submittal narrative page.</summary>
public sealed record NarrativeSection(string Title, List<string> Lines);

/// <summary>The project facts printed at the top of the narrative page.</summary>
public sealed class NarrativeProjectFacts
{
    public string? ProjectName { get; init; }
    public string? Address { get; init; }
    public string? City { get; init; }
    public string? State { get; init; }
    public string? Zip { get; init; }
    public string? OccupancyClassification { get; init; }
    public string? OccupancySubgroup { get; init; }
    public int? OccupancyLoad { get; init; }
    public string? ConstructionType { get; init; }
}
