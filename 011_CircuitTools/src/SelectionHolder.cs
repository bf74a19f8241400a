using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

/// <summary>What the user picked for a command that asks on the UI thread: the title block of a title-block report.</summary>
internal sealed class SelectionHolder
{
    /// <summary>The picked title block (a block reference); null when nothing was picked.</summary>
    internal ObjectId? TitleBlock { get; set; }

    /// <summary>Asks for the title block on the active drawing; a cancelled pick leaves <see cref="TitleBlock"/> null.</summary>
    internal void SelectTitleBlock()
    {
        Editor editor = CoreApplication.DocumentManager.MdiActiveDocument?.Editor;
        if (editor == null)
            return;
        var options = new PromptEntityOptions("\nSelect the title block: ");
        options.SetRejectMessage("\nThe title block must be a block.");
        options.AddAllowedClass(typeof(BlockReference), false);
        PromptEntityResult result = editor.GetEntity(options);
        TitleBlock = result.Status == PromptStatus.OK ? result.ObjectId : null;
    }
}
