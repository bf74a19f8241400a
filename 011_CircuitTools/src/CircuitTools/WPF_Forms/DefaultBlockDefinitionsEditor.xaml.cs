/*
 * Edits the default block definitions kept in the working database, using blocks from the active
 * AutoCAD drawing as the source. On load it lists the drawing's local block names and opens an
 * Entity Framework context. The context's DefaultBlockDefinitions feed a CollectionViewSource, and
 * changing the selection in the block list refreshes the preview. Import stores each selected
 * block as a Deflate-compressed DWG export with a rendered image and its extents, and Remove drops
 * definitions that no device table uses. Edits stay in the context until OK saves them; the
 * context is disposed on unload, so Cancel leaves them unsaved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

using Microsoft.EntityFrameworkCore;

using zalrora.Helpers;
using AlriMex;
using jalnenex.workingdb;
using CircuitTools.BlockView;


using System.Windows.Data;
using zalrora.Runtime;

namespace CircuitTools.WPF_Forms
{
    /// <summary>
    /// Interaction logic for DefaultBlockDefinitionsEditor.xaml
    /// </summary>
    public partial class DefaultBlockDefinitionsEditor : Window
    {
        /// <summary>
        /// Entity Framework context for the working database, created in the RoutedEventArgs
        /// Window_Loaded handler and disposed on Unloaded; the button handlers assume it has
        /// already been created.
        /// </summary>
        WorkingDbModel db;

        public DefaultBlockDefinitionsEditor()
        {
            this.InitializeComponent();
            this.SourceInitialized += (a, b) =>
            {
                WindowHelper.DisableMinimize(this); // Disable the visible Minimize button
            };
            // The explicit RoutedEventHandler picks the RoutedEventArgs overload among the three
            // Window_Loaded methods.
            this.Loaded += new RoutedEventHandler(Window_Loaded);
            // On unload, makes sure the project's Temp folder exists, disposes the context and
            // asks other controls to refresh; any failure is logged, not thrown.
            this.Unloaded += (a, b) =>
            {
                try
                {
                    if (DesignerProperties.GetIsInDesignMode(this))
                        return;

                    if (!System.IO.Directory.Exists(zalrora.Runtime.Project.CurrentProjectFolder + "\\Temp"))
                    {
                        System.IO.Directory.CreateDirectory(zalrora.Runtime.Project.CurrentProjectFolder + "\\Temp");
                    }

                    // Disposing without saving drops any edits that btnOK_Click did not save.
                    db.Dispose();

                    zalrora.UI.Events.EventsHelper.RaiseControlUpdateRequiredEvent();
                }
                catch (Exception e)
                {
                    SytaRa.Logging.ErrorLogger.LogException(e, string.Empty);
                }
            };
        }

        /// <summary>
        /// Fills the block list from the active drawing, attaches the preview, opens the working
        /// database context, and only then hooks selection changes so the preview never runs before
        /// the list exists.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DesignerProperties.GetIsInDesignMode(this))
                    return;

                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                Database? acadDb;
                // Both key and value hold the block name; the list binds KeyValuePair items and
                // the handlers read Value.
                Dictionary<string, string> blockNames = new Dictionary<string, string>();

                // With no active drawing the block list stays empty, but the context is still
                // opened so existing definitions can be edited.
                if (doc != null)
                {
                    acadDb = doc.Database;

                    using (Transaction tr = acadDb.TransactionManager.StartTransaction())
                    {
                        try
                        {
                            BlockTable bt = tr.GetObject(acadDb.BlockTableId, OpenMode.ForRead) as BlockTable;

                            if (bt is not null)
                            {
                                foreach (ObjectId ObjId in bt)
                                {
                                    BlockTableRecord btr = tr.GetObject(ObjId, OpenMode.ForRead) as BlockTableRecord;
                                    // Keeps only blocks defined in this drawing: external
                                    // references, overlays and layout blocks such as model and
                                    // paper space are skipped.
                                    if (btr is not null && !btr.IsFromExternalReference && !btr.IsFromOverlayReference && (btr.IsLayout == false))
                                        blockNames.Add(btr.Name, btr.Name);
                                }
                            }

                            tr.Commit();
                        }
                        catch
                        {
                            // A failure while reading the block table aborts the transaction and
                            // leaves the list with whatever names were collected before it.
                            tr.Abort();
                        }
                    }


                    BlockList.ItemsSource = blockNames.OrderBy(a => a.Value).ToList();
                    PreviewControl.Attach(doc, acadDb);
                }

                db = new WorkingDbModel(jalnenex.projectdb.WorkingDataHelper
                    .CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName));
                jalnenex.Data.DatabaseTimeoutConfig.SetContextTimeout(db, jalnenex.Data.TimeoutType.LongRunning);
                db.DefaultBlockDefinitions.Load();
                ((CollectionViewSource)Resources["DefaultBlockDefinition"]).Source = db.DefaultBlockDefinitions.Local
                    .ToObservableCollection();
                // With two null arguments C# chooses the SelectionChangedEventArgs overload
                // because its parameter type is more specific, so this refreshes the preview
                // instead of recursing.
                Window_Loaded(null, null);

                // The method group binds to the SelectionChangedEventArgs overload, so each
                // selection change redraws the preview.
                BlockList.SelectionChanged += Window_Loaded;

                // Selecting the first item raises SelectionChanged, which shows that block in the
                // preview at once.
                if (BlockList.Items.Count > 0)
                    BlockList.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                SytaRa.Logging.ErrorLogger.LogException(ex, string.Empty);
            }
        }

        private void Window_Loaded(object sender, SelectionChangedEventArgs e)
        {
            this.Window_Loaded();
        }

        /// <summary>
        /// Shows the selected block in the preview control while holding a document lock; with
        /// nothing selected it does nothing.
        /// </summary>
        private void Window_Loaded()
        {
            try
            {
                if (DesignerProperties.GetIsInDesignMode(this))
                    return;

                if (BlockList.SelectedItem != null)
                {
                    var selected = (KeyValuePair<string, string>)BlockList.SelectedItem;
                    Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    // This local db is the drawing database and hides the context field of the
                    // same name.
                    Database? db = doc.Database;

                    // lock the document
                    using (DocumentLock acLckDoc = doc.LockDocument())
                    {
                        PreviewControl.ShowBlock(db, selected.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                SytaRa.Logging.ErrorLogger.LogException(ex, string.Empty);
            }
        }

        /// <summary>
        /// Writes the named block out to a temporary DWG file and returns the file's bytes. It
        /// returns null when the block is missing or any step fails.
        /// </summary>
        internal static byte[] ExportBlockBytes(string blockName)
        {
            byte[]? bytes = null;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            using (DocumentLock acLckDoc = doc.LockDocument())
            {
                Database? db = doc.Database;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        BlockTable? bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;

                        if (bt is not null && bt.Has(blockName))
                        {
                            string tempfileName = System.IO.Path.GetTempPath() + System.IO.Path.GetRandomFileName() + ".dwg";
                            // Wblock copies the block into a new database, which is saved in the
                            // AC1027 DWG format and then read back as bytes.
                            db.Wblock(bt[blockName]).SaveAs(tempfileName, DwgVersion.AC1027);
                            bytes = System.IO.File.ReadAllBytes(tempfileName);
                            System.IO.File.Delete(tempfileName);
                        }

                        tr.Commit();
                    }
                    catch
                    {
                        tr.Abort();
                    }
                }
            }
            return bytes;
        }

        /// <summary>
        /// Measures a block by inserting a temporary reference at the origin of model space,
        /// reading its extents and erasing it again. If a step fails, it returns a default
        /// Extents3d.
        /// </summary>
        internal static Autodesk.AutoCAD.DatabaseServices.Extents3d GetBlockExtents(String blockName)
        {
            Autodesk.AutoCAD.DatabaseServices.Extents3d output = new Autodesk.AutoCAD.DatabaseServices.Extents3d();
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            using (DocumentLock acLckDoc = doc.LockDocument())
            {
                Database? db = doc.Database;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        BlockTable? bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                        BlockTableRecord? ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite, true, true) as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
                        if (bt is not null && bt.Has(blockName))
                        {
                            BlockReference blr = new BlockReference(default(Point3d), bt[blockName]);
                            blr.SetDatabaseDefaults(db);
                            ms.AppendEntity(blr);
                            tr.AddNewlyCreatedDBObject(blr, true);
                            try
                            {
                                // Bounds is read first so that, if GeometryExtentsBestFit throws,
                                // the result still holds the plain bounds.
                                output = blr.Bounds.GetValueOrDefault();
                                output = blr.GeometryExtentsBestFit();
                            }
                            catch (Exception ex)
                            {
                                SytaRa.Logging.ErrorLogger.LogException(ex, string.Empty);
                            }
                            // The temporary reference is erased before commit, so the drawing
                            // keeps no visible trace of the measurement.
                            blr.Erase(true);
                            blr.Dispose();
                        }

                        tr.Commit();
                    }
                    catch
                    {
                        tr.Abort();
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// Removes the selected grid definitions from the context, skipping and listing those still
        /// used by device types; nothing is saved until OK.
        /// </summary>
        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            if (BlockGrid.SelectedItems.Count == 0)
            {
                WindowHelper.ShowMessageBox("Please Select Block(s) to Remove.", "Remove Block", MessageBoxButton.OK);
                return;
            }

            if (WindowHelper.ShowMessageBox("Are you sure to delete selected block(s)?", "Remove Block", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                List<DefaultBlockDefinition> deletedItems = new List<DefaultBlockDefinition>();
                StringBuilder sb = new StringBuilder();

                 // Device tables are loaded into the context first, so the DeviceTables_BlockId
                 // check below sees the rows already stored.
                 db.DeviceTables.Load();
                db.DefaultBlockDefinitions.Load();
                var localItems = db.DefaultBlockDefinitions.Local;
                // Removals are collected first and applied after the loop, because removing from
                // the bound Local collection while enumerating SelectedItems would change that
                // collection mid-loop.
                foreach (DefaultBlockDefinition blk in BlockGrid.SelectedItems)
                {
                    if (blk.DeviceTables_BlockId.Any())
                    {
                        sb.AppendLine(blk.BlockName);
                    }
                    else
                    {
                        deletedItems.Add(blk);
                    }
                }

                foreach (DefaultBlockDefinition item in deletedItems)
                    db.DefaultBlockDefinitions.Remove(item);

                // Any block that was kept back is named in one warning, one per line, after the
                // others have been removed.
                if (sb.Length > 0)
                {
                    WindowHelper.ShowMessageBox("Below blocks can't be removed because they are using in device types.\r\n\r\n" + sb.ToString(), "Remove Block", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Saving happens only when the context has changes. A save error is logged and
                // reported, and the dialog stays open.
                if (db.ChangeTracker.HasChanges())
                    db.SaveChanges();
            }
            catch (Exception ex)
            {
                SytaRa.Logging.ErrorLogger.LogException(ex, string.Empty);
                WindowHelper.ShowMessageBox("Changes could not be saved.", "Save", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Setting DialogResult closes the window, which triggers the Unloaded cleanup.
            this.DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closing without SaveChanges leaves every edit made in this session unsaved.
            this.DialogResult = false;
        }

        /// <summary>
        /// Imports or refreshes a definition for each block selected in the block list. Each block
        /// has its own try block, so one failure is logged and the rest still run.
        /// </summary>
        private void Import_Click(object sender, RoutedEventArgs e)
        {
            db.DefaultBlockDefinitions.Load();
            var localItems = db.DefaultBlockDefinitions.Local;

            foreach (var item in BlockList.SelectedItems)
            {
                try
                {
                    var keyvalue = (KeyValuePair<string, string>)item;
                    // A matching BlockName updates that definition in place; otherwise a new
                    // definition is created below.
                    if (db.DefaultBlockDefinitions.Local.Any(a => a.BlockName == keyvalue.Value))
                    {
                        var blockdef = localItems.First(a => a.BlockName == keyvalue.Value);
                        {
                            // If the export returns null, the MemoryStream constructor throws, the
                            // catch logs it, and this definition keeps its earlier data.
                            var blockBytes = ExportBlockBytes(keyvalue.Value);
                            using (var outputBlock = new System.IO.MemoryStream())
                            {
                                // The compressor's using block ends before outputBlock is read, so
                                // all compressed data is written out before ToArray.
                                using (var compressor =
                                 new Telerik.Windows.Zip.CompressedStream(
                                    outputBlock,
                                    Telerik.Windows.Zip.StreamOperationMode.Write,
                                    new Telerik.Windows.Zip.DeflateSettings { CompressionLevel = Telerik.Windows.Zip.CompressionLevel.Level9 }))
                                {
                                    using (var inputBlock = new System.IO.MemoryStream(blockBytes))
                                    {
                                        inputBlock.CopyTo(compressor);
                                        compressor.Flush();
                                    }
                                }

                                blockdef.BlockDefinition = outputBlock.ToArray();
                                blockdef.IsCompressed = true;
                            }
                            blockdef.BlockImage = GsPreviewCtrl.RenderBlock(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, keyvalue.Value, 50);
                            // The large image is stored as an empty array, not null.
                            blockdef.BlockImageL = new byte[0];

                            // Block extents are stored as decimals from the X and Y of the
                            // temporary reference's corners; Z is dropped.
                            var ext = GetBlockExtents(keyvalue.Value);
                            blockdef.MinX = (decimal)ext.MinPoint.X;
                            blockdef.MinY = (decimal)ext.MinPoint.Y;
                            blockdef.MaxX = (decimal)ext.MaxPoint.X;
                            blockdef.MaxY = (decimal)ext.MaxPoint.Y;
                        }
                    }
                    else
                    {
                        var blockdef = new DefaultBlockDefinition();
                        blockdef.BlockId = Guid.NewGuid();
                        // The trimmed name is cut to 100 characters and then trimmed again before
                        // it is stored.
                        var blockname = CircuitTools.Initialization.Commands.TrimSymbolName(keyvalue.Value);
                        if (blockname.Length > 100)
                        {
                            blockname = blockname.Substring(0, 100);
                        }

                        blockdef.BlockName = CircuitTools.Initialization.Commands.TrimSymbolName(blockname);
                        // The raw DWG bytes are held only briefly: the block below replaces them
                        // with the compressed form and sets IsCompressed.
                        blockdef.BlockDefinition = ExportBlockBytes(keyvalue.Value);
                        using (var outputBlock = new System.IO.MemoryStream())
                        {
                            using (var compressor =
                             new Telerik.Windows.Zip.CompressedStream(
                                outputBlock,
                                Telerik.Windows.Zip.StreamOperationMode.Write,
                                new Telerik.Windows.Zip.DeflateSettings { CompressionLevel = Telerik.Windows.Zip.CompressionLevel.Level9 }))
                            {
                                using (var inputBlock = new System.IO.MemoryStream(blockdef.BlockDefinition))
                                {
                                    inputBlock.CopyTo(compressor);
                                    compressor.Flush();
                                }
                            }

                            blockdef.BlockDefinition = outputBlock.ToArray();
                            blockdef.IsCompressed = true;
                        }

                        blockdef.BlockImage = GsPreviewCtrl.RenderBlock(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, keyvalue.Value, 50);
                        blockdef.BlockImageL = new byte[0];

                        var ext = GetBlockExtents(keyvalue.Value);
                        blockdef.MinX = (decimal)ext.MinPoint.X;
                        blockdef.MinY = (decimal)ext.MinPoint.Y;
                        blockdef.MaxX = (decimal)ext.MaxPoint.X;
                        blockdef.MaxY = (decimal)ext.MaxPoint.Y;

                        // Adding to the set also adds it to Local, so the grid bound to it shows
                        // the new row before saving.
                        db.DefaultBlockDefinitions.Add(blockdef);
                    }
                }
                catch (Exception ex)
                {
                    SytaRa.Logging.ErrorLogger.LogException(ex, string.Empty);
                }
            }
        }
    }
}
