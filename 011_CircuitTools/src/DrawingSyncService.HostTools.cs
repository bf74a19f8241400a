/*
 * Yields six tools in a fixed order, starting with the sync tool and ending with the drawing sync
 * tool, each built only when enumeration reaches it.
 */
using AlriMex.Assistant.Contract;

internal static partial class DrawingSyncService
{
    public static IEnumerable<AssistantHostTool> EnumerateHostTools()
    {
        yield return CreateSyncTool();
        yield return CreateProjectSyncTool();
        yield return CreateValidateAndSaveTool();
        yield return CreatePurgePreviewTool();
        yield return CreateSettingsTool();
        yield return CreateDrawingSyncTool();
    }
}
