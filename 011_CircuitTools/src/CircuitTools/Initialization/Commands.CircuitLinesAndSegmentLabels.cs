/*
 * AutoCAD commands for editing circuit pairs, segment labels and circuit-line routing, each behind
 * the same guard of a licence check and an open local project before it touches the drawing or the
 * working database. The pair-removal command reads the current circuit's virtual segment-pair rows
 * into memory, matches them to the picked entities, deletes them and then refreshes map features
 * and labels. The label commands pass the keys of the selected segment entities to EntityIndex.
 * The routing commands flip or read project settings and hand selected keys to SyncCache. The
 * full-drawing reroute also builds a layout graph, applies its coordinates and refreshes labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Microsoft.EntityFrameworkCore;
using jalnenex.workingdb;
using jalnenex.projectdb;
using jalnenex.Dialogs;
using CircuitTools.Graphing;
using CircuitTools.Data;
using CircuitTools.Logging;
using zalrora.Helpers;
using zalrora.Runtime;
using zalrora.Settings;
using zalrora.UI;
using jalnenex.Data;
using Circuit = jalnenex.workingdb.Circuit;

#nullable disable

#pragma warning disable CA1416, CA1001
namespace CircuitTools.Initialization;

public partial class Commands
  {
    [CommandMethod("atremove_circuit_pair", CommandFlags.Session | CommandFlags.Redraw | CommandFlags.UsePickSet)]
    [LogCommand]
    public void atremove_circuit_pair()
    {
      Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("atremove_circuit_pair has been invoked.");
      // Stops before any selection when no circuit is current, because every match below filters
      // on StaticRuntimeVars.CurrentCircuitId.
      if (!EnsureLicensed() || CircuitTools.Project.ProjectHelper.LocalProjectFilePath == null || StaticRuntimeVars.CurrentCircuitId == Guid.Empty)
        return;
      // A short-lived context used only to confirm the current circuit still exists in the working
      // database; it is disposed before the user is asked to select anything.
      using (WorkingDbModel context = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
      {
        DatabaseTimeoutConfig.SetContextTimeout(context, TimeoutType.Command);
        if (!context.Circuits.Any<Circuit>(c => c.CircuitId == StaticRuntimeVars.CurrentCircuitId))
          return;
      }
      Dictionary<string, ObjectId> entities;
      // Fills the dictionary of entity key to ObjectId for the picked entities that carry circuit
      // data; an empty result shows a warning and nothing is changed.
      ProjectScopes.SelectACADEntitiesWithCircuitData(false, out entities, null, true, false, false);
      if (!entities.Any<KeyValuePair<string, ObjectId>>())
        WindowHelper.ShowMessageBox("No entities selected", "Invalid Selection", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK);
      else
      {
        using (WorkingDbModel workingDbModel = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
        {
          DatabaseTimeoutConfig.SetContextTimeout(workingDbModel, TimeoutType.Command);
          // Both queries load into the context's Local cache, so the per-key lookups in the loop
          // run in memory and not as one database query per selected entity.
          workingDbModel.SegmentTables.Where<SegmentTable>(st => st.DrawingId == LayoutCache.CurrentId).Load<SegmentTable>();
          workingDbModel.PreviousSegmentsTables.Where<PreviousSegmentsTable>(pst => pst.CircuitId == StaticRuntimeVars.CurrentCircuitId && pst.IsVirtual == true).Load<PreviousSegmentsTable>();
          List<PreviousSegmentsTable> previousSegmentsTableList = new List<PreviousSegmentsTable>();
          foreach (string key1 in entities.Keys)
          {
            // Keys with no segment row in the current drawing are skipped without a message.
            SegmentTable key = workingDbModel.SegmentTables.Local.FirstOrDefault<SegmentTable>(st => st.Key == key1);
            if (key != null)
            {
              // A pair row matches only when it is virtual, belongs to the current circuit and has
              // the same start and end keys as the segment, so each selected segment removes at
              // most one row.
              PreviousSegmentsTable segmentsTable = workingDbModel.PreviousSegmentsTables.Local.FirstOrDefault<PreviousSegmentsTable>(pst =>
                pst.CircuitId == StaticRuntimeVars.CurrentCircuitId && pst.IsVirtual == true && pst.StartKey == key.Key && pst.EndKey == key.EndKey);
              if (segmentsTable != null)
                previousSegmentsTableList.Add(segmentsTable);
            }
          }
          workingDbModel.PreviousSegmentsTables.RemoveRange((IEnumerable<PreviousSegmentsTable>) previousSegmentsTableList);
          // Saving and the model refresh run only when at least one row was marked for removal, so
          // a selection with no virtual pairs leaves the drawing untouched.
          if (workingDbModel.ChangeTracker.HasChanges())
          {
            workingDbModel.SaveChanges();
            using (JalnenexProgressDialog aux = new JalnenexProgressDialog())
            {
              aux.Show();
              // The dialog tracks a single step, the refresh call; if the user cancels before it,
              // the rows are still deleted but the features and labels are not resynced.
              aux.Maximum = 1;
              if (!aux.HasUserCancelled)
              {
                aux.Line1 = "Syncing model";
                LayoutCache.RefreshMapFeaturesAndLabelsInTheDocumentBasedOnCircuitPairs(false, null, false, aux, null);
                ++aux.Value;
              }
            }
          }
        }
        if (!entities.Any<KeyValuePair<string, ObjectId>>())
          return;
        // Puts the picked entities back as the implied selection so the user keeps the same pick
        // set after the command ends.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager?.MdiActiveDocument?.Editor?.SetImpliedSelection(entities.Values.ToArray<ObjectId>());
      }
    }

    [CommandMethod("atoverride_segment_label", CommandFlags.Session | CommandFlags.Redraw | CommandFlags.UsePickSet)]
    [LogCommand]
    public void atoverride_segment_label()
    {
      if (!EnsureLicensed() || CircuitTools.Project.ProjectHelper.LocalProjectFilePath == null)
        return;
      Document mdiActiveDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
      if (mdiActiveDocument == null)
        return;
      // Runs only when the current layout id is one of the known drawing ids, so label overrides
      // are never applied to a drawing outside the project.
      if (!LayoutCache.GetDrawingIds().Any<Guid>(id => id == LayoutCache.CurrentId))
        return;
      Dictionary<string, ObjectId> selectedEntities;
      // The pattern match needs both an OK prompt status and at least one entity; a cancelled
      // prompt or an empty pick returns without changes.
      if (ProjectScopes.SelectACADEntitiesWithCircuitData(false, out selectedEntities, "Select entities to override labels", true, false, false) is not {Status: PromptStatus.OK} || !selectedEntities.Any<KeyValuePair<string, ObjectId>>())
        return;
      EntityIndex.OverrideSegmentLabelForEntitiesWithKeys(mdiActiveDocument, selectedEntities.Keys.ToList<string>());
      mdiActiveDocument.Editor.SetImpliedSelection(selectedEntities.Values.ToArray<ObjectId>());
    }

    [CommandMethod("atclear_segment_label_overrides", CommandFlags.Session | CommandFlags.Redraw | CommandFlags.UsePickSet)]
    [LogCommand]
    public void atclear_segment_label_overrides()
    {
      if (!EnsureLicensed() || CircuitTools.Project.ProjectHelper.LocalProjectFilePath == null)
        return;
      Document mdiActiveDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
      if (mdiActiveDocument == null)
        return;
      if (!LayoutCache.GetDrawingIds().Any<Guid>(id => id == LayoutCache.CurrentId))
        return;
      // The selection may return null, in which case null rather than an empty key list is passed
      // on to the clear call.
      Dictionary<string, ObjectId> dictionary = EntityIndex.SelectSegmentEntities(mdiActiveDocument);
      EntityIndex.ClearSegmentLabelOverridesForEntitiesWithKeys(mdiActiveDocument, dictionary?.Keys.ToList<string>());
    }

    [CommandMethod("atconvert_circuit_pairs", CommandFlags.Session | CommandFlags.Redraw | CommandFlags.UsePickSet)]
    [LogCommand]
    public void atconvert_circuit_pairs()
    {
      if (!EnsureLicensed() || CircuitTools.Project.ProjectHelper.LocalProjectFilePath == null)
        return;
      Document mdiActiveDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
      if (mdiActiveDocument == null)
        return;
      if (!LayoutCache.GetDrawingIds().Any<Guid>(id => id == LayoutCache.CurrentId))
        return;
      // Follows the same path as clearing overrides, but converts the circuit pairs of the
      // selected segment entities instead.
      Dictionary<string, ObjectId> dictionary = EntityIndex.SelectSegmentEntities(mdiActiveDocument);
      EntityIndex.ConvertCircuitPairsForEntitiesWithKeys(mdiActiveDocument, dictionary?.Keys.ToList<string>());
    }

    [CommandMethod("atcircuit_lines_toggle")]
    [LogCommand]
    public void atcircuit_lines_toggle()
    {
      // Alias command that runs the wirepath toggle unchanged.
      this.atauto_draw_wirepaths_toggle();
    }

    [CommandMethod("atauto_draw_wirepaths_toggle")]
    [LogCommand]
    public void atauto_draw_wirepaths_toggle()
    {
      if (!EnsureLicensed() || CircuitTools.Project.ProjectHelper.LocalProjectFilePath == null)
        return;
      Editor editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
      ProjectSettings currentProjectSettings = SettingsHelper.CurrentProjectSettings;
      // Router and keep-in-sync are always set to the same new value, so turning the router off
      // also stops automatic syncing.
      bool routerOn = !currentProjectSettings.CircuitLinesRouter;
      currentProjectSettings.CircuitLinesRouter = routerOn;
      currentProjectSettings.CircuitLinesKeepInSync = routerOn;
      string error;
      // A failed save is only reported; the command still routes and notifies the palette with the
      // new values.
      if (!SettingsHelper.TrySaveProjectSettings(currentProjectSettings, out error))
        editor.WriteMessage("Failed to save project settings: " + error);
      // Lines are routed right away only when the router is switched on; switching it off leaves
      // existing lines in place.
      if (routerOn)
        SyncCache.RouteCircuitLines();
      ProjectCircuitsPalette.CircuitLinesSettingChanged();
      editor.WriteMessage(routerOn ? "Boundary router ON (layers: " + currentProjectSettings.CircuitLinesBoundaryLayers + "). Use LAYISO on consumer circuit lines if they overlap the IZ|LZ arrow layers." : "Boundary router OFF.");
    }

    [CommandMethod("atreroute_circuit_lines", CommandFlags.UsePickSet)]
    [LogCommand]
    public void atreroute_circuit_lines()
    {
      // Alias command that runs the automatic wirepath reroute unchanged.
      this.atreroute_auto_wirepaths();
    }

    [CommandMethod("atreroute_auto_wirepaths", CommandFlags.UsePickSet)]
    [LogCommand]
    public void atreroute_auto_wirepaths()
    {
        if (!EnsureLicensed() || CircuitTools.Project.ProjectHelper.LocalProjectFilePath == null)
        {
            return;
        }
        Document mdiActiveDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Editor editor = mdiActiveDocument.Editor;
        // Refuses to route while the router setting is off, pointing the user to the toggle
        // command.
        if (!SettingsHelper.CurrentProjectSettings.CircuitLinesRouter)
        {
            editor.WriteMessage("\r\nCircuit lines routing is off — enable <<Circuit Lines Router (boundary LZ·IZ)>> with ATCIRCUIT_LINES_TOGGLE first.");
            return;
        }
        Dictionary<string, ObjectId> activeEntityKeys;
        if (ProjectScopes.SelectACADEntitiesWithCircuitData(false, out activeEntityKeys, StringLookup.LookupString(735368660), false, false, true).Status != PromptStatus.OK || activeEntityKeys.Count == 0)
        {
            return;
        }
        bool isEnabled = false;
        // The callback is handed integers during routing; isEnabled becomes true once any of them
        // is above 5, and it only chooses which closing text is shown.
        var (rounds, summaryEdges, summarySkipped, squaringRounds, squaringError) = SyncCache.RouteCircuitWires(mdiActiveDocument, activeEntityKeys.Keys.ToList<string>(), (int i) => isEnabled |= i > 5);
        // A message is written when some rounds ran, or when neither routing nor squaring ran;
        // with zero rounds and at least one squaring round the command finishes silently.
        if (rounds != 0 || squaringRounds <= 0)
        {
            Editor obj = editor;
            string text;
            if (rounds != 0)
            {
                string tail = isEnabled ? StringLookup.LookupString(735368341) : StringLookup.LookupString(735368530);
                // Joins the round count, edge count and skipped count between looked-up text
                // pieces, for example 3 rounds, 12 edges and 2 skipped.
                text = StringLookup.LookupString(735368466) + rounds + StringLookup.LookupString(735368545) + summaryEdges + StringLookup.LookupString(735368565) + summarySkipped + tail;
            }
            else
            {
                text = StringLookup.LookupString(735368242);
            }
            obj.WriteMessage(text);
            // A squaring error is printed on its own line after the summary, and only when the
            // summary itself was written.
            if (squaringError != null)
            {
                editor.WriteMessage("\r\n" + squaringError);
            }
        }
    }

    [CommandMethod("atcircuitlines_sync", CommandFlags.NoHistory)]
    public void atcircuitlines_sync()
    {
      // Runs the sync straight away, without the licence and project checks the other commands
      // make.
      SyncCache.SyncAutoCircuitLines();
    }

    [CommandMethod("atreroute_wirepaths", CommandFlags.Session | CommandFlags.UsePickSet)]
    [LogCommand]
    public void atreroute_wirepaths()
    {
      if (!EnsureLicensed() || CircuitTools.Project.ProjectHelper.LocalProjectFilePath == null)
        return;
      // Spline edge layout is switched off for the duration of the layout and restored afterwards
      // on both the success and the failure branch.
      int previousSplineSetting = SettingsHelper.CurrentProjectSettings.EdgeLayoutSpline;
      SettingsHelper.CurrentProjectSettings.EdgeLayoutSpline = 0;
      // Takes every model-space entity with circuit data, not the user's selection, so the whole
      // drawing is laid out again.
      Dictionary<string, ObjectId> entities = ProjectScopes.SelectAllModelSpaceEntitiesWithCircuitData(default(Guid), false);
      zaldaNia.Layout.Graph.LayoutGraph graph = new zaldaNia.Layout.Graph.LayoutGraph();
      GraphDataProviderHelper dataProviderHelper = new GraphDataProviderHelper(ref graph);
      Dictionary<NodeKey, zaldaNia.Layout.Graph.Node> nodes;
      Dictionary<EdgeKey, zaldaNia.Layout.Graph.Edge> edges;
      ProjectCacheLookups.BuildModelSpaceGraphAndGraphDataProvider(entities, out nodes, out edges, ref graph, ref dataProviderHelper, true, false);
      // The segment-label and circuit-pair providers read the edges built just above, so they must
      // be set up after the graph and before the layout runs.
      SelectionHelpers.SetupSegmentLabelsDataProvider(edges, dataProviderHelper);
      CircuitLayout.SetupCircuitPairsDataProvider(edges, dataProviderHelper);
      // Coordinates are written back and labels fully refreshed only when the layout reports
      // success.
      if (GraphLayoutHelper.PerformGraphLayout(ref graph, ref dataProviderHelper, nodes, new CancellationToken(), null, edges))
      {
        LayoutBuilder.ReadGraphMapCoordinatesAndUpdateAutoCADGraphModelSpace(graph, nodes, edges, false, true, false, true);
        // The spline setting is restored before the label refresh so that the refresh runs with
        // the user's original value.
        SettingsHelper.CurrentProjectSettings.EdgeLayoutSpline = previousSplineSetting;
        this.atrefresh_labels_full();
      }
      else
        SettingsHelper.CurrentProjectSettings.EdgeLayoutSpline = previousSplineSetting;
    }

    [CommandMethod("atset_elevations", CommandFlags.UsePickSet)]
    [LogCommand]
    public void atset_elevations()
    {
      if (!EnsureLicensed() || CircuitTools.Project.ProjectHelper.LocalProjectFilePath == null)
        return;
      // Opens the elevation dialog once the licence and project checks pass; the command makes no
      // selection of its own.
      DeviceDataService.ShowSetElevationDialog();
    }
  }
