/*
 * Copies a user-chosen file to the path stored for the drawing selected in the project tree, then
 * brings that copy into the project. The command checks the license, project and selection, looks
 * up the drawing row in the working database and resolves its path against the project folder. It
 * stops if a file already exists at that path or a document with that name is open. Otherwise it
 * asks for a source file, copies it, syncs it, refreshes the layout cache, sets up the active
 * document and rebuilds and redraws its entities.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using CircuitTools.Data;
using CircuitTools.Project;
using jalnenex.projectdb;
using jalnenex.workingdb;
using zalrora.Helpers;
using zalrora.UI;
using zalrora.UI.Events;
using BelveTix.AutocadDrawing.Helpers;
using Microsoft.EntityFrameworkCore;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using jalnenex.Data;

#nullable disable
namespace CircuitTools.Initialization
{
  public partial class Commands
  {
    [CommandMethod("OPENWORKING")]
    public async void OpenWorkingDrawing()
    {
      // The command ends at once if the license check fails or no local project file or project
      // folder is set.
      if (!EnsureLicensed())
        return;
      if (ProjectHelper.LocalProjectFilePath == null || zalrora.Runtime.Project.CurrentProjectFolder == null)
        return;
      Guid? selectedProjectTreeDrawing = ProjectTree.SelectedProjectTreeDrawing;
      // Only an explicitly empty Guid is rejected here; a null selection is left to the lookup
      // below.
      if (selectedProjectTreeDrawing.HasValue && selectedProjectTreeDrawing.GetValueOrDefault() == Guid.Empty)
      {
        WindowHelper.ShowMessageBox(StringLookup.LookupString(735515846), StringLookup.LookupString(735515750));
        return;
      }
      using (WorkingDbModel context = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
      {
        DatabaseTimeoutConfig.SetContextTimeout(context, TimeoutType.Query);
        // Fills the context's local cache of drawing rows before the selected one is looked up.
        context.Drawings.Load<Drawing>();
        Drawing drawing1 = context.Drawings.FirstOrDefault<Drawing>(a => a.DrawingId == ProjectTree.SelectedProjectTreeDrawing);
        if (drawing1 == null)
        {
          WindowHelper.ShowMessageBox(StringLookup.LookupString(735515846), StringLookup.LookupString(735515750));
          return;
        }
        bool alreadyOpen = false;
        string drawingPath = drawing1.Path;
        // A stored relative path such as "Drawings\A.dwg" under project folder "C:\P" becomes
        // "C:\P\Drawings\A.dwg"; GetFullPath also collapses any ".." segments.
        if (!Path.IsPathRooted(drawingPath))
        {
          drawingPath = Path.Combine(zalrora.Runtime.Project.CurrentProjectFolder, drawingPath);
          drawingPath = Path.GetFullPath(drawingPath);
        }
        // The command goes on only when no file exists yet at the target path, since the copy
        // below must create it.
        if (!string.IsNullOrEmpty(drawingPath) && File.Exists(drawingPath))
        {
          WindowHelper.ShowMessageBox(StringLookup.LookupString(735515712), StringLookup.LookupString(735515750));
          return;
        }
        // Names are compared case-insensitively through ToLower; a match is made the active
        // document and the command stops.
        foreach (Document document2 in CoreApplication.DocumentManager)
        {
          if (document2.Name.ToLower() == drawingPath.ToLower())
          {
            CoreApplication.DocumentManager.MdiActiveDocument = document2;
            alreadyOpen = true;
            break;
          }
        }
        if (alreadyOpen)
        {
          WindowHelper.ShowMessageBox(StringLookup.LookupString(735515541), StringLookup.LookupString(735515750));
          return;
        }
        string workingDbFilePath = null;
        if (string.IsNullOrEmpty(workingDbFilePath))
        {
          Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
          openFileDialog.Multiselect = false;
          openFileDialog.Title = StringLookup.LookupString(735516624);
          openFileDialog.ValidateNames = false;
          // Reads a folder setting from AutoCAD's preferences by late-bound property access; it
          // becomes the dialog's start folder only if it is a usable directory.
          object preferences = Autodesk.AutoCAD.ApplicationServices.Application.Preferences;
          object preferenceGroup = preferences.GetType().InvokeMember(StringLookup.LookupString(735516439), BindingFlags.GetProperty, null, preferences, null);
          string filePath = (string) preferenceGroup.GetType().InvokeMember(StringLookup.LookupString(735516429), BindingFlags.GetProperty, null, preferenceGroup, null);
          if (PathValidation.IsUsableDirectory(filePath, false))
            openFileDialog.InitialDirectory = filePath;
          openFileDialog.Filter = StringLookup.LookupString(735516515);
          // A cancelled or closed dialog leaves the path empty, so the command ends without
          // copying.
          if (openFileDialog.ShowDialog().GetValueOrDefault())
            workingDbFilePath = openFileDialog.FileName;
        }
        if (string.IsNullOrEmpty(workingDbFilePath))
          return;
        try
        {
          // With overwrite set to false, the copy throws if the target already exists, and the
          // catch below reports it.
          File.Copy(workingDbFilePath, drawingPath, false);
          bool syncedOpenDocument = false;
          // Each open document whose name matches the new path is synced; if none matches, the
          // file on disk is synced instead.
          if (CoreApplication.DocumentManager.Count > 0)
          {
            foreach (Document current in CoreApplication.DocumentManager)
            {
              if (current.Name.ToLower() == drawingPath.ToLower())
              {
                await ProjectHelper.SyncDocumentAsync(current, false);
                syncedOpenDocument = true;
              }
            }
          }
          if (!syncedOpenDocument)
            await ProjectHelper.SyncDrawingFileAsync(drawingPath, false);
          // Reloads the drawings so Local includes any rows the sync added, then hands all their
          // ids to the layout cache.
          await context.Drawings.LoadAsync<Drawing>();
          LayoutCache.UpdateDrawingIds(context.Drawings.Local.Select<Drawing, Guid>(d => d.DrawingId).ToList<Guid>());
          EmptyState.GetDrawingId(drawingPath);
          if (!string.IsNullOrEmpty(drawingPath) && File.Exists(drawingPath))
            DeviceDataService.AddFireCADArchivReferenceToCurrentProsa(drawingPath);
          // Setup and rebuild act on the active document and the current tree selection, not on
          // the copied path itself.
          await ProjectDocumentHandler.SetupProjectDocumentAsync(CoreApplication.DocumentManager.MdiActiveDocument);
          selectedProjectTreeDrawing = ProjectTree.SelectedProjectTreeDrawing;
          // Returning here also skips the control update event at the end.
          if (!selectedProjectTreeDrawing.HasValue)
          {
            Serilog.Log.Warning(StringLookup.LookupString(735516508));
            return;
          }
          // Labels, wire paths and segment layer colors are refreshed, in that order, only when
          // the rebuild reports success.
          if (RebuildDrawingEntities(ProjectTree.SelectedProjectTreeDrawing.Value))
          {
            this.atrefresh_labels_full();
            this.atreroute_wirepaths();
            this.atupdate_segment_layer_colors();
          }
          else
            Serilog.Log.Warning(StringLookup.LookupString(735516387));
          ZoomHelper.ZoomExtents();
        }
        catch (System.Exception ex)
        {
          // Any failure after the copy, including during sync, is shown as a message, and the
          // copied file is left in place.
          WindowHelper.ShowMessageBox(ex.Message, StringLookup.LookupString(735515750));
          return;
        }
        // Reached only when no earlier step returned.
        EventsHelper.RaiseControlUpdateRequiredEvent();
      }
    }
  }
}
