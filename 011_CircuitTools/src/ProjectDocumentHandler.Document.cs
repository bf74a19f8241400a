using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Serilog;
using SytaRa.Logging;
using AlriMex.Infrastructure.Database;
using jalnenex.projectdb;
using jalnenex.workingdb;
using zalrora.Enums;
using zalrora.Settings;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

/// <summary>
/// The document side of the handler: the start's preferences, the drawing's status-icon blocks
/// that the overrules draw, the save and command-end hooks a project drawing gets, and the scan
/// of the project folder for drawing files added outside the plug-in.
/// </summary>
internal static partial class ProjectDocumentHandler
{
    // The icon blocks the status overrules draw: connected device, unconnected device, device of
    // another drawing, wire path status.
    internal const string ConnectedIconBlockName = "JALNENEX_ICON_CONNECTED";
    internal const string UnconnectedIconBlockName = "JALNENEX_ICON_UNCONNECTED";
    internal const string OtherIconBlockName = "JALNENEX_ICON_OTHER";
    internal const string MarkerIconBlockName = "JALNENEX_ICON_WIREPATH";

    private static readonly TimeSpan RefreshPeriod = TimeSpan.FromSeconds(5);
    private static Database markerDatabase;
    private static HashSet<string> scannedProjectFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    internal static ObjectId ConnectedBlockId() => connectedIconId;

    internal static ObjectId UnconnectedBlockId() => unconnectedIconId;

    internal static ObjectId OtherBlockId() => otherIconId;

    internal static ObjectId GetMarkerBlockObjectId() => markerIconId;

    /// <summary>
    /// Run once by the start: the active drawing gets the open handling, and the refresh timer
    /// starts looking for drawing files that appeared in the project folder.
    /// </summary>
    internal static void InitializePreferences()
    {
        if (isInitialized)
            return;
        isInitialized = true;

        OnFileOpenOrCreate();
        refreshTimer.Change(RefreshPeriod, RefreshPeriod);
    }

    /// <summary>
    /// A project without a unit setting takes the units of the active drawing (INSUNITS, whose
    /// values UnitsValueEnum follows).
    /// </summary>
    internal static void InitializeUnitSettings()
    {
        var settings = SettingsHelper.CurrentProjectSettings;
        if (settings == null || settings.UnitsValueEnum != UnitsValueEnum.Undefined)
            return;

        if (CoreApplication.GetSystemVariable("INSUNITS") is object units
            && Enum.IsDefined(typeof(UnitsValueEnum), Convert.ToInt32(units)))
        {
            settings.UnitsValueEnum = (UnitsValueEnum)Convert.ToInt32(units);
        }
    }

