using System.Collections.Generic;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

internal static partial class CommandHost
{
    /// <summary>
    /// Runs the pick that the assistant left waiting: the user selects the circuit's entities and
    /// the waiting request gets their (handle, DXF class) pairs in the drawing; a cancelled pick
    /// answers null. Without a waiting request it only says so.
    /// </summary>
    internal static void HandlePickCircuitCommandPublic()
    {
        PendingRequest request = Interlocked.Exchange(ref pendingCommand, null);
        Document document = Application.DocumentManager.MdiActiveDocument;
        if (document == null)
        {
            request?.Complete(null);
            return;
        }
        if (request == null)
        {
            document.Editor.WriteMessage("\nNo assistant pick is waiting.");
            return;
        }

        PromptSelectionResult result = document.Editor.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nSelect the circuit for the assistant: " });
        if (result.Status != PromptStatus.OK)
        {
            request.Complete(null);
            return;
        }

        var pairs = new List<(string, string)>();
        foreach (ObjectId id in result.Value.GetObjectIds())
            pairs.Add((id.Handle.ToString(), id.ObjectClass.DxfName));
        request.Complete(new ExportRequest(false, documentId: LayoutCache.CurrentId, pairs: pairs));
    }
}
