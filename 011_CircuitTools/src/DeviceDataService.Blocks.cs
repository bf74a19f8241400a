using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using AlriMex.Infrastructure.Database;
using CircuitTools.BlockView;
using jalnenex.projectdb;
using jalnenex.workingdb;
using zalrora.UI.Events;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

/// <summary>The project's default block library against the active drawing, and the drawings a project opens.</summary>
internal sealed partial class DeviceDataService
{
    /// <summary>Renders again the preview image of every library block that the active drawing defines.</summary>
    internal static void RefreshBlockImages() => UpdateLibraryBlocks(false);

    /// <summary>
    /// The library blocks that the active drawing defines take the drawing's version: a new preview
    /// image and the block's extents.
    /// </summary>
    internal static void UpdateDefaultBlockDefinitionsInActiveProject() => UpdateLibraryBlocks(true);

    private static void UpdateLibraryBlocks(bool withExtents)
    {
        Document document = CoreApplication.DocumentManager.MdiActiveDocument;
        if (document == null)
            return;

        using (var workingDb = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
        {
            foreach (DefaultBlockDefinition block in workingDb.DefaultBlockDefinitions.ToList())
            {
                if (string.IsNullOrEmpty(block.BlockName) || !HasBlock(document, block.BlockName))
                    continue;
                block.BlockImage = GsPreviewCtrl.RenderBlock(document, block.BlockName, 50);
                if (withExtents)
                {
                    Extents3d extents = CircuitTools.WPF_Forms.DefaultBlockDefinitionsEditor.GetBlockExtents(block.BlockName);
                    block.MinX = (decimal)extents.MinPoint.X;
                    block.MinY = (decimal)extents.MinPoint.Y;
                    block.MaxX = (decimal)extents.MaxPoint.X;
                    block.MaxY = (decimal)extents.MaxPoint.Y;
                }
            }
            workingDb.SaveChanges();
        }
        EventsHelper.RaiseControlUpdateRequiredEvent();
    }

    private static bool HasBlock(Document document, string blockName)
    {
        using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
        {
            var blocks = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
            return blocks.Has(blockName);
        }
    }

    /// <summary>
    /// A project drawing picked in the project tree: the open document of that file becomes the
    /// active one, or the file is opened.
    /// </summary>
    internal static void AddFireCADArchivReferenceToCurrentProsa(string path)
    {
        Document document = CoreApplication.DocumentManager.Cast<Document>()
            .FirstOrDefault(d => string.Equals(d.Name, path, StringComparison.OrdinalIgnoreCase))
            ?? CoreApplication.DocumentManager.Open(path, false);
        if (document != null)
            CoreApplication.DocumentManager.MdiActiveDocument = document;
    }
}