    /// <summary>Runs one named step; a failure is logged under the step's name and goes no further.</summary>
    internal static void Execute(string name, Action action)
    {
        try
        {
            Log.Debug("ProjectDocumentHandler: {0}", name);
            action();
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, name);
        }
    }

    /// <summary>
    /// Makes sure the drawing holds the status-icon blocks and remembers their ids for the
    /// overrules.
    /// </summary>
    internal static void EnsureIconBlocks(Document doc)
    {
        if (doc == null)
            return;

        using (doc.LockDocument())
        using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
        {
            var blocks = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
            connectedIconId = EnsureIconBlock(tr, blocks, ConnectedIconBlockName, 1);
            unconnectedIconId = EnsureIconBlock(tr, blocks, UnconnectedIconBlockName, 2);
            otherIconId = EnsureIconBlock(tr, blocks, OtherIconBlockName, 4);
            markerIconId = EnsureIconBlock(tr, blocks, MarkerIconBlockName, 3);
            tr.Commit();
        }
        markerDatabase = doc.Database;
    }

    /// <summary>The icon block of that name, made as a unit circle (two half-circle arcs) of the given colour when missing.</summary>
    private static ObjectId EnsureIconBlock(Transaction tr, BlockTable blocks, string name, short colorIndex)
    {
        if (blocks.Has(name))
            return blocks[name];

        blocks.UpgradeOpen();
        var definition = new BlockTableRecord { Name = name };
        ObjectId id = blocks.Add(definition);
        tr.AddNewlyCreatedDBObject(definition, true);
        var circle = new Polyline { Closed = true, ColorIndex = colorIndex };
        circle.AddVertexAt(0, new Point2d(-0.5, 0), 1, 0, 0);
        circle.AddVertexAt(1, new Point2d(0.5, 0), 1, 0, 0);
        definition.AppendEntity(circle);
        tr.AddNewlyCreatedDBObject(circle, true);
        return id;
    }

    /// <summary>After the project is saved, the palettes show the project's new state.</summary>
    internal static void ApplyProjectDashboard()
    {
        zalrora.UI.Events.EventsHelper.RaiseProjectStatusChangeEvent(zalrora.Runtime.Project.LocalProjectFilePath);
        zalrora.UI.Events.EventsHelper.RaiseControlUpdateRequiredEvent();
    }

    /// <summary>CommandEnded of a project drawing.</summary>
    internal static void OnCommandEnded(object sender, CommandEventArgs e)
    {
        if (sender is Document doc)
            RefreshIconIds(doc);
    }

    /// <summary>
    /// Keeps the icon ids current: after a command that erased them (undo, purge) or on another
    /// drawing they are read again. The project folder is scanned once for drawing files and
    /// watched from then on.
    /// </summary>
    internal static void RefreshIconIds(Document doc)
    {
        if (doc == null)
            return;

        bool current = markerDatabase == doc.Database
            && new[] { connectedIconId, unconnectedIconId, otherIconId, markerIconId }.All(id => !id.IsNull && !id.IsErased);
        if (!current)
            EnsureIconBlocks(doc);

        Execute("ScanAndAddLoadRiseFilesOnce", () => ScanAndAddLoadRiseFilesOnce(doc, force: false));
    }

    /// <summary>BeginSave of a project drawing: the project's backup goes into the drawing.</summary>
    internal static void OnBeginSave(object sender, DatabaseIOEventArgs e)
    {
        CircuitTools.Project.ProjectHelper.EmbedBackupBeforeSave();
    }

    /// <summary>
    /// A drawing just opened as a copy of another: the icon ids of the other drawing are dropped
    /// and the copy is set up as a project drawing of its own.
    /// </summary>
    internal static async Task ClearLocalTemporaryData(Document doc)
    {
        connectedIconId = unconnectedIconId = otherIconId = markerIconId = ObjectId.Null;
        markerDatabase = null;
        await SetupProjectDocumentAsync(doc);
    }

    /// <summary>
    /// Registers the drawing files of the project folder that the project does not hold yet, once
    /// per folder unless forced (the folder watcher forces it when files change).
    /// </summary>
    private static void ScanAndAddLoadRiseFilesOnce(Document doc, bool force)
    {
        string projectFile = CircuitTools.Project.ProjectHelper.LocalProjectFilePath;
        if (doc == null || string.IsNullOrEmpty(projectFile))
            return;

        string folder = Path.GetDirectoryName(projectFile);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            return;
        if (!scannedProjectFolders.Add(folder) && !force)
            return;
        IsoFileFolderWatcher.Watch(folder);

        HashSet<string> known;
        using (var workingDbModel = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
        {
            known = new HashSet<string>(workingDbModel.Drawings.Select(d => d.Path).ToList()
                .Where(p => p != null).Select(p => Path.GetFullPath(Path.IsPathRooted(p) ? p : Path.Combine(folder, p))),
                StringComparer.OrdinalIgnoreCase);
        }

        var added = Directory.GetFiles(folder, "*.dwg").Select(Path.GetFullPath).Where(f => !known.Contains(f)).ToList();
        if (added.Count > 0)
            CircuitTools.Project.ProjectHelper.RegisterDrawingPaths(added);
    }
}

/// <summary>
/// Watches the project folder for drawing files added, removed or renamed outside the plug-in;
/// the handler's refresh timer sees the flag and scans the folder again.
/// </summary>
internal static class IsoFileFolderWatcher
{
    internal static volatile bool expired;
    private static FileSystemWatcher watcher;

    internal static void Watch(string folder)
    {
        if (watcher != null && string.Equals(watcher.Path, folder, StringComparison.OrdinalIgnoreCase))
            return;

        watcher?.Dispose();
        watcher = new FileSystemWatcher(folder, "*.dwg") { IncludeSubdirectories = false };
        watcher.Created += (s, e) => expired = true;
        watcher.Deleted += (s, e) => expired = true;
        watcher.Renamed += (s, e) => expired = true;
        watcher.EnableRaisingEvents = true;
    }
}

/// <summary>The debug trail of the drawings opened in the session.</summary>
internal static class DebugLogHelper
{
    internal static void LogJalnenexOpenFile(string fileName) => Log.Information("Drawing opened: {FileName}", fileName);
}
