using System;

namespace jalnenex.Initialization
{
    internal static class OemWorkspaceState
    {
        // True when the saved workspace-state file no longer references the FireCAD menu group -
        // the symptom of the current workspace being persisted on quit with the OEM menus absent
        internal static bool HasLostMenuGroup(string savedWorkspaceContent, string menuGroupName)
        {
            if (string.IsNullOrWhiteSpace(savedWorkspaceContent))
            {
                // An empty or unreadable file is not taken as the symptom.
                return false;
            }

            if (string.IsNullOrEmpty(menuGroupName))
            {
                return false;
            }

            // Content without "Workspace" is not treated as a workspace file, so it never reports
            // a lost group.
            if (savedWorkspaceContent.IndexOf("Workspace", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }

            // A plain substring test, case ignored: any occurrence of the name, even inside
            // another word, counts as still referenced.
            return savedWorkspaceContent.IndexOf(menuGroupName, StringComparison.OrdinalIgnoreCase) < 0;
        }
    }
}
