namespace zalrora.Helpers;

/// <summary>
/// The line-style tag that marks a narrative line explicitly as body copy, so a line that reads
/// like a heading is shown as text (the tag form is the one the heading guard strips).
/// </summary>
public static class NarrativeHeadingStyle
{
    public const string ExplicitPrefix = "<linestyle body>";
    public const string ExplicitSuffix = "";
}
