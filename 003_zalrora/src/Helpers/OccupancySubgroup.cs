/*
 * Holds an occupancy code with its description, deriving the prefix before the first dash and
 * display text.
 */
namespace zalrora.Helpers;

public sealed record OccupancySubgroup(string Code, string Description)
{
    public string Group => Code.Substring(0, Code.IndexOf('-'));
    public string Display => $"{Code} - {Description}";
}
