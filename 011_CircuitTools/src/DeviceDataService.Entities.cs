using System;
using System.Collections.Generic;
using System.Linq;
using AlriMex.Infrastructure.Database;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using jalnenex.projectdb;
using jalnenex.workingdb;
using zalrora.UI.Events;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

/// <summary>
/// The entity commands of the palettes on the picked devices: vertical placement pins and
/// class/location names kept on the blocks, riser columns and panel names kept on the entity rows.
/// </summary>
internal sealed partial class DeviceDataService
{
    /// <summary>Record name of a device's vertical placement pin (TOP, BOTTOM or CENTER) in the riser.</summary>
    internal const string VerticalConstraintKey = "VERTICAL_CONSTRAINT";
    /// <summary>Record names of a device's class and location.</summary>
    internal const string EntityClassKey = "ENTITY_CLASS";
    internal const string EntityLocationKey = "ENTITY_LOCATION";

    /// <summary>The picked devices get the vertical placement pin chosen (None removes it).</summary>
    internal static void ApplyVerticalConstraints()
    {
        List<LayoutCache.BlockInfo> blocks = PickEntities();
        if (blocks.Count == 0)
            return;
        var options = new PromptKeywordOptions("\nVertical constraint: ") { AppendKeywordsToMessage = true };
        foreach (string keyword in new[] { "Top", "Bottom", "Center", "None" })
            options.Keywords.Add(keyword);
        PromptResult result = CoreApplication.DocumentManager.MdiActiveDocument.Editor.GetKeywords(options);
        if (result.Status == PromptStatus.OK)
            SetBlockSetting(blocks, VerticalConstraintKey, result.StringResult == "None" ? string.Empty : result.StringResult.ToUpperInvariant());
    }

    /// <summary>The picked devices get the riser column typed; Enter clears it.</summary>
    internal static void SetRiserColumn()
    {
        List<LayoutCache.BlockInfo> blocks = PickEntities();
        if (blocks.Count == 0)
            return;
        PromptIntegerResult result = CoreApplication.DocumentManager.MdiActiveDocument.Editor.GetInteger(
            new PromptIntegerOptions("\nRiser column: ") { AllowNone = true, AllowNegative = false });
        if (result.Status != PromptStatus.OK && result.Status != PromptStatus.None)
            return;
        decimal? column = result.Status == PromptStatus.OK ? result.Value : null;
        using (WorkingDbModel db = BlockExportHelper.CreateContext())
            UpdateEntities(db, LayoutCache.CurrentId, Handles(blocks), e => e.RiserColumn = column);
        EventsHelper.RaiseControlUpdateRequiredEvent();
    }

    /// <summary>The given devices get the class (or, with <paramref name="location"/>, the location) name typed; an empty name removes it.</summary>
    internal static void ManageEntityClasses(List<LayoutCache.BlockInfo> entities, bool location)
    {
        PromptResult result = CoreApplication.DocumentManager.MdiActiveDocument.Editor.GetString(
            new PromptStringOptions(location ? "\nLocation: " : "\nClass: ") { AllowSpaces = true });
        if (result.Status == PromptStatus.OK)
            SetBlockSetting(entities, location ? EntityLocationKey : EntityClassKey, result.StringResult?.Trim() ?? string.Empty);
    }

    /// <summary>The picked panel's name (its label) edited in the panel name window; the panel labels are made again.</summary>
    internal static void EditPanelName(string title)
    {
        List<LayoutCache.BlockInfo> blocks = PickEntities();
        if (blocks.Count == 0)
            return;
        var editor = new CircuitTools.WPF_Forms.PanelNameEditor { Title = title };
        editor.PromptBlock.Text = title;
        editor.NameTextBox.Text = blocks[0].Label ?? string.Empty;
        if (editor.ShowDialog() != true)
            return;
        string name = editor.NameTextBox.Text.Trim();
        using (WorkingDbModel db = BlockExportHelper.CreateContext())
            UpdateEntities(db, LayoutCache.CurrentId, Handles(blocks.Take(1)), e => e.Label = name.Length == 0 ? null : name);
        LayoutCache.RefreshLabelsTask(true, null, false, false);
        EventsHelper.RaiseControlUpdateRequiredEvent();
    }

    /// <summary>Changes the entity rows of the drawing named by handle and saves them; returns how many were changed.</summary>
    internal static int UpdateEntities(WorkingDbModel db, Guid drawingId, List<string> handles, Action<EntitiesTable> change)
    {
        List<EntitiesTable> rows = db.EntitiesTables.Where(e => e.DrawingId == drawingId && handles.Contains(e.EntityHandle)).ToList();
        rows.ForEach(change);
        db.SaveChanges();
        return rows.Count;
    }

    private static List<LayoutCache.BlockInfo> PickEntities()
    {
        ProjectScopes.SelectEntities(out List<LayoutCache.BlockInfo> blocks, null, true, true, false);
        return blocks ?? new List<LayoutCache.BlockInfo>();
    }

    private static List<string> Handles(IEnumerable<LayoutCache.BlockInfo> blocks) => blocks.Select(b => b.ObjectId.Handle.ToString()).ToList();

    /// <summary>Keeps a named text setting on each block (its extension dictionary), as a one-item array: the record reader takes JSON objects and arrays only.</summary>
    private static void SetBlockSetting(List<LayoutCache.BlockInfo> blocks, string name, string value)
    {
        Document document = CoreApplication.DocumentManager.MdiActiveDocument;
        using (document.LockDocument())
        using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
        {
            foreach (LayoutCache.BlockInfo block in blocks)
                transaction.GetObject(block.ObjectId, OpenMode.ForWrite).AddXRecordSetting(document.Database, transaction, new[] { value }, name);
            transaction.Commit();
        }
    }
}
