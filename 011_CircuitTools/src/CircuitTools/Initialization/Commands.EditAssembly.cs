/*
 * Opens the assembly editor for the first entity selected, keyed by its handle and the current
 * layout id, and asks the controls to refresh only when the dialog is confirmed. It returns early
 * without a licence, an open project or a selection.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using CircuitTools.Logging;
using CircuitTools.Project;
using zalrora.UI;
using zalrora.UI.Events;

namespace CircuitTools.Initialization;

public partial class Commands
{
    /// <summary>The picked device's assembly (its cards and node name) in the assembly editor.</summary>
    [CommandMethod("atedit_assembly", CommandFlags.UsePickSet)]
    [LogCommand]
    public void atedit_assembly()
    {
        if (!EnsureLicensed())
            return;
        if (ProjectHelper.LocalProjectFilePath == null)
            return;
        ProjectScopes.SelectEntities(out List<LayoutCache.BlockInfo> entities, null, true, true, false);
        if (entities == null || !entities.Any())
            return;
        // Only the first entity is edited, even when several are selected.
        var window = RadWindowHelper.CreateAssemblyEditorWindow(entities[0].ObjectId.Handle.ToString(), LayoutCache.CurrentId);
        window.ShowDialog();
        if (window.DialogResult == true)
            EventsHelper.RaiseControlUpdateRequiredEvent();
    }
}
