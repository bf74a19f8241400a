/*
 * A WPF window that copies block definitions from the active AutoCAD drawing into a server
 * database table of default block definitions, and lets the user delete them or save the changes.
 * On load it tests the current server connection and puts the returned flag into IsReadOnly; if
 * the test doesn't throw, it opens an EF Core context and binds that table's tracked rows to a
 * view source. Separately, it lists the drawing's own blocks sorted by name and attaches a
 * preview. Adds and deletes stay in the context's change tracker until OK calls SaveChanges, and
 * unloading the window disposes the context, which drops anything not saved.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AlriMex.Assistant.Contract;
using SytaRa.Logging;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using Telerik.Windows.Zip;

namespace CircuitTools.WPF_Forms
{
    /// <summary>
    /// Interaction logic for MasterBlockDefinitionsEditor.xaml
    /// </summary>
    public partial class MasterBlockDefinitionsEditor : Window
    {
        /// <summary>
        /// Stays null until LoadBlockDefsAsync gets past its constructor call. Every add and delete
        /// is tracked here until buttonOk_Click saves it, and OnUnload disposes it.
        /// </summary>
        private jalnenex.serverdb.Data.ServerDataMdfContext _serverDataMdfContext;
        /// <summary>
        /// Set true when TestCurrentServerConnectionAsync returns without throwing and false when
        /// it throws. The bool the test returns goes to IsReadOnly, not here, and a later failure
        /// inside LoadBlockDefsAsync leaves this true.
        /// </summary>
        private bool _isConnected;
        /// <summary>
        /// Registered as a dependency property so XAML can bind to it; it starts as false until a
        /// connection test sets it.
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(MasterBlockDefinitionsEditor), new PropertyMetadata(false));

        public MasterBlockDefinitionsEditor()
        {
            InitializeComponent();
            // SourceInitialized is the first point at which the window has a native handle, so the
            // minimize helper runs against a created window.
            this.SourceInitialized += new EventHandler(MasterBlockDefinitionsEditor_SourceInitialized);
            this.Loaded += OnLoad;
            this.Unloaded += OnUnload;
        }

        private void MasterBlockDefinitionsEditor_SourceInitialized(object sender, EventArgs e)
        {
            zalrora.Helpers.WindowHelper.DisableMinimize(this);
        }

        internal bool GetIsConnected()
        {
            return _isConnected;
        }

        internal void SetIsConnected(bool isConnected)
        {
            _isConnected = isConnected;
        }

        internal string GetConnectionText()
        {
            var currentServerComboBoxRecord = jalnenex.master.ServerDataHelper.ConnectionWindowSettingsInstance.GetCurrentServer;
            // Connected with a server record of ServerName "SQL01" and DatabaseName "Master" gives
            // "Server: SQL01\Master"; the verbatim string keeps the backslash literal. A chosen
            // server with the flag false still shows "No Server Selected".
            return GetIsConnected() && currentServerComboBoxRecord != null ? $@"Server: {currentServerComboBoxRecord.ServerName}\{currentServerComboBoxRecord.DatabaseName}" : @"No Server Selected";
        }

        #region Functions

        private async Task LoadBlockDefsAsync()
        {
            // Every AutoCAD and database call is skipped in the designer.
            if (DesignerProperties.GetIsInDesignMode(this)) return;

            using (var dlg = new jalnenex.Dialogs.JalnenexProgressDialog())
            {
                try
                {
                    try
                    {
                        // Topmost is dropped so the progress dialog can appear above this window;
                        // the finally block restores it on both success and failure.
                        this.Topmost = false;

                        // A marquee dialog with no cancel button and no auto-close, so only the
                        // finally block closes it.
                        dlg.AutoClose = false;
                        dlg.CancelButton = false;
                        dlg.Marquee = true;

                        dlg.Show();
                        dlg.Line1 = "Loading Database...";
                        dlg.Title = "Master Block Defs Editor";
                        dlg.ShowTimeRemaining = false;

                        var x = jalnenex.master.ServerDataHelper.ConnectionWindowSettingsInstance.GetCurrentServer;

                        // The server record supplies name, database and credentials; Windows
                        // authentication is chosen when AuthConnectionType is WindowsAuth, and the
                        // user name and password are passed either way. Each call replaces the
                        // field with a new context.
                        _serverDataMdfContext = new jalnenex.serverdb.Data.ServerDataMdfContext(
                         jalnenex.serverdb.ServerConnectionHelper.CreateServerConnectionOptions(x.ServerName, x.DatabaseName, x.AuthConnectionType == jalnenex.master.Enums.ConnectionTypeEnum.WindowsAuth, x.UserName, x.Password));

                        // Both calls query the server's migration history, so an unreachable
                        // database throws here, into the catch below, before any rows load.
                        var appliedMigrations = _serverDataMdfContext.Database.GetAppliedMigrations();
                        var pendingMigrations = _serverDataMdfContext.Database.GetPendingMigrations();

                        // Load pulls every row into the tracker. Local.ToObservableCollection
                        // stays in step with it, so later Add and Remove calls on the DbSet show
                        // up in the bound grid without rebinding.
                        _serverDataMdfContext.DefaultBlockDefinitions.Load();
                        var list = _serverDataMdfContext.DefaultBlockDefinitions.Local.ToObservableCollection();
                        ((CollectionViewSource)Resources["blockDefsViewSource"]).Source = list;

                        LoadBlocks();

                        // The preview handler is attached only after a load gets this far, so
                        // before that, changing the selection shows no preview. Each run of this
                        // method attaches it again.
                        blockList.SelectionChanged += ListBoxBlocks_SelectionChanged;

                        if (blockList.Items.Count > 0)
                            blockList.SelectedIndex = 0;
                    }
                    catch (Exception ex)
                    {
                        // Failures are only logged; the window stays open with an empty grid.
                        ErrorLogger.LogException(ex);
                    }
                }
                finally
                {
                    dlg.Close();
                    this.Topmost = true;
                }
            }
        }

        private void ListBoxBlocks_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LoadBlocks();
        }

        /// <summary>
        /// Previews the drawing block selected in blockList. Its items are the KeyValuePair entries
        /// built in OnLoad, and only the name is passed on. The preview reads the active document
        /// under a document lock.
        /// </summary>
        private void LoadBlocks()
        {
            try
            {
                if (DesignerProperties.GetIsInDesignMode(this)) return;

                if (blockList.SelectedItem != null)
                {
                    var kvp = (KeyValuePair<string, ObjectId>)blockList.SelectedItem;
                    Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    Database acCurDb = acDoc.Database;

                    using (DocumentLock acLckDoc = acDoc.LockDocument())
                    {
                        blockPreview.ShowBlock(acCurDb, kvp.Key);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Shows the modal connection dialog, then retests the chosen server and reloads the grid.
        /// Exceptions from the dialog are swallowed, so the retest still runs after them.
        /// </summary>
        private async void ConnectToServer()
        {
            try
            {
                if (DesignerProperties.GetIsInDesignMode(this)) return;

                this.Topmost = false;
                new jalnenex.master.Controls.SQLConnectionControl().ShowDialog();
                this.Topmost = true;
            }
            catch (Exception ex)
            {
            }

            try
            {
                // Any exception from the test or load marks the window disconnected; the reload
                // runs only after a test that did not throw.
                IsReadOnly = await jalnenex.master.ServerDataHelper.TestCurrentServerConnectionAsync(jalnenex.master.ServerDataHelper.ConnectionWindowSettingsInstance.GetCurrentServer);
                SetIsConnected(true);
                await LoadBlockDefsAsync();
            }
            catch (Exception ex)
            {
                SetIsConnected(false);
            }

            // The status text is refreshed whether or not the connection succeeded.
            connectionTextBox.Text = GetConnectionText();
        }

        /// <summary>
        /// Turns one block of the active drawing into raw DWG file bytes. Wblock on the block's
        /// record builds a separate database from it, which is saved as AC1027 to a randomly named
        /// temp file, read back and deleted. Returns null when the name is not in the block table
        /// or any step throws; the transaction is then aborted.
        /// </summary>
        internal static byte[] ExportBlockBytes(string blockName)
        {
            byte[] blockBytes = null;

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            {
                var db = doc.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                        if (bt != null && bt.Has(blockName))
                        {
                            var tempFile = System.IO.Path.GetTempPath() + System.IO.Path.GetRandomFileName() + ".dwg";
                            using (var blockDb = db.Wblock(bt[blockName]))
                                blockDb.SaveAs(tempFile, DwgVersion.AC1027);

                            blockBytes = System.IO.File.ReadAllBytes(tempFile);

                            System.IO.File.Delete(tempFile);
                        }

                        tr.Commit();
                    }
                    catch { tr.Abort(); }
                }
            }

            return blockBytes;
        }

        /// <summary>
        /// Measures a block by inserting a temporary reference at the origin of model space. A
        /// block drawn as a 10 by 5 rectangle with its base point at the lower-left corner gives
        /// MinPoint (0,0,0) and MaxPoint (10,5,0). Returns a default Extents3d when the block is
        /// missing or the lookup throws.
        /// </summary>
        internal static Extents3d GetBlockExtents(string blockName)
        {
            Extents3d ext = new Extents3d();

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            {
                var db = doc.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                        // Model space is opened for write, including when it is erased or on a
                        // locked layer, because the temporary reference is appended to it.
                        var btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite, true, true) as BlockTableRecord;

                        if (bt != null && bt.Has(blockName))
                        {
                            var insertPoint = new Point3d(0, 0, 0);
                            var acBlkRef = new BlockReference(insertPoint, bt[blockName]);
                            acBlkRef.SetDatabaseDefaults(db);
                            btr.AppendEntity(acBlkRef);

                            tr.AddNewlyCreatedDBObject(acBlkRef, true);

                            try
                            {
                                // Bounds is read first; GeometryExtentsBestFit then overwrites it.
                                // If the best fit throws, the Bounds value (or the default, when
                                // Bounds is null) is kept.
                                ext = acBlkRef.Bounds.GetValueOrDefault();
                                ext = acBlkRef.GeometryExtentsBestFit();
                            }
                            catch (Exception ex)
                            {
                                ErrorLogger.LogException(ex);
                            }

                            // The reference is erased before the commit, so the drawing keeps no
                            // visible insert.
                            acBlkRef.Erase();
                            acBlkRef.Dispose();

                        }

                        tr.Commit();
                    }
                    catch { tr.Abort(); }
                }
            }

            return ext;
        }

        #endregion

        #region Button Events

        private void buttonServer_Click(object sender, RoutedEventArgs e)
        {
            ConnectToServer();
        }

        /// <summary>
        /// Deletes only the selected rows whose BlockId no device row refers to. Selecting A and B
        /// when a device uses B marks A as deleted and lists B in the warning. Removals stay
        /// pending until OK.
        /// </summary>
        private void buttonDelete_Click(object sender, RoutedEventArgs e)
        {
            if (definitionGrid.SelectedItems.Count == 0)
            {
                zalrora.Helpers.WindowHelper.ShowMessageBox("Select the block definitions to delete.", "Delete Block Definitions", MessageBoxButton.OK);
                return;
            }

            if (zalrora.Helpers.WindowHelper.ShowMessageBox("Delete the selected block definitions?", "Delete Block Definitions", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                var toDelete = new List<jalnenex.serverdb.Models.DefaultBlockDefinition>();
                var blocksInUse = new StringBuilder();

                // Every device row is loaded so the usage check runs against the tracked local
                // set.
                _serverDataMdfContext.DeviceTables.Load();
                var devices = _serverDataMdfContext.DeviceTables.Local;

                foreach (jalnenex.serverdb.Models.DefaultBlockDefinition blockDef in definitionGrid.SelectedItems)
                {
                    if (devices.Any(d => d.BlockId == blockDef.BlockId))
                        blocksInUse.AppendLine(blockDef.BlockName);
                    else
                        toDelete.Add(blockDef);
                }

                foreach (var blockDef in toDelete)
                {
                    // Remove also drops the row from Local, so the bound grid updates at once.
                    _serverDataMdfContext.DefaultBlockDefinitions.Remove(blockDef);
                }

                if (blocksInUse.Length > 0)
                {
                    zalrora.Helpers.WindowHelper.ShowMessageBox("The following blocks are used by devices and were not deleted:\n" + blocksInUse.ToString(), "Delete Block Definitions", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // SaveChanges runs only if something is tracked as changed. A failure is logged
                // and reported, and the dialog stays open.
                if (_serverDataMdfContext.ChangeTracker.HasChanges())
                    _serverDataMdfContext.SaveChanges();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ex);
                zalrora.Helpers.WindowHelper.ShowMessageBox("The changes could not be saved:\n" + ex.Message, "Master Block Defs Editor", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Reached only when nothing was pending or the save succeeded; setting DialogResult
            // closes the window.
            this.DialogResult = true;
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closing without saving leaves tracked changes unsaved; OnUnload then disposes the
            // context with them.
            this.DialogResult = false;
        }

        /// <summary>
        /// Adds or refreshes one database row for each block selected in the drawing list. Rows are
        /// matched on BlockName: an existing row has its definition, image and extents replaced,
        /// and a missing one is created with a new Guid. A failure on one block is logged and the
        /// loop moves on to the next.
        /// </summary>
        private void buttonAddBlock_Click(object sender, RoutedEventArgs e)
        {
            if (!GetIsConnected())
            {
                zalrora.Helpers.WindowHelper.ShowMessageBox("You are not connected to the server. Connect to the master database to add blocks.", "Master Block Defs Editor", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _serverDataMdfContext.DefaultBlockDefinitions.Load();

            var local = _serverDataMdfContext.DefaultBlockDefinitions.Local;

            foreach (KeyValuePair<string, ObjectId> kvp in blockList.SelectedItems)
            {
                try
                {
                    // The name match uses string ==, so it is ordinal and case-sensitive.
                    if (_serverDataMdfContext.DefaultBlockDefinitions.Local.Any(b => b.BlockName == kvp.Key))
                    {
                        var blockDef = local.First(b => b.BlockName == kvp.Key);

                        // When the block can't be exported, the null result makes the MemoryStream
                        // constructor below throw. The catch then skips this block before any of
                        // the row's fields change.
                        var blockBytes = ExportBlockBytes(kvp.Key);

                        using (var msOut = new MemoryStream())
                        {
                            // The compression stream is disposed before msOut.ToArray, so all of
                            // its output is written first. IsCompressed tells readers of the row
                            // to inflate BlockDefinition.
                            using (var compressionStream = new CompressedStream(msOut, StreamOperationMode.Write, new DeflateSettings { CompressionLevel = CompressionLevel.Best }))
                            using (var sourceStream = new MemoryStream(blockBytes))
                            {
                                sourceStream.CopyTo(compressionStream);
                                compressionStream.Flush();
                            }
                            blockDef.BlockDefinition = msOut.ToArray();
                            blockDef.IsCompressed = true;
                        }

                        blockDef.BlockImage = CircuitTools.BlockView.GsPreviewCtrl.RenderBlock(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, kvp.Key, 50);
                        // The second image is stored as an empty array, not left null.
                        blockDef.BlockImageL = new byte[0];

                        var ext = GetBlockExtents(kvp.Key);

                        // Only X and Y of the extents are kept. The double-to-decimal casts throw
                        // for values outside decimal range, and the per-block catch handles that.
                        blockDef.MinX = (decimal)ext.MinPoint.X;
                        blockDef.MinY = (decimal)ext.MinPoint.Y;

                        blockDef.MaxX = (decimal)ext.MaxPoint.X;
                        blockDef.MaxY = (decimal)ext.MaxPoint.Y;
                    }
                    else
                    {
                        var blockDef = new jalnenex.serverdb.Models.DefaultBlockDefinition();
                        blockDef.BlockId = Guid.NewGuid();
                        blockDef.BlockName = kvp.Key;
                        var blockBytes = ExportBlockBytes(kvp.Key);

                        using (MemoryStream msOut = new MemoryStream())
                        {
                            using (CompressedStream compressionStream = new CompressedStream(msOut, StreamOperationMode.Write, new DeflateSettings() { CompressionLevel = global::Telerik.Windows.Zip.CompressionLevel.Best }))
                            using (MemoryStream sourceStream = new MemoryStream(blockBytes))
                            {
                                sourceStream.CopyTo(compressionStream);
                                compressionStream.Flush();
                            }
                            blockDef.BlockDefinition = msOut.ToArray();
                            blockDef.IsCompressed = true;
                        }

                        blockDef.BlockImage = CircuitTools.BlockView.GsPreviewCtrl.RenderBlock(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, kvp.Key, 50);
                        blockDef.BlockImageL = new byte[0];

                        var ext = GetBlockExtents(kvp.Key);

                        blockDef.MinX = (decimal)ext.MinPoint.X;
                        blockDef.MinY = (decimal)ext.MinPoint.Y;

                        blockDef.MaxX = (decimal)ext.MaxPoint.X;
                        blockDef.MaxY = (decimal)ext.MaxPoint.Y;

                        // The new row is tracked as Added and reaches the server only when OK
                        // saves.
                        _serverDataMdfContext.DefaultBlockDefinitions.Add(blockDef);
                    }
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException(ex);
                }
            }
        }

        /// <summary>
        /// Builds a layout graph from the default block definitions and hands it to LayoutBuilder
        /// with the layout recalculated. The context is passed by ref, so PatternCache.LoadLayout
        /// can replace _serverDataMdfContext.
        /// </summary>
        private void buttonRefresh_Click(object sender, RoutedEventArgs e)
        {
            PatternCache.LoadLayout(ref _serverDataMdfContext);

            // The empty dictionary is replaced by the out parameter on the next call.
            Dictionary<string, ObjectId> blocks = new Dictionary<string, ObjectId>(); ;
            //get the definitions
            ProjectScopes.GetDefaultBlockDefintions(out blocks);

            zaldaNia.Layout.Graph.LayoutGraph _graph = null;
            Dictionary<CircuitTools.Graphing.NodeKey, zaldaNia.Layout.Graph.Node> nodeDict = null;
            Dictionary<CircuitTools.Graphing.EdgeKey, zaldaNia.Layout.Graph.Edge> edgeDict = null;

            _graph = new zaldaNia.Layout.Graph.LayoutGraph();
            var layoutDataProviderHelper = new CircuitTools.Graphing.GraphDataProviderHelper(ref _graph);

            // Builds nodes and edges in _graph from the block definitions; the two maps link the
            // graph keys back to jalsaTro elements for the layout builder.
            ProjectCacheLookups.ProcesInput(blocks, out nodeDict, out edgeDict, ref _graph, ref layoutDataProviderHelper, false, false);


            // The initial layout is computed from the nodes and edges ProcesInput put into _graph.
            // It has to run before the graph is handed to LayoutBuilder.
            GraphLayoutHelper.CreateInitialLayout(_graph, layoutDataProviderHelper);

            LayoutBuilder.SetGraphBuilder(_graph, nodeDict, edgeDict, recalculateLayout: true);
        }

        #endregion
        #region OnLoad/OnUnload
        /// <summary>
        /// Makes sure a data folder exists under the current project folder, disposes the context
        /// and raises the control update event. The null-conditional call covers a window that
        /// never loaded a context.
        /// </summary>
        private void OnUnload(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DesignerProperties.GetIsInDesignMode(this)) return;

                var dir = zalrora.Runtime.Project.CurrentProjectFolder + @"\data";
    
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                _serverDataMdfContext?.Dispose();

                zalrora.UI.Events.EventsHelper.RaiseControlUpdateRequiredEvent();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ex);
            }
        }
        #endregion
        /// <summary>
        /// A CLR wrapper over IsReadOnlyProperty; XAML bindings go straight to the dependency
        /// property and skip this code.
        /// </summary>
        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetValue(IsReadOnlyProperty, value); }
        }

        /// <summary>
        /// Runs the same test-then-load sequence as ConnectToServer, then fills the drawing block
        /// list. That list does not depend on the server connection, so the drawing's blocks are
        /// listed even offline.
        /// </summary>
        private async void OnLoad(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DesignerProperties.GetIsInDesignMode(this)) return;

                try
                {
                    IsReadOnly = await jalnenex.master.ServerDataHelper.TestCurrentServerConnectionAsync(jalnenex.master.ServerDataHelper.ConnectionWindowSettingsInstance.GetCurrentServer);
                    SetIsConnected(true);
                    await LoadBlockDefsAsync();
                }
                catch (Exception ex)
                {
                    SetIsConnected(false);
                }

                connectionTextBox.Text = GetConnectionText();

                // With no active document the block list stays empty and no preview is attached.
                var dwg = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                var blocks = new Dictionary<string, ObjectId>();

                if (dwg != null)
                {
                    Database db = dwg.Database;

                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        try
                        {
                            var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;

                            if (bt != null)
                            {
                                foreach (ObjectId objId in bt)
                                {
                                    var x = tr.GetObject(objId, OpenMode.ForRead) as BlockTableRecord;
                                    // Xrefs, overlays and layout records (model and paper space)
                                    // are skipped; anonymous blocks are not filtered out.
                                    if (x != null && !x.IsFromExternalReference && !x.IsFromOverlayReference && !x.IsLayout)
                                    {
                                        blocks.Add(x.Name, x.ObjectId);
                                    }
                                }
                            }

                            tr.Commit();
                        }
                        catch { tr.Abort(); }
                    }

                    // Ordered by name with the default string comparer. The items are the
                    // KeyValuePair<string, ObjectId> entries that LoadBlocks and
                    // buttonAddBlock_Click cast to.
                    blockList.ItemsSource = blocks.OrderBy(b => b.Key);
                    // Attaches the preview to this document and database, which LoadBlocks later
                    // uses to show each selected block.
                    blockPreview.Attach(dwg, db);
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ex);
            }
        }

    }
}
