namespace BelveTix.DesignAssistant.Rules.Abstractions;

/// <summary>
/// Names of the project properties that the title block and project rules check; each is stored
/// in the drawing as the custom property "Props." + name.
/// </summary>
internal static class ProjectKnowledgeSchema
{
    public const string ProjectNameFullKey = "PROJECTNAMEFULL";
    public const string ProjectNameShortKey = "PROJECTNAMESHORT";
    public const string DocumentIndexKey = "DOCUMENTINDEX";
    public const string ExecutorKey = "EXECUTOR";
    public const string ExecutorNameShortKey = "EXECUTORNAMESHORT";
    public const string OrganizationKey = "ORGANIZATION";
    public const string PageNumberKey = "PAGENUMBER";
    public const string PageTotalKey = "PAGETOTAL";
    public const string DocScaleKey = "DOCSCALE";
}
