/*
 * Registers three AutoCAD commands that turn project circuit data into drawn wire routes. Each
 * command checks EnsureLicensed and the local project path, collects circuit entities or
 * polylines, and converts them into a LayoutGraph with node and edge spatial indexes. It then runs
 * GraphLayoutHelper.DoLayout and hands the result to LayoutBuilder.DrawCircuitRoutes. The graph,
 * the helper built over it by reference and the two indexes come from one build call and travel
 * together through the layout and drawing steps. Prompts change project settings in
 * SettingsHelper.CurrentProjectSettings, or the code overrides them for a while around layout.
 * Where a working database is needed, it is opened per use with its timeout set to None.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using SytaRa.Logging;
using Microsoft.EntityFrameworkCore;
using CircuitTools.Data;
using jalnenex.Dialogs;
using CircuitTools.Graphing;
using CircuitTools.Project;
using jalnenex.projectdb;
using jalnenex.workingdb;
using zalrora.Helpers;
using zalrora.Runtime;
using zalrora.Settings;
using zaldaNia.Layout.Graph;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using jalnenex.Data;

namespace CircuitTools.Initialization
{
    public partial class Commands
    {
        #region multiple circuit wire path process

        /// <summary>
        /// Lays out the collected polylines again with the spline setting forced to 0, redraws
        /// them, then selects the collected polylines again.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("atreroute_polylines", Autodesk.AutoCAD.Runtime.CommandFlags.UsePickSet | Autodesk.AutoCAD.Runtime.CommandFlags.Redraw | Autodesk.AutoCAD.Runtime.CommandFlags.Session)]
        [CircuitTools.Logging.LogCommand]
        public void atreroute_polylines()
        {
            if (EnsureLicensed())
            {
                // Without a local project file this command ends silently, while the other two
                // commands show an alert for the same case.
                if (ProjectHelper.LocalProjectFilePath == null) return;

                var polylineIds = new Dictionary<string, ObjectId>();
                // Fills polylineIds with the polylines to reroute; its ObjectId values are reused
                // at the end to set the pickfirst selection.
                ProjectScopes.CollectPolylines(false, out polylineIds, null, true, false, false);

                // The spline setting is saved and forced to 0 for this layout. Both the
                // failed-layout return and the normal end restore previousSpline, so any new early
                // return added between them must restore it as well.
                int previousSpline = SettingsHelper.CurrentProjectSettings.EdgeLayoutSpline;
                SettingsHelper.CurrentProjectSettings.EdgeLayoutSpline = 0;

                // Work with the layout graph data
                LayoutGraph circuitGraph = new LayoutGraph();
                // The helper is constructed over circuitGraph by reference, and the same graph and
                // helper are then passed by ref into the build and layout calls so they stay
                // paired.
                var layoutHelper = new GraphDataProviderHelper(ref circuitGraph);
                // Builds graph nodes and edges from the polylines and outputs dictionaries keyed
                // by NodeKey and EdgeKey. The edge dictionary feeds the reroute preparation and
                // settings, and both dictionaries feed layout and drawing.
                ProjectCacheLookups.CircuitsToLayoutGraphWithSpatialIndex(polylineIds, out Dictionary<NodeKey, Node> nodeSpatialIndex, out Dictionary<EdgeKey, Edge> edgeSpatialIndex, ref circuitGraph, ref layoutHelper, true, false);
                // Reroute preparation runs before the reroute settings are applied; both work on
                // the edge index and both come before DoLayout, which receives that same index.
                SelectionHelpers.PrepareReroute(edgeSpatialIndex, layoutHelper);
                CircuitLayout.ApplyRerouteSettings(edgeSpatialIndex, layoutHelper);

                // A default CancellationToken can never be cancelled, so layout runs until it
                // finishes on its own; a false result stops the command before anything is drawn.
                if (!GraphLayoutHelper.DoLayout(ref circuitGraph, ref layoutHelper, nodeSpatialIndex, default(CancellationToken), null, edgeSpatialIndex))
                {
                    SettingsHelper.CurrentProjectSettings.EdgeLayoutSpline = previousSpline;
                    return;
                }

                // The second boolean is true here, while both other commands pass false in that
                // position.
                LayoutBuilder.DrawCircuitRoutes(circuitGraph, nodeSpatialIndex, edgeSpatialIndex, false, true, false, true);
                SettingsHelper.CurrentProjectSettings.EdgeLayoutSpline = previousSpline;

                // Sets the pickfirst selection to the collected polyline ids. The null-conditional
                // chain skips this when there is no document manager, active document or editor.
                if (polylineIds.Any())
                {
                    Application.DocumentManager?.MdiActiveDocument?.Editor?.SetImpliedSelection(polylineIds.Values.ToArray());
                }
            }
        }

        /// <summary>
        /// Lets the user adjust layout settings through keyword prompts and, on one keyword, first
        /// erases the current circuit's drawn entities. It then validates cached entities, lays out
        /// and draws routes from GetCircuitEntities, and offers to run atupdate_all_circuit_paths.
        /// Exceptions reaching the outer handler are logged and shown in an alert rather than
        /// propagated.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("atauto_draw_circuit_wirepath", Autodesk.AutoCAD.Runtime.CommandFlags.Modal | Autodesk.AutoCAD.Runtime.CommandFlags.UsePickSet | Autodesk.AutoCAD.Runtime.CommandFlags.Session)]
        [CircuitTools.Logging.LogCommand]
        public void atauto_draw_circuit_wirepath()
        {
            if (EnsureLicensed())
            {
                if (ProjectHelper.LocalProjectFilePath == null)
                {
                    Application.ShowAlertDialog(StringLookup.LookupString(735366443));
                    return;
                }
                try
                {
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc == null) return;

                    Autodesk.AutoCAD.DatabaseServices.Database db = doc.Database;
                    Editor ed = doc.Editor;

                    // The current circuit id is read once here, before any prompt, and the erase
                    // branch below works with this value.
                    Guid chosenCircuitId = StaticRuntimeVars.CurrentCircuitId;
                    // Stays null unless the erase branch runs. EnsureSettings receives it, so it
                    // is null for a plain redraw.
                    HashSet<Guid> chosenModelIds = null;
                    // Declared outside the loop because the keyword that ended the loop is
                    // inspected again after it.
                    PromptResult kwResult;

                    //* ask user if wants to reroute Paths improve Electric closed-loop circuits
                    while (true)
                    {
                        // Each pass builds a new keyword prompt, so the loop can ask again after a
                        // setting has been edited.
                        var kwOptions = new Autodesk.AutoCAD.EditorInput.PromptKeywordOptions($"{StringLookup.LookupString(735366418)}");
                        kwOptions.Keywords.Add($"{StringLookup.LookupString(735366313)}");
                        kwOptions.Keywords.Add($"{StringLookup.LookupString(735366308)}");
                        kwOptions.Keywords.Add($"{StringLookup.LookupString(735366320)}");
                        kwOptions.Keywords.Add($"{StringLookup.LookupString(735366303)}");
                        kwOptions.AppendKeywordsToMessage = true;

                        kwResult = ed.GetKeywords(kwOptions);
                        // Cancel or any other non-OK status ends the whole command, and settings
                        // changed in earlier passes stay changed.
                        if (kwResult.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;

                        // Three responses each open an integer prompt for one project setting and
                        // then loop back to the keyword prompt. Any other response leaves the
                        // loop, with kwResult still holding it.
                        if (string.Equals(kwResult.StringResult, StringLookup.LookupString(735366373), StringComparison.OrdinalIgnoreCase))
                        {
                            var intOptions1 = new Autodesk.AutoCAD.EditorInput.PromptIntegerOptions(StringLookup.LookupString(735366387));
                            intOptions1.AppendKeywordsToMessage = true;
                            intOptions1.AllowArbitraryInput = false;
                            intOptions1.AllowNegative = false;
                            intOptions1.AllowNone = true;
                            intOptions1.AllowZero = true;
                            // The current setting value is offered as the default, and the limits
                            // restrict accepted input to 0 through 1800.
                            intOptions1.DefaultValue = SettingsHelper.CurrentProjectSettings.EdgeLayoutMaximumDuration;
                            intOptions1.UseDefaultValue = true;
                            intOptions1.LowerLimit = 0;
                            intOptions1.UpperLimit = 1800;

                            var intResult1 = ed.GetInteger(intOptions1);

                            // Only an OK result writes the setting; any other status leaves it
                            // unchanged and the loop asks for a keyword again.
                            if (intResult1.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
                            {
                                SettingsHelper.CurrentProjectSettings.EdgeLayoutMaximumDuration = intResult1.Value;
                            }
                        }
                        else if (string.Equals(kwResult.StringResult, StringLookup.LookupString(735366268), StringComparison.OrdinalIgnoreCase))
                        {
                            var intOptions2 = new Autodesk.AutoCAD.EditorInput.PromptIntegerOptions(StringLookup.LookupString(735366222));
                            intOptions2.AppendKeywordsToMessage = true;
                            intOptions2.AllowArbitraryInput = false;
                            intOptions2.AllowNegative = false;
                            intOptions2.AllowNone = true;
                            intOptions2.AllowZero = true;
                            intOptions2.DefaultValue = SettingsHelper.CurrentProjectSettings.EdgeLayoutReroutePaths;
                            intOptions2.UseDefaultValue = true;
                            intOptions2.LowerLimit = 0;
                            // Accepted values are limited to 0 or 1.
                            intOptions2.UpperLimit = 1;

                            var intResult2 = ed.GetInteger(intOptions2);

                            if (intResult2.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
                            {
                                SettingsHelper.CurrentProjectSettings.EdgeLayoutReroutePaths = intResult2.Value;
                            }
                        }
                        else if (string.Equals(kwResult.StringResult, StringLookup.LookupString(735572604), StringComparison.OrdinalIgnoreCase))
                        {
                            var intOptions2 = new Autodesk.AutoCAD.EditorInput.PromptIntegerOptions(StringLookup.LookupString(735367093));
                            intOptions2.AppendKeywordsToMessage = true;
                            intOptions2.AllowArbitraryInput = false;
                            intOptions2.AllowNegative = false;
                            intOptions2.AllowNone = true;
                            intOptions2.AllowZero = true;
                            // Same 0 to 1 prompt, here for the spline setting that
                            // atreroute_polylines temporarily forces to 0.
                            intOptions2.DefaultValue = SettingsHelper.CurrentProjectSettings.EdgeLayoutSpline;
                            intOptions2.UseDefaultValue = true;
                            intOptions2.LowerLimit = 0;
                            intOptions2.UpperLimit = 1;

                            var intResult2 = ed.GetInteger(intOptions2);

                            if (intResult2.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
                            {
                                SettingsHelper.CurrentProjectSettings.EdgeLayoutSpline = intResult2.Value;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }

                    // The current circuit's existing drawn entities are erased before redrawing
                    // only when the loop ended on the first keyword added to the prompt. Other
                    // exiting keywords skip straight to validation.
                    if (string.Equals(kwResult.StringResult, StringLookup.LookupString(735366313), StringComparison.OrdinalIgnoreCase))
                    {
                        // The context lives until the end of this branch because
                        // RemoveCircuitDrawingMarkers uses it after the transaction has closed.
                        using var workingDb = new WorkingDbModel(jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName));
                        DatabaseTimeoutConfig.SetContextTimeout(workingDb, TimeoutType.None);

                        // When no cached circuit id passes the selection predicate, the whole
                        // command ends here, not just the erase step.
                        if (!LayoutCache.GetCircuitIds().Any(DelegateCache.Instance.IsSelectedCircuit)) return;

                        var modelIds = EntityIndex.GetCircuitModelIds(chosenCircuitId);
                        // A null model id set also ends the command; otherwise the set is kept for
                        // EnsureSettings.
                        if (modelIds == null) return;
                        chosenModelIds = modelIds;

                        // Returns the entities to erase and the model ids whose markers are
                        // removed afterwards; the third element is discarded.
                        var (circuitEntities, erasedModelIds, _) = SelectionHelpers.GetCircuitEntitiesToErase(chosenCircuitId, modelIds);

                        //also erase the active circuit if its in the DWG still
                        using (doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            // The document lock is required because the Session flag runs this
                            // command in application context. Each entity is opened for write even
                            // if it is already erased or on a locked layer.
                            try
                            {
                                foreach (ObjectId entityId in circuitEntities.Values)
                                {
                                    // A failure on one entity is swallowed, so one bad id does not
                                    // stop the rest from being erased.
                                    try
                                    {
                                        var dbObject = tr.GetObject(entityId, OpenMode.ForWrite, true, true);
                                        // Already-erased objects open only because openErased is
                                        // true; erasing them again is skipped.
                                        if (!dbObject.IsErased)
                                        {
                                            dbObject.Erase(true);
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                // Commit makes all successful erasures permanent together, and an
                                // exception outside the per-entity handler aborts them all.
                                tr.Commit();
                            }
                            catch (Exception)
                            {
                                tr.Abort();
                            }
                        }

                        // Runs after the transaction whether or not it committed, using the model
                        // ids reported for erasure.
                        SelectionHelpers.RemoveCircuitDrawingMarkers(workingDb, chosenCircuitId, erasedModelIds);
                    }

                    // The tracker records memory use at labelled checkpoints after each major
                    // phase below.
                    using (var memoryTracker = new MemoryTracker(StringLookup.LookupString(735367068), true))
                    {
                        using (var progress = new JalnenexProgressDialog())
                        {
                            progress.Show();
                            // There are two steps, loading validation tables and validating
                            // entities, and each adds one to Value, so the bar reaches Maximum
                            // exactly when validation ends.
                            progress.Maximum = 2;
                            progress.Line1 = StringLookup.LookupString(735548761);
                            List<EntityValidationTable> validationTables = LayoutCache.LoadValidationTables(progress);
                            progress.Value += 1;
                            memoryTracker.CheckMemoryUsage(StringLookup.LookupString(735367167));
                            progress.Line1 = StringLookup.LookupString(735548580);
                            LayoutCache.ValidateEntities(validationTables, progress, false);
                            progress.Value += 1;
                            memoryTracker.CheckMemoryUsage(StringLookup.LookupString(735367128));
                        }

                        // Passes an empty Guid instead of a circuit id, unlike
                        // atauto_draw_active_wirepath, which passes the current circuit. A null or
                        // empty result aborts with an alert.
                        var circuitEntitiesSpatialIndex = ProjectScopes.GetCircuitEntities(default(Guid), false);
                        memoryTracker.CheckMemoryUsage(StringLookup.LookupString(735366970));
                        if (circuitEntitiesSpatialIndex == null || circuitEntitiesSpatialIndex.Count == 0)
                        {
                            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog(StringLookup.LookupString(735366919));
                            return;
                        }

                        // 1 Build layout graph
                        zaldaNia.Layout.Graph.LayoutGraph circuitGraph = new zaldaNia.Layout.Graph.LayoutGraph();
                        var layoutHelper = new GraphDataProviderHelper(ref circuitGraph);
                        memoryTracker.CheckMemoryUsage(StringLookup.LookupString(735366987));
                        // Same build call as the other commands, with both trailing flags true as
                        // in the active-wirepath command and unlike the reroute command.
                        ProjectCacheLookups.CircuitsToLayoutGraphWithSpatialIndex(circuitEntitiesSpatialIndex, out Dictionary<NodeKey, Node> nodeSpatialIndex, out Dictionary<EdgeKey, Edge> edgeSpatialIndex, ref circuitGraph, ref layoutHelper, true, true);
                        memoryTracker.CheckMemoryUsage(StringLookup.LookupString(735366995));
                        // Groups are built with an empty circuit id here, while the
                        // active-wirepath command passes its circuit id in that position.
                        ProjectCacheLookups.BuildCircuitGroups(nodeSpatialIndex, edgeSpatialIndex, ref circuitGraph, false, false, ref layoutHelper, default(Guid), null);
                        memoryTracker.CheckMemoryUsage(StringLookup.LookupString(735366833));

                        // A false return ends the command before any layout or drawing.
                        if (!CircuitLayout.EnsureSettings(circuitGraph, layoutHelper, nodeSpatialIndex, edgeSpatialIndex, chosenModelIds)) return;

                        //4. layout circuit
                        if (!GraphLayoutHelper.DoLayout(ref circuitGraph, ref layoutHelper, nodeSpatialIndex, default(CancellationToken), null, edgeSpatialIndex)) return;
                        memoryTracker.CheckMemoryUsage(StringLookup.LookupString(735366815));

                        //5. Draw circuit
                        LayoutBuilder.DrawCircuitRoutes(circuitGraph, nodeSpatialIndex, edgeSpatialIndex, false, false, false, true);
                        memoryTracker.CheckMemoryUsage(StringLookup.LookupString(735366904));

                        // A Yes answer runs atupdate_all_circuit_paths within this same command
                        // call, still inside the memory tracker's scope.
                        if (WindowHelper.ShowMessageBox(StringLookup.LookupString(735366874), StringLookup.LookupString(735532931), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            atupdate_all_circuit_paths();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions not handled above end up here, are logged and have their message
                    // shown, and the command ends.
                    ErrorLogger.LogException(ex, string.Empty, StringLookup.LookupString(735366750), StringLookup.LookupString(735515967), 12328);

                    Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog($"{StringLookup.LookupString(735367603)}{ex.Message}");
                    return;
                }
            }
        }

        /// <summary>
        /// Draws the route of the current circuit only. When MarkCircuitById returns any circuit,
        /// it deletes that circuit's visible overlays and stops instead. After drawing, a text
        /// built from the circuit's CircuitLabel is applied to label edges.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("atauto_draw_active_wirepath", Autodesk.AutoCAD.Runtime.CommandFlags.Modal | Autodesk.AutoCAD.Runtime.CommandFlags.UsePickSet | Autodesk.AutoCAD.Runtime.CommandFlags.Session)]
        [CircuitTools.Logging.LogCommand]
        public void atauto_draw_active_wirepath()
        {
            if (EnsureLicensed())
            {
                if (ProjectHelper.LocalProjectFilePath == null)
                {
                    Application.ShowAlertDialog(StringLookup.LookupString(735366443));
                    return;
                }
                // Guid.Empty means there is no current circuit, and the alert ends the command
                // before any database work.
                if (StaticRuntimeVars.CurrentCircuitId == Guid.Empty)
                {
                    Application.ShowAlertDialog(StringLookup.LookupString(735367572));
                    return;
                }

                try
                {
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc == null) return;

                    using (var workingDb = new WorkingDbModel(jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
                    {
                        DatabaseTimeoutConfig.SetContextTimeout(workingDb, TimeoutType.None);

                        // A non-empty result diverts the command to deleting the visible overlays
                        // of that circuit and returning without drawing; drawing proceeds only
                        // when nothing is returned.
                        var circuits = SelectionHelpers.MarkCircuitById(workingDb, new[] { StaticRuntimeVars.CurrentCircuitId });
                        if (circuits.Count > 0)
                        {
                            SelectionHelpers.DeleteVisibleCircuitOverlaysViaDrawingsStatusDb(workingDb, new[] { StaticRuntimeVars.CurrentCircuitId });
                            return;
                        }
                    }

                    // Collects only the current circuit's entities; an empty result ends the
                    // command with an alert.
                    var circuitSummary = ProjectScopes.GetCircuitEntities(StaticRuntimeVars.CurrentCircuitId, false);
                    if (circuitSummary == null || circuitSummary.Count == 0)
                    {
                        Application.ShowAlertDialog(StringLookup.LookupString(735367467));
                        return;
                    }
                    // Work with the layout graph data
                    zaldaNia.Layout.Graph.LayoutGraph circuitGraph = new zaldaNia.Layout.Graph.LayoutGraph();
                    var layoutHelper = new GraphDataProviderHelper(ref circuitGraph);
                    ProjectCacheLookups.CircuitsToLayoutGraphWithSpatialIndex(circuitSummary, out Dictionary<NodeKey, Node> nodeSpatialIndex, out Dictionary<EdgeKey, Edge> edgeSpatialIndex, ref circuitGraph, ref layoutHelper, true, true);
                    // An empty node index after the build leaves nothing to lay out, so the
                    // command alerts and stops.
                    if (nodeSpatialIndex == null || nodeSpatialIndex.Count == 0)
                    {
                        Application.ShowAlertDialog(StringLookup.LookupString(735367447));
                        return;
                    }
                    // Groups are built for the current circuit id, and EnsureSettings gets null
                    // model ids because this command erases nothing first.
                    ProjectCacheLookups.BuildCircuitGroups(nodeSpatialIndex, edgeSpatialIndex, ref circuitGraph, false, false, ref layoutHelper, StaticRuntimeVars.CurrentCircuitId, null);
                    if (!CircuitLayout.EnsureSettings(circuitGraph, layoutHelper, nodeSpatialIndex, edgeSpatialIndex, null)) return;

                    // Remains null when the circuit is missing or has no label, which later skips
                    // the labelling step.
                    string metadata = null;

                    // A second short-lived context, separate from the one above that is already
                    // disposed, is used for the label query and closed before layout starts.
                    using (var workingDbEx01 = new WorkingDbModel(jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
                    {
                        DatabaseTimeoutConfig.SetContextTimeout(workingDbEx01, TimeoutType.None);

                        // Include loads Cable together with the circuit so its label is available
                        // without another query; FirstOrDefault yields null when the id is absent.
                        var circuit = workingDbEx01.Circuits
                            .Include(a => a.Cable)
                            .FirstOrDefault(x => x.CircuitId == StaticRuntimeVars.CurrentCircuitId);

                        if (circuit != null && !string.IsNullOrEmpty(circuit.CircuitLabel))
                        {
                            string label = circuit.CircuitLabel;
                            // A missing cable gives an empty string, so its placeholder is simply
                            // removed.
                            var actualCableText = circuit.Cable?.Label ?? string.Empty;
                            // A null settings object counts as false.
                            bool addCableLine = SettingsHelper.CurrentProjectSettings?.ShowQtyInWireLabel ?? false;
                            // Checked on the raw label before any replacement, because the next
                            // step rewrites that token.
                            bool containsModelId = label.IndexOf(StringLookup.LookupString(735367513), StringComparison.OrdinalIgnoreCase) >= 0;
                            string cleanedLabel = label;
                            // Tokens are replaced in this fixed order, ignoring case. The first
                            // becomes a fixed string, two are deleted, and the rest take the cable
                            // label, the circuit name and the DynPanel value.
                            cleanedLabel = ReplaceIgnoreCase(cleanedLabel, StringLookup.LookupString(735367513), StringLookup.LookupString(735448748));
                            cleanedLabel = ReplaceIgnoreCase(cleanedLabel, StringLookup.LookupString(735367509), string.Empty);
                            cleanedLabel = ReplaceIgnoreCase(cleanedLabel, StringLookup.LookupString(735367329), string.Empty);
                            cleanedLabel = ReplaceIgnoreCase(cleanedLabel, StringLookup.LookupString(735367356), actualCableText);
                            cleanedLabel = ReplaceIgnoreCase(cleanedLabel, StringLookup.LookupString(735367304), circuit.CircuitName);
                            cleanedLabel = ReplaceIgnoreCase(cleanedLabel, StringLookup.LookupString(735367300), circuit.DynPanel);
                            // The fixed string used for the first token is prepended only when the
                            // raw label lacked that token and the setting is on. For example, a
                            // label without the token and a true setting yields that string
                            // followed by the cleaned label. A label containing the token yields
                            // only the cleaned label, with the token replaced in place.
                            metadata = string.Concat(
                                    (containsModelId || !addCableLine) ? string.Empty : StringLookup.LookupString(735448748),
                                    cleanedLabel);
                        }
                    }

                    // Layout runs only after the label text is built, and a false result ends the
                    // command without drawing or labelling.
                    if (!GraphLayoutHelper.DoLayout(ref circuitGraph, ref layoutHelper, nodeSpatialIndex, default(CancellationToken), null, edgeSpatialIndex)) return;

                    // Labels are applied only when drawing reports success and metadata is
                    // non-empty.
                    if (LayoutBuilder.DrawCircuitRoutes(circuitGraph, nodeSpatialIndex, edgeSpatialIndex, false, false, false, true) && !string.IsNullOrEmpty(metadata))
                    {
                        // Keeps the edges that the cached predicate marks as label edges and maps
                        // each one to its drawing ObjectId.
                        var labelEntityIds = edgeSpatialIndex
                            .Where(DelegateCache.Instance.IsLabelEdge)
                            .Select(DelegateCache.Instance.GetEdgeObjectId)
                            .ToList();
                        if (labelEntityIds.Any())
                        {
                            // Applies the same metadata text to every collected label entity in
                            // the active document.
                            LayoutCache.ApplyWireLabel(labelEntityIds, metadata, doc);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged with this command's own code and shown to the user;
                    // nothing is rethrown.
                    ErrorLogger.LogException(ex, string.Empty, StringLookup.LookupString(735367312), StringLookup.LookupString(735515967), 12514);

                    Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog($"{StringLookup.LookupString(735367414)}{ex.Message}");
                }
            }
        }

        #endregion
    }
}
