/*
 * Registers AutoCAD commands on the partial Commands class for several jobs: a bill-of-materials
 * report, refreshing and resizing device blocks, totals for picked circuits, device and circuit
 * insertion, locking and unlocking circuit addresses, resequencing, and creating a project. Every
 * command first calls EnsureLicensed and stops if it fails. Every command except resizing and
 * project creation also needs ProjectHelper.LocalProjectFilePath to be non-null. The commands
 * share state held elsewhere: LayoutCache.CurrentId as the current drawing or project id,
 * StaticRuntimeVars.CurrentCircuitId, and SettingsHelper.CurrentProjectSettings. Most of the
 * actual work is handed off to helper services, while these methods prompt the user and choose
 * which path to take.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using zalrora.UI;
using Autodesk.AutoCAD.DatabaseServices;
using AlriMex.Infrastructure.Database;
using jalnenex.master;
using zalrora.Settings;
using jalnenex.workingdb;
using jalnenex.projectdb;
using CircuitTools.Project;
using Microsoft.EntityFrameworkCore;
using zalrora.Runtime;
using zalrora.Helpers;
using jalnenex.Dialogs;
using BelveTix.Reports.Models;
using CircuitTools.Data;
using CircuitTools.Logging;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using jalnenex.Data;

namespace CircuitTools.Initialization
{
    public partial class Commands
    {
        /// <summary>
        /// Builds a BOM report from a circuit pick: a keyword prompt, then a circuit selection,
        /// then a confirming dialog, then one of two report builders, and finally a report window.
        /// </summary>
        [CommandMethod("atreport_bom", CommandFlags.Session | CommandFlags.UsePickSet)]
        [LogCommand]
        public void atreport_bom()
        {

            if (!EnsureLicensed())
            {
                return;
            }

            if (ProjectHelper.LocalProjectFilePath != null)
            {
                var editor = AcadApp.DocumentManager.MdiActiveDocument.Editor;

                // LayoutCache.CurrentId is passed to both report builders as the project id.
                var projectGuid = LayoutCache.CurrentId;

                try
                {

                    List<LayoutCache.BlockInfo> circuits = new List<LayoutCache.BlockInfo>();

                    // Only a case-insensitive match on the first keyword selects the flag set
                    // (true, true, true) below; any other accepted keyword uses (false, true,
                    // false).
                    PromptKeywordOptions pOptions = new PromptKeywordOptions("\nВыберите цепь: ");
                    pOptions.Keywords.Add("Цепи");
                    pOptions.Keywords.Add("Выделенные цепи");
                    pOptions.AppendKeywordsToMessage = true;

                    PromptResult pKeyRes = editor.GetKeywords(pOptions);

                    // A cancelled or empty keyword prompt ends the command before any selection or
                    // report work happens.
                    if (pKeyRes.Status != PromptStatus.OK)
                        return;

                        
                    if (string.Equals(pKeyRes.StringResult, "Цепи", StringComparison.OrdinalIgnoreCase))
                    {
                        ProjectScopes.SelectCircuits(out circuits, null, true, true, true);
                    }
                    else
                    {
                        ProjectScopes.SelectCircuits(out circuits, null, false, true, false);
                    }

                    // When a circuit pick yields nothing, this list is empty and the report is
                    // built with no circuit ids.
                    List<string> circuitIds = circuits.Select(t => t.ObjectId.Handle.ToString()).ToList();
                    // The dialog is only a gate: on confirmation the report still uses the circuit
                    // ids picked above, and any other outcome ends the command without a report.
                    var window = RadWindowHelper.CreateSelectCircuitsWindow(SelectCircuits.ReportType.BOMReport);
                    window.ShowDialog();
                    if (window.DialogResult == true && window.Content is SelectCircuits)
                    {
                        List<ReportWorksheet> worksheets;
                        // Only a value of exactly true sends the report through AssemblyQueries;
                        // anything else builds it with ReportBuilderService, using the same
                        // arguments.
                        if (SettingsHelper.CurrentProjectSettings.BOMReportSettings.GeneratePreviousVersionReport == true)
                        {
                            worksheets = AssemblyQueries.GenerateReport(null, circuitIds, projectGuid, false);
                        }
                        else
                        {
                            worksheets = ReportBuilderService.CreateBomReport(null, circuitIds, projectGuid, false);
                        }
                        // An empty worksheet list opens no window, so the command ends quietly.
                        if (worksheets.Any()) SheetReports.OpenBomReportWindow(worksheets, false, true);
                    }

                }
                catch (System.Exception ex)
                {
                    editor.WriteMessage(ex.Message);
                }
            }

        }


        /// <summary>
        /// Renames the schematic device blocks and then refreshes every block after the user
        /// confirms, printing warnings that the renaming cannot be undone.
        /// </summary>
        [CommandMethod("atrefresh_blocks")]
        [LogCommand]
        public void atrefresh_blocks()
        {
            if (!EnsureLicensed())
            {
                return;
            }

            if (ProjectHelper.LocalProjectFilePath != null)
            {
                // No is the default button, and any answer other than Yes returns before anything
                // is renamed or refreshed.
                if (WindowHelper.ShowMessageBox(StringLookup.LookupString(735370063),
                        StringLookup.LookupString(735371162),
                        MessageBoxButton.YesNo, MessageBoxImage.Warning,
                        MessageBoxResult.No) != MessageBoxResult.Yes)
                    return;

                // Renaming runs before the progress dialog is shown and before the refresh, so the
                // refresh works on the renamed blocks.
                DeviceDataService.RenameSchematicsBlocks();

                using var progress = new JalnenexProgressDialog();
                progress.Show();
                // The whole refresh counts as one step, so the bar goes from 0 to 1 after
                // RefreshBlocks returns.
                progress.Maximum = 1;
                const string line1 = "Обновление блоков ...";
                progress.Line1 = progress.Line1 = line1;
                LayoutCache.RefreshBlocks(false, progress, false, false);
                progress.Value++;

                // If there is no active document, all of the following messages are skipped
                // without an error.
                var editor = AcadApp.DocumentManager.MdiActiveDocument?.Editor;
                editor?.WriteMessage("\nБлоки обновлены.");
                editor?.WriteMessage("\n ВНИМАНИЕ ! Имена блоков приборов изменены." +
                                     "\n Этот процесс необратим." +
                                     "\n Будьте внимательны при работе с функциями сравнения проекта и схожести проектов.");
                editor?.WriteMessage("\nДля продолжения работы необходимо выполнить команду [macro101]");
                editor?.WriteMessage("\nФайл чертежей с измененными блоками будет разрушен");
                editor?.WriteMessage("\nСохраните проект.");
                editor?.WriteMessage("\nПерезапустите AutoCAD.");
                editor?.WriteMessage("\nПомните, что запуск макроса с таким действием делает вашу работу необратимой");
                editor?.WriteMessage("\nБудьте внимательны.");
                editor?.WriteMessage("\nПроверьте пожалуйста все параметры в спецификации и в документации. Как возможно много с новыми блоками.");
            }
        }

        /// <summary>
        /// Rescales block definitions so that the height of their content equals a height the user
        /// enters; every reference to those blocks changes with them.
        /// </summary>
        [CommandMethod("atresize_blocks", CommandFlags.Session | CommandFlags.UsePickSet)]
        [LogCommand]
        public void atresize_blocks()
        {
            if (!EnsureLicensed())
            {
                return;
            }

            Document currentDoc = AcadApp.DocumentManager?.MdiActiveDocument;

            if (currentDoc != null)
            {
                // Because the command runs with the Session flag, the document is not locked for
                // it, so an explicit lock is needed before the database is changed.
                using (DocumentLock docLock = currentDoc.LockDocument())
                {

                    Editor ed = currentDoc.Editor;
                    Database db = currentDoc.Database;

                    Dictionary<string, ObjectId> selPids = new Dictionary<string, ObjectId>();
                    // Only the ObjectIds in the returned dictionary are used; its keys are
                    // ignored.
                    if (ProjectScopes.SelectPids(true, out selPids, "\nВыберите приборы для изменения размеров блоков ", false, false, true).Status != PromptStatus.OK)
                        return;


                    // The prompt rejects zero, negative and empty input, so the new height is
                    // always positive; pressing Enter accepts 15.
                    PromptDoubleOptions pOptions = new PromptDoubleOptions("Выберите желаемую высоту приборов.\n");
                    pOptions.DefaultValue = 15.0;
                    pOptions.AllowZero = false;
                    pOptions.AllowNegative = false;
                    pOptions.AllowNone = false;
                    PromptDoubleResult pRes = ed.GetDouble(pOptions);
                    if (pRes.Status != PromptStatus.OK)
                        return;
                    double newHeight = pRes.Value;

                    List<string> blockNames = new List<string>();

                    using (Autodesk.AutoCAD.DatabaseServices.OpenCloseTransaction trans = db.TransactionManager.StartOpenCloseTransaction())
                    {
                        try
                        {
                            // Names are collected without duplicates, so each definition is scaled
                            // only once even when several picked devices share it; scaling a
                            // definition twice would compound the factor.
                            foreach (var objectId in selPids.Values)
                            {
                                // Erased objects are opened as well, and objects that are not
                                // block references are skipped by the as-cast.
                                BlockReference blockReference = trans.GetObject(objectId, OpenMode.ForRead, true, true) as BlockReference;
                                if (blockReference != null)
                                {
                                    string blockName = PatternCache.GetBlockName(ref blockReference, trans);
                                    if (!blockNames.Contains(blockName))
                                    {
                                        blockNames.Add(blockName);
                                    }
                                }
                            }

                            BlockTable blockTable = trans.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                            foreach (var blockName in blockNames)
                            {
                                // The definition is looked up by name in the block table, which
                                // assumes the name from PatternCache exists there.
                                ObjectId objId = blockTable[blockName];
                                BlockTableRecord block = trans.GetObject(objId, OpenMode.ForRead) as BlockTableRecord;

                                // Scaling about the definition's origin keeps the insertion base
                                // point fixed while the geometry grows or shrinks around it.
                                Point3d basePoint = block.Origin;
                                Extents3d extents = new Extents3d();
                                GeometryHelpers2.GetBlockAllEntitiesExtents(trans, ref block, ref extents, true, false, false);
                                // Height is the Y span of the definition's extents; for example, a
                                // span from -5 to 25 gives 30, and a requested 15 gives a factor
                                // of 0.5.
                                double oldHeight = Math.Abs(extents.MaxPoint.Y - extents.MinPoint.Y);
                                double scaleFactor = newHeight / oldHeight;

                                foreach (ObjectId objectId in block)
                                {
                                    // Each entity in the definition is opened for write and scaled
                                    // about the origin, and non-entity objects are left unchanged.
                                    DBObject dbObject = trans.GetObject(objectId, OpenMode.ForWrite, true, true);
                                    if (dbObject != null)
                                    {
                                        Entity entity = dbObject as Entity;
                                        if (entity != null)
                                        {
                                            entity.TransformBy(Matrix3d.Scaling(scaleFactor, basePoint));
                                        }
                                    }
                                }
                            }

                            // A single commit covers all definitions, so an exception aborts every
                            // change, including those to blocks already scaled in this
                            // transaction.
                            trans.Commit();
                        }
                        catch (System.Exception ex)
                        {
                            trans.Abort();
                            // After an abort, blockNames keeps whatever was collected before the
                            // failure, and the refedit loop below still runs for those names.
                            ed.WriteMessage("An error occurred: " + ex.Message);
                        }

                    }

                    foreach (var blockName in blockNames)
                    {
                        // SendStringToExecute queues these commands to run after this command
                        // returns, one -refedit per distinct block name, in the order they were
                        // collected.
                        currentDoc.SendStringToExecute("-refedit _n \"" + blockName + "\"\n", true, false, true);
                    }

                    // Regenerating redraws the references so the rescaled definitions are visible.
                    ed.Regen();

                }
            }
        }

        /// <summary>
        /// Prints the total watts, current, unit cost and labor of the entity rows for the picked
        /// blocks, then leaves those blocks selected.
        /// </summary>
        [CommandMethod("atlist", CommandFlags.UsePickSet|CommandFlags.Redraw)]
        [LogCommand]
        public void atlist()
        {
            if (!EnsureLicensed())
            {
                return;
            }

            if (ProjectHelper.LocalProjectFilePath != null)
            {
                Guid currentDrawingId = LayoutCache.CurrentId;
                List<LayoutCache.BlockInfo> selectedBlocks = new List<LayoutCache.BlockInfo>();
                ProjectScopes.SelectCircuits(out selectedBlocks, null, true, true, false);

                // The working database context exists only for the totals and is disposed before
                // the selection is restored.
                using (var db = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                {
                    DatabaseTimeoutConfig.SetContextTimeout(db, TimeoutType.Default);
                    db.DeviceTypes.Load();
                    db.DeviceTables.Load();
                    // Only the current drawing's entity rows are loaded into the context, and
                    // PickedEntities then filters db.EntitiesTables.Local in memory without
                    // querying again.
                    db.EntitiesTables.Where(t => t.DrawingId == currentDrawingId).Load();

                    List<EntitiesTable> entities = PickedEntities(db.EntitiesTables.Local, currentDrawingId, selectedBlocks);
                    // An empty pick gives zero for every total; watts is read with
                    // GetValueOrDefault, so it also prints as zero.
                    decimal? watts = entities.Sum(t => t.Watts);
                    decimal current = entities.Sum(t => t.Current);
                    decimal unitCost = entities.Sum(t => t.UnitCost);
                    decimal labor = entities.Sum(t => t.Labor);

                    // Builds a number format from one looked-up prefix plus a second looked-up
                    // string repeated precision times; for example, precision 2 appends two
                    // copies.
                    string Format(int precision) => StringLookup.LookupString(735372162) + string.Concat(Enumerable.Repeat(StringLookup.LookupString(735573141), precision));

                    Document doc = AcadApp.DocumentManager.MdiActiveDocument;
                    doc.Editor.WriteMessage(StringLookup.LookupString(735372192) + watts.GetValueOrDefault().ToString(Format(SettingsHelper.CurrentProjectSettings.WattsPrecision)));
                    doc.Editor.WriteMessage(StringLookup.LookupString(735372188) + current.ToString(Format(SettingsHelper.CurrentProjectSettings.CurrentPrecision)));
                    doc.Editor.WriteMessage(StringLookup.LookupString(735372234) + unitCost.ToString(Format(SettingsHelper.CurrentProjectSettings.CurrentPrecision)));
                    // Labor uses a fixed looked-up format rather than one of the project precision
                    // settings.
                    doc.Editor.WriteMessage(StringLookup.LookupString(735372070) + labor.ToString(StringLookup.LookupString(735472863)));
                }

                if (selectedBlocks.Any())
                {
                    // Setting the implied selection leaves the picked blocks, by their anchor
                    // objects, selected after the command ends; an empty pick leaves the selection
                    // as it was.
                    AcadApp.DocumentManager?.MdiActiveDocument?.Editor?.SetImpliedSelection(selectedBlocks.Select(b => b.AnchorObjectId).ToArray());
                }
            }
        }


        /// <summary>The entity rows of the picked blocks themselves, matched by drawing and handle.</summary>
        internal static List<EntitiesTable> PickedEntities(IEnumerable<EntitiesTable> entities, Guid drawingId, List<LayoutCache.BlockInfo> blocks) =>
            entities.Where(t => t.DrawingId == drawingId && blocks.Any(b => b.ObjectId.Handle.ToString() == t.EntityHandle)).ToList();

        /// <summary>
        /// Insertion is handled entirely by DeviceDataService.DeviceInsertionManager once a project
        /// is open.
        /// </summary>
        [CommandMethod("atinsert")]
        [LogCommand]
        public void atinsert()
        {
            if (!EnsureLicensed())
            {
                return;
            }
            if (ProjectHelper.LocalProjectFilePath != null)
            {
                DeviceDataService.DeviceInsertionManager();
            }

        }


        /// <summary>
        /// Insertion into a circuit is handled entirely by CircuitTools2.CircuitInsertionManager.
        /// </summary>
        [CommandMethod("atinsert_in_circuit")]
        [LogCommand]
        public void atinsert_in_circuit()
        {
            if (!EnsureLicensed())
            {
                return;
            }
            if (ProjectHelper.LocalProjectFilePath != null)
            {
                CircuitTools2.CircuitInsertionManager();
            }
        }

        /// <summary>
        /// Locks the addresses of the current circuit; Guid.Empty means no circuit is current, and
        /// the command then returns silently.
        /// </summary>
        [CommandMethod("atlock_all_circuit_addresses")]
        [LogCommand]
        public void atlock_all_circuit_addresses()
        {
            if (!EnsureLicensed())
            {
                return;
            }
            if (ProjectHelper.LocalProjectFilePath != null)
            {
                if (StaticRuntimeVars.CurrentCircuitId == Guid.Empty)
                    return;

                CircuitTools2.LockAllAddressesOfCircuit(StaticRuntimeVars.CurrentCircuitId);
            }
        }

        /// <summary>
        /// The exact counterpart of the lock command, with the same Guid.Empty guard, calling
        /// UnLockAllAddressesOfCircuit instead.
        /// </summary>
        [CommandMethod("atunlock_all_circuit_addresses")]
        [LogCommand]
        public void atunlock_all_circuit_addresses()
        {
            if (!EnsureLicensed())
            {
                return;
            }
           
            if (ProjectHelper.LocalProjectFilePath != null)
            {
                if (StaticRuntimeVars.CurrentCircuitId == Guid.Empty)
                    return;

                CircuitTools2.UnLockAllAddressesOfCircuit(StaticRuntimeVars.CurrentCircuitId);
            }
        }


        /// <summary>
        /// Resequencing, including any prompts, is handled entirely by
        /// CircuitTools2.CircuitResequencer.
        /// </summary>
        [CommandMethod("atresequence_circuit")]
        [LogCommand]
        public void atresequence_circuit()
        {
            if (!EnsureLicensed())
            {
                return;
            }
            if (ProjectHelper.LocalProjectFilePath != null)
            {
                CircuitTools2.CircuitResequencer();
            }
        }


        /// <summary>
        /// Creates a new project from the wizard's choices; it does not require an open project,
        /// but it first tries to close the current one.
        /// </summary>
        [CommandMethod("atcreate_project", CommandFlags.Session)]
        [LogCommand]
        public void atcreate_project()
        {
            if (!EnsureLicensed())
            {
                return;
            }
            // If CloseProject returns false, no wizard is shown and nothing is created.
            if (ProjectHelper.CloseProject(true, true))
            {
                ProjectCreationWizard projectCreationWizard = new ProjectCreationWizard();

                if (projectCreationWizard.ShowDialog() == true)
                {
                    // Only the rows marked IsSelected contribute ids, so an empty selection passes
                    // empty lists to CreateProjectFiles.
                    List<Guid> templateGuids = projectCreationWizard.TemplatesCollection.Where(x => x.IsSelected).Select(x => x.TemplateId).ToList();
                    List<Guid> deviceGuids = projectCreationWizard.DevicesCollection.Where(x => x.IsSelected).Select(x => x.DeviceId).ToList();

                    // The database server comes from the current connection window settings at the
                    // time of the call, together with the wizard's paths, drawings and code rows.
                    CreateProjectFiles(projectCreationWizard.ProjectInfo, projectCreationWizard.ProjectPath,
                        templateGuids, deviceGuids, projectCreationWizard.SettingsTemplatePath, projectCreationWizard.SelectedDrawingPaths, ServerDataHelper.ConnectionWindowSettingsInstance.GetCurrentServer, projectCreationWizard.CodeRows, true);
                }

            }
        }
    }

}
